/*
 * Computes impulse responses of a fitted vector autoregression, optionally with residual-bootstrap
 * confidence bands, and runs one of six structural-stability tests on each equation of a
 * regression. irfvarest turns the supplied coefficient matrix and residual covariance into
 * responses through irf_Fun. When bootstrapping, it calls Boot, which rebuilds artificial series
 * from resampled residuals, refits them with VAR and collects each run's responses into quantile
 * bands. stabilityTest splits datamat into dependent and regressor columns, picks a test by typeS
 * and stores each equation's process in one column, or one column block, of that test's output.
 * OLSCUSUM, OLSMOSUM, MEtest and REtest reduce their process with pava, while ScoreCUSUM and
 * ScoreMOSUM return multivariate score processes.
 */
using System;
using MathNet.Numerics.LinearAlgebra;

namespace JALDANIA
{
    public partial class StatModel
    {
        

        /// <summary>
        /// Returns in IRcoef one nstep-by-K matrix per shocked variable, where K is the column
        /// count of y. When boot is true it also returns matching lower and upper bands from Boot;
        /// when boot is false both band arrays come back null. bcoef must have one row per
        /// equation, laid out as Boot multiplies it: the lag block first, then any deterministic
        /// columns.
        /// </summary>
        public void irfvarest(Matrix<double> y, int p, string type, int starter, out Matrix<double>[] IRcoef, out Matrix<double>[] LowerBand, out Matrix<double>[] UpperBand,
                                    Matrix<double> bcoef, Matrix<double> sigma_u, Matrix<double> resid, Matrix<double> datamat, int nstep = 10, double ci = 0.95, int runs = 100,
                                    bool ortho = true, bool cumulative = false, bool boot = true)

        {
            int cols = y.ColumnCount;

            IRcoef = new Matrix<double>[cols];
            for (int k = 0; k < cols; k++)
            {
                IRcoef[k] = Matrix<double>.Build.Dense(nstep, cols, 0);
            }

            LowerBand = new Matrix<double>[cols];
            UpperBand = new Matrix<double>[cols];
            for (int k = 0; k < cols; k++)
            {
                LowerBand[k] = Matrix<double>.Build.Dense(nstep, cols, 0);
                UpperBand[k] = Matrix<double>.Build.Dense(nstep, cols, 0);
            }

            // With boot false the bands are left null rather than zero-filled, so callers must
            // check for null before reading them.
            if (boot == false)
            {
                LowerBand = null;
                UpperBand = null;
            }



            // bcoef is transposed here into the layout irf_Fun passes on to Psivarest or
            // Phivarest.
            IRcoef = irf_Fun(y, nstep, ortho, cumulative, bcoef.Transpose(), p, sigma_u);



            if (boot == true)
            {
                // Both bounds are exclusive: a ci of exactly 0 or 1 throws, as does anything
                // outside that range, before any resampling starts.
                if (ci <= 0 || ci >= 1)
                {
                    throw new ApplicationException($@"Please provide a number between 0 and 1 for the confidence interval.");
                }
                else
                {
                    // Boot expects the total tail probability, not the coverage: for ci = 0.95 it
                    // receives 0.05 and later splits it into the 0.025 and 0.975 quantiles. Its
                    // out arguments replace the zero-filled band arrays built above.
                    ci = 1 - ci;
                    Boot(y, p, nstep, runs, ortho, cumulative, ci, sigma_u,starter,type, bcoef, resid, datamat,out LowerBand,out UpperBand);
                }
            }

        }


        /// <summary>
        /// Residual bootstrap: each of the runs rebuilds a series of p + obs rows from the first p
        /// rows of x plus resampled residual rows, refits it with VAR and stores its impulse
        /// responses. Afterwards every response cell gets its empirical ci/2 and 1 - ci/2 quantiles
        /// across the runs. resid must hold at least obs rows, and datamat must hold at least obs
        /// rows with the regressor columns after the first NumberColumn.
        /// </summary>
        public void Boot(Matrix<double> x, int p, int nstep, int runs, bool ortho, bool cumulative, double ci, Matrix<double> sigma_u,
                            int starter, string type, Matrix<double> bcoef, Matrix<double> resid, Matrix<double> datamat,
                            out Matrix<double>[] Lower, out Matrix<double>[] Upper)

        {
            int NumberRow = x.RowCount;
            int NumberColumn = x.ColumnCount;
            // obs is the number of simulated rows; the first p rows of x serve as presample
            // values.
            int obs = NumberRow - p;

            // irs[run, shock] holds the nstep-by-NumberColumn response matrix from one run, in the
            // layout irf_Fun returns.
            Matrix<double>[,] irs = new Matrix<double>[runs, NumberColumn];

            Matrix<double> y = x.SubMatrix(0, p, 0, NumberColumn);

            
            // Drops the first NumberColumn columns of datamat and keeps the rest. The first p *
            // NumberColumn of the kept columns are the lag block; anything after it is read row by
            // row as deterministic regressors during the simulation.
            Matrix<double> IntceptMatrix = datamat.SubMatrix(0, obs, NumberColumn, datamat.ColumnCount - NumberColumn);

            // The generator is unseeded, so repeated calls give different bands.
            Random random = new Random();


            MatrixBuilder<double> MatrixB = Matrix<double>.Build;
            
            int[] intArray = new int[obs];

            for (int z = 0; z < runs; z++)
            {
                Matrix<double> ysample = MatrixB.Dense(obs, NumberColumn);

                for(int i=0; i < obs; i++)
                {
                    // Indices are drawn uniformly with replacement from 0 to obs - 1, so in one
                    // run a residual row can appear several times or not at all.
                    intArray[i] = random.Next(0, obs);
                }

                for(int m=0; m < obs; m++)
                {
                    ysample.SetRow(m, resid.Row(intArray[m]));
                }

                Matrix<double> ylagInit = x.SubMatrix(0, p, 0, NumberColumn);

                // Starts the lag row with the most recent presample row, p - 1. The loop below
                // appends the older rows, giving one 1 x (p * NumberColumn) row ordered lag 1
                // first; for p = 3 the order is rows 2, 1, 0.
                Matrix<double> ylag = ylagInit.SubMatrix(p - 1, 1, 0, NumberColumn);

                for (int i = 1; i < ylagInit.RowCount; i++)
                {
                    ylag = ylag.Append(ylagInit.SubMatrix(p - i - 1, 1, 0, NumberColumn));
                }

                for (int j = 0; j < obs; j++)
                {
                    Matrix<double> Intcept = ylag;

                    // Deterministic columns are appended only when type is not "none" and datamat
                    // has columns beyond the lag block. Otherwise the row multiplied by bcoef
                    // holds lags alone, so bcoef must have the matching column count.
                    if (type != "none" && IntceptMatrix.ColumnCount > p * NumberColumn)
                    {
                        Intcept = ylag.Append(IntceptMatrix.SubMatrix(j, 1, p * NumberColumn, IntceptMatrix.ColumnCount - p * NumberColumn));
                    }

                    // One simulated observation: the regressor row times the transposed
                    // coefficients, plus the j-th resampled residual row.
                    Matrix<double> ysim = Intcept * bcoef.Transpose() + ysample.SubMatrix(j, 1, 0, NumberColumn);

                    // Grows y by one row per step, so after the loop it has p + obs rows.
                    y = y.Stack(ysim);

                    // Shifts the lags: the new row goes in front and the truncation drops the
                    // oldest block. With p = 2 and lag rows y1, y0, adding y2 gives y2, y1, y0,
                    // which is cut back to y2, y1.
                    ylag = ysim.Append(ylag);
                    ylag = ylag.SubMatrix(0, 1, 0, p * NumberColumn);


                }

                Matrix<double> datamatSim;
                Matrix<double>[] AcoefSim;
                Matrix<double> BcoefSim;
                Matrix<double> sigmaSim;
                
                Matrix<double> residualSim;
                Matrix<double> fittedSim;


                // Refits on the simulated series, which has p + obs rows. BcoefSim gives the
                // coefficients and sigmaSim the residual covariance used by the responses.
                VAR
                   (y, p, starter,

                    out datamatSim, out AcoefSim, out BcoefSim, out sigmaSim, out residualSim, out fittedSim,

                    type,
                    seasonal: 1,
                    null);



                // Uses the refitted BcoefSim and sigmaSim, so each run's responses come from that
                // run's own estimates.
                Matrix<double>[] irsample_t = irf_Fun(y, nstep, ortho, cumulative, BcoefSim.Transpose(), p, sigmaSim);



                for (int i = 0; i < NumberColumn; i++)
                {
                    irs[z, i] = irsample_t[i];
                }

                // Resets y to the presample rows; without this the next run would stack onto the
                // previous run's series.
                y = x.SubMatrix(0, p, 0, NumberColumn);

            }

            // With ci = 0.05 these are 0.025 and 0.975.
            double sig_lower_ci = ci / 2;
            double sig_upper_ci = 1 - (ci / 2);

            Lower = new Matrix<double>[NumberColumn];
            Upper = new Matrix<double>[NumberColumn];

            for (int i = 0; i < NumberColumn; i++)
            {
                Lower[i] = MatrixB.Dense(nstep, NumberColumn, 0);
                Upper[i] = MatrixB.Dense(nstep, NumberColumn, 0);
            }

            // For each horizon k, responding variable i and shock j, the values of that cell
            // across all runs are gathered and their empirical quantiles stored in Lower[j] and
            // Upper[j].
            for (int k = 0; k < nstep; k++)
                for (int i = 0; i < NumberColumn; i++)
                    for (int m = 0; m < runs; m++)
                        for (int j = 0; j < NumberColumn; j++)
                        {
                            double[] irsample = new double[runs];
                            for (int l = 0; l < runs; l++)
                            {
                                irsample[l] = irs[l, j][k, i];
                            }
                            Lower[j][k, i] = MathNet.Numerics.Statistics.Statistics.Quantile(irsample, sig_lower_ci);
                            Upper[j][k, i] = MathNet.Numerics.Statistics.Statistics.Quantile(irsample, sig_upper_ci);

                        }

        }


        /// <summary>
        /// Turns the coefficient matrices into impulse responses: phi[j] is the response matrix at
        /// horizon j, orthogonalised through sigma_u by Psivarest or left unorthogonalised by
        /// Phivarest. x is read only for its column count. nstep + 1 matrices are requested, but
        /// only the first nstep, horizons 0 to nstep - 1, are copied.
        /// </summary>
        Matrix<double>[] irf_Fun(Matrix<double> x, int nstep, bool ortho, bool cumulative, Matrix<double> acoef, int p, Matrix<double> sigma_u)
        {

            Matrix<double>[] phi;
            if (ortho == true)
            {
                phi = Psivarest(acoef, nstep + 1, p, sigma_u);
            }
            else
            {
                phi = Phivarest(acoef, nstep + 1, p);
            }

            int mk = x.ColumnCount;
            Matrix<double>[] irsample_t = new Matrix<double>[mk];
            MatrixBuilder<double> MatrixB = Matrix<double>.Build;
            for (int j = 0; j < mk; j++)
            {
                irsample_t[j] = MatrixB.Dense(nstep, mk, 0);
            }

            for (int m = 0; m < mk; m++)
            {
                for (int j = 0; j < nstep; j++)
                {
                    for (int i = 0; i < mk; i++)
                    {
                        // Transposes the layout: result m is the response to a shock in variable
                        // m, with rows as horizons and columns as responding variables, taken from
                        // column m of each phi[j].
                        irsample_t[m][j, i] = phi[j][i, m];
                    }
                }
            }


            // Cumulative responses are running sums down each column, so per-step responses 0.5,
            // 0.3, 0.1 become 0.5, 0.8, 0.9. Row 0 is left unchanged.
            if (cumulative == true)
            {
                for (int m = 0; m < mk; m++)
                {
                    for (int j = 1; j < nstep; j++)
                    {
                        for (int i = 0; i < mk; i++)
                        {
                            irsample_t[m][j, i] = irsample_t[m][j - 1, i] + irsample_t[m][j, i];
                        }
                    }
                }
            }

            return irsample_t;
        }




        /// <summary>
        /// Runs the test chosen by typeS on each of the first K columns of datamat as a separate
        /// dependent variable, regressed on the remaining columns. Only the matching output matrix
        /// is filled; the other five stay zero-filled, and a typeS outside 1 to 6 leaves all six
        /// zero. Row counts depend on n, m and kcol as set below, and each test must return exactly
        /// that many rows.
        /// </summary>
        public void stabilityTest(Matrix<double> datamat, int obs, int K, double h, int typeS, bool dynamic, bool rescale,
                                        out Matrix<double> processOLSCUSUM, out Matrix<double> processOLSMOSUM,
                                        out Matrix<double> processRE, out Matrix<double> processME, 
                                        out Matrix<double> processScoreCUSUM, out Matrix<double> processScoreMOSUM)
        {

            int NumberColumn = datamat.ColumnCount;
            // The dynamic form loses its first observation to the lag, so n is one less than obs.
            int n = dynamic ? obs - 1 : obs;
            Matrix<double> y = datamat.SubMatrix(0, obs, 0, K);
            Matrix<double> x = datamat.SubMatrix(0, obs, K, NumberColumn - K);
            // kcol counts the regressors of Xdata: the columns of x, plus the lagged dependent in
            // the dynamic form.
            int kcol = dynamic ? x.ColumnCount + 1 : x.ColumnCount;
            Matrix<double> Xdata;
            Matrix<double> ydata;

            // n + 1 rows, because the cumulative process starts from a zero entry.
            processOLSCUSUM = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n + 1, K);

            MathNet.Numerics.LinearAlgebra.Vector<double> pca_process1;

            // m is the moving-window width in observations, rounded; with n = 100 and h = 0.15 it
            // is 15.
            int m = (int)Math.Round(n * h);


            // n - m + 1 rows: the number of differences m steps apart in a cumulative process of n
            // + 1 points.
            processOLSMOSUM = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n - m + 1, K);

            MathNet.Numerics.LinearAlgebra.Vector<double> pca_process2;

            // n - kcol + 2 rows, the length REtest returns.
            processRE = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n - kcol + 2, K);

            MathNet.Numerics.LinearAlgebra.Vector<double> pca_process3;

            // n - m rows, one per window start in MEtest.
            processME = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n - m , K);
            MathNet.Numerics.LinearAlgebra.Vector<double> pca_process4;

            // Each equation gets kcol + 1 columns, one score per regressor plus one for the
            // residual variance, placed side by side.
            processScoreCUSUM = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n + 1, K * (kcol + 1));

            processScoreMOSUM = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n - m + 1, K * (kcol + 1));

            for (int i = 0; i < K; i++)
            {
                
                ydata = x;
                Vector<double> temp = y.Column(i);
                // Dynamic form: the dependent variable lagged by one is added as the first regressor
                // column, and the first observation is lost, so n is obs - 1.
                if (dynamic == true)
                {

                    // The lagged dependent uses rows 0 to obs - 2, while the regressors and ydata
                    // use rows 1 to obs - 1, so each row pairs y[t + 1] with y[t].
                    Matrix<double> intercept = temp.ToColumnMatrix().SubMatrix(0, obs - 1, 0, 1)+0;
                    Matrix<double> remain = ydata.SubMatrix(1, obs - 1, 0, ydata.ColumnCount)+0;
                    Xdata = intercept.Append(remain);
                   

                    ydata = temp.ToColumnMatrix().SubMatrix(1, obs - 1, 0, 1);
                    n = obs - 1;
                }
                else
                {
                    Xdata = x;
                    ydata = temp.ToColumnMatrix();
                }

                // Column i of the output, or the column block starting at i * (kcol + 1) for the
                // score tests, receives equation i's process.
                switch (typeS)

                {

                    case 1:
                        {
                            pca_process1 = OLSCUSUM(Xdata, ydata, "OLS-basd CUSUM test", n, i);
                            processOLSCUSUM.SetSubMatrix(0, processOLSCUSUM.RowCount, i, 1, pca_process1.ToColumnMatrix());
                            break;
                        }

                    case 2:
                        {
                            pca_process2 = OLSMOSUM(Xdata, ydata, "OLS-basd MOSUM test", n, h, i);

                            
                            processOLSMOSUM.SetSubMatrix(0, processOLSMOSUM.RowCount, i, 1, pca_process2.ToColumnMatrix());
                            break;
                        }

                    case 3:
                        {
                            pca_process3 = REtest(Xdata, ydata, "RE test", n, kcol, rescale, i);

                            processRE.SetSubMatrix(0, processRE.RowCount, i, 1, pca_process3.ToColumnMatrix());
                            break;
                        }

                    case 4:
                        {
                            // The target block is n + 1 rows by kcol + 1 columns, and ScoreCUSUM's
                            // result must match that shape.
                            processScoreCUSUM.SetSubMatrix(0, n + 1, i * (kcol + 1), kcol + 1, ScoreCUSUM(Xdata, ydata, "OLS-basd MOSUM test", n, h, i));
                            break;
                        }

                    case 5:
                        {
                            processScoreMOSUM.SetSubMatrix(0, n - m + 1, i * (kcol + 1), kcol + 1, ScoreMOSUM(Xdata, ydata, "Scored-based MOSUM test", n, h, i));
                            break;
                        }

                    case 6:
                        {
                            pca_process4 = MEtest(Xdata, ydata, "ME test", n, kcol, rescale, h, i);

                            processME.SetSubMatrix(0, processME.RowCount, i, 1, pca_process4.ToColumnMatrix());





                            break;

                        }





                }

            }



        }

        /// <summary>
        /// Fits OLS by thin QR, scales the cumulative sum of residuals by the residual standard
        /// deviation times sqrt(n), and returns its pava fit. The residual variance divides the sum
        /// of squares by rows minus columns, so Xdata needs more rows than columns.
        /// </summary>
        public static Vector<double> OLSCUSUM(Matrix<double> Xdata, Matrix<double> ydata, string name, int n, int index)

        {
            Vector<double> ydataV = ydata.Column(0);

            Vector<double> regcoeff = Xdata.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(ydataV);

            Vector<double> resid = ydataV.Subtract(Xdata.Multiply(regcoeff));

            int d = Xdata.RowCount - Xdata.ColumnCount;
            Matrix<double> temp1 = resid.ToRowMatrix().Multiply(resid.ToColumnMatrix());

            Matrix<double> temp2 = temp1 / d;
            double omega = Math.Sqrt(temp2[0, 0]);


            // The zero cell placed before the residual row makes the summed process begin at 0 and
            // gives it one more entry than there are residuals, n + 1 in all, matching
            // processOLSCUSUM.
            Matrix<double> trans = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(1, 1);
            Matrix<double> TempEstr = trans.Append(resid.ToRowMatrix());

            Vector<double> diresu = cumsum(TempEstr);

            Vector<double> testvalue = diresu / (omega * Math.Sqrt(n));

            // pava replaces the process by its nondecreasing least-squares fit: the length stays
            // the same, and values are pooled wherever the process falls.
            Vector<double> fit = pava(testvalue);

            return fit;


        }

        /// <summary>
        /// Uses the same residual process as OLSCUSUM, turned into moving sums of m = round(n * h)
        /// residuals before the scaling and pava.
        /// </summary>
        public static Vector<double> OLSMOSUM(Matrix<double> Xdata, Matrix<double> ydata, string name, int n, double h, int index)

        {
            Vector<double> ydataV = ydata.Column(0);

            Vector<double> regcoeff = Xdata.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(ydataV);

            Vector<double> resid = ydataV.Subtract(Xdata.Multiply(regcoeff));

            int d = Xdata.RowCount - Xdata.ColumnCount;
            Matrix<double> temp1 = resid.ToRowMatrix().Multiply(resid.ToColumnMatrix());

            Matrix<double> temp2 = temp1 / d;
            double omega = Math.Sqrt(temp2[0, 0]);


            Matrix<double> trans = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(1, 1);
            Matrix<double> TempEstr = trans.Append(resid.ToRowMatrix());

            Vector<double> diresu = cumsum(TempEstr);
            int Total = diresu.Count;
            int m = (int)Math.Round(n * h);
            // Row t of temp3 minus row t of temp4 is the sum of residuals t + 1 to t + m. With n =
            // 100 and h = 0.15, Total is 101, m is 15 and 86 values result, as processOLSMOSUM
            // expects. m must not exceed Total.
            Matrix<double> temp3 = diresu.ToColumnMatrix().SubMatrix(m, Total - m, 0, 1);
            Matrix<double> temp4 = diresu.ToColumnMatrix().SubMatrix(0, Total - m, 0, 1);



            Matrix<double> testvalue = (temp3.Subtract(temp4)) / (omega * Math.Sqrt(n));

            Vector<double> fit = pava(testvalue.Column(0));

            return fit;


        }


        /// <summary>
        /// Moving-estimates process: for each of the n - m window starts it refits OLS on m
        /// consecutive rows and takes the difference from the full-sample coefficients. That
        /// difference is scaled either by the window's own rootMatrix of X'X over sqrt(m), when
        /// rescale is true, or by the full-sample one over sqrt(n). k must equal Xdata's column
        /// count, and each window fit needs at least k rows.
        /// </summary>
        public static Vector<double> MEtest(Matrix<double> Xdata, Matrix<double> ydata, string name, int n, int k, bool rescale, double h, int index)

        {


            Vector<double> ydataV = ydata.Column(0);


            Vector<double> regcoeff = Xdata.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(ydataV);


            Vector<double> resid = ydataV.Subtract(Xdata.Multiply(regcoeff));
            int d = Xdata.RowCount - Xdata.ColumnCount;

            Matrix<double> temp1 = resid.ToRowMatrix().Multiply(resid.ToColumnMatrix());

            double SigmaR = Math.Sqrt(temp1[0, 0] / d);





            int m = (int)Math.Round(n * h);



            Matrix<double> Rcal = Xdata.Transpose().Multiply(Xdata);

            Matrix<double> RDcal = rootMatrix(Rcal) / Math.Sqrt(n);

            // Column i holds the scaled coefficient difference for the window starting at row i,
            // which covers rows i to i + m - 1.
            Matrix<double> testvalue = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(k, n - m);

            if (rescale == true)
            {

                for (int i = 0; i < n - m; i++)
                {


                    Matrix<double> XdataM = Xdata.SubMatrix(i, m, 0, k);

                    Vector<double> ydataM = ydataV.ToColumnMatrix().SubMatrix(i, m, 0, 1).Column(0);

                    Matrix<double> VarCal = XdataM.Transpose().Multiply(XdataM);
                    Matrix<double> dVar = rootMatrix(VarCal) / Math.Sqrt(m);

                    Vector<double> regcoeff1 = XdataM.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(ydataM);

                    Vector<double> betamh = regcoeff1.Subtract(regcoeff);

                    Matrix<double> Vp = dVar.Multiply(betamh.ToColumnMatrix());


                    testvalue.SetSubMatrix(0, k, i, 1, Vp);


                }

            }
            else
            {
                for (int i = 0; i < n - m; i++)
                {


                    Matrix<double> XdataM = Xdata.SubMatrix(i, m, 0, k);

                    Vector<double> ydataM = ydataV.ToColumnMatrix().SubMatrix(i, m, 0, 1).Column(0);

                    Vector<double> regcoeff1 = XdataM.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(ydataM);

                    Vector<double> betamh = regcoeff1.Subtract(regcoeff);

                    Matrix<double> Vp = RDcal.Multiply(betamh.ToColumnMatrix());


                    testvalue.SetSubMatrix(0, k, i, 1, Vp);


                }

            }


            // Each window column is reduced to one number through its product with the full-sample
            // coefficients, scaled by m over sqrt(n) times the residual standard deviation; this
            // gives the n - m values of processME.
            Vector<double> uniTest = testvalue.Transpose().Multiply(regcoeff) * m / (Math.Sqrt(n) * SigmaR);

            Vector<double> fit = pava(uniTest);

            return fit;

        }


        /// <summary>
        /// Recursive-estimates process: the coefficients refitted on the first i + 1 rows, for i
        /// from k - 1 to n - 2, are compared with the full-sample fit. The difference is scaled by
        /// either the subsample or the full-sample rootMatrix of X'X. The first fit uses exactly k
        /// rows, the fewest that give k coefficients.
        /// </summary>
        public static Vector<double> REtest(Matrix<double> Xdata, Matrix<double> ydata, string name, int n, int k, bool rescale, int index)

        {
            Vector<double> ydataV = ydata.Column(0);


            Vector<double> regcoeff = Xdata.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(ydataV);

            Vector<double> resid = ydataV.Subtract(Xdata.Multiply(regcoeff));

            int d = Xdata.RowCount - Xdata.ColumnCount;

            Matrix<double> temp1 = resid.ToRowMatrix().Multiply(resid.ToColumnMatrix());
            double SigmaR = Math.Sqrt(temp1[0, 0] / d);





            Matrix<double> Rcal = Xdata.Transpose().Multiply(Xdata);

            Matrix<double> RDcal = rootMatrix(Rcal) / Math.Sqrt(n);


            Matrix<double> testvalue = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(k, n - k + 1);


            if (rescale == true)
            {
                for (int i = k - 1; i < n - 1; i++)
                {
                    Matrix<double> XdataM = Xdata.SubMatrix(0, i + 1, 0, Xdata.ColumnCount);

                    Vector<double> ydataM = ydataV.ToColumnMatrix().SubMatrix(0, i + 1, 0, 1).Column(0);

                    Matrix<double> VarCal = XdataM.Transpose().Multiply(XdataM);

                    Matrix<double> dVar = rootMatrix(VarCal) / Math.Sqrt(i + 1);

                    Vector<double> regcoeff1 = XdataM.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(ydataM);

                    Vector<double> betamh = regcoeff1.Subtract(regcoeff);
                    Matrix<double> Vp = dVar.Multiply(betamh.ToColumnMatrix());


                    // The fit on the first i + 1 rows lands in column i - k + 1, so the earliest
                    // fit goes to column 0.
                    testvalue.SetSubMatrix(0, k, i - k + 1, 1, Vp);

                }
            }
            else
            {
                for (int i = k - 1; i < n - 1; i++)
                {
                    Matrix<double> XdataM = Xdata.SubMatrix(0, i + 1, 0, Xdata.ColumnCount);

                    Vector<double> ydataM = ydataV.ToColumnMatrix().SubMatrix(0, i + 1, 0, 1).Column(0);

                    Matrix<double> VarCal = XdataM.Transpose().Multiply(XdataM);

                    Vector<double> regcoeff1 = XdataM.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(ydataM);

                    Vector<double> betamh = regcoeff1.Subtract(regcoeff);
                    Matrix<double> Vp = RDcal.Multiply(betamh.ToColumnMatrix());


                    testvalue.SetSubMatrix(0, k, i - k + 1, 1, Vp);

                }
            }

            // se holds the row index in every column (0 in row 0, 1 in row 1 and so on), so the
            // pointwise product below weights row r of the process by r.
            Matrix<double> se = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n - k + 2, k, (ii, jj) => ii);




            // A leading zero column makes the matrix k x (n - k + 2), matching se after
            // transposition and starting the process at 0.
            testvalue = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(k, 1).Append(testvalue);

            Matrix<double> UniTest = testvalue.Transpose().PointwiseMultiply(se) / (SigmaR * Math.Sqrt(n));

            // Projects each row onto the full-sample coefficients, leaving n - k + 2 values, the
            // row count of processRE; with n = 50 and k = 3 that is 49.
            Vector<double> UniTestV = UniTest.Multiply(regcoeff);

            Vector<double> fit = pava(UniTestV);

            return fit;

        }



        /// <summary>
        /// Builds the same score process as ScoreCUSUM but returns differences of its cumulative
        /// rows taken m = round(n * h) apart. This gives n - m + 1 rows, each multiplied by the
        /// matrix chol2inv returns.
        /// </summary>
        public static Matrix<double> ScoreMOSUM(Matrix<double> Xdata, Matrix<double> ydata, string name, int n, double h, int index)

        {
            Vector<double> ydataV = ydata.Column(0);


            Vector<double> regcoeff = Xdata.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(ydataV);


            Vector<double> resid = ydataV.Subtract(Xdata.Multiply(regcoeff));

            int m = (int)Math.Round(n * h);

            Matrix<double> temp1 = resid.ToRowMatrix().Multiply(resid.ToColumnMatrix());

            // This variance estimate divides by n, not by rows minus columns as the OLS-based
            // tests do.
            Matrix<double> temp2 = temp1 / n;
            double sigsq = temp2[0, 0];

            Matrix<double> ydataV2 = resid.ToColumnMatrix();

            Matrix<double> hataM = ydataV2;
            // The residual column is repeated up to Xdata's column count, so the pointwise product
            // below multiplies every regressor by the residual of its own row.
            for (int i = 1; i < Xdata.ColumnCount; i++)
            {
                ydataV2 = ydataV2.Append(hataM);
            }

            Matrix<double> XdataHat = Xdata.PointwiseMultiply(ydataV2);

            Vector<double> Vp = resid.PointwiseMultiply(resid).Subtract(sigsq);

            // The columns are the coefficient scores followed by the variance score (squared
            // residual minus sigsq), all divided by sqrt(n); V_Hat is their cross-product.
            Matrix<double> XHatCopy = XdataHat.Append(Vp.ToColumnMatrix()) / Math.Sqrt(n);

            Matrix<double> V_Hat = XHatCopy.Transpose().Multiply(XHatCopy);

            Matrix<double> V_Root = rootMatrix(V_Hat);

            Matrix<double> trans = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(1, XHatCopy.ColumnCount);
            Matrix<double> TempXV = trans.Stack(XHatCopy);

            Matrix<double> Score_MCUSUM = cumsum2(TempXV);


            // Rows m onward minus rows 0 to RowCount - m - 1 give moving sums of m score rows.
            Matrix<double> TranscumV2 = Score_MCUSUM.SubMatrix(m, Score_MCUSUM.RowCount - m, 0, Score_MCUSUM.ColumnCount);

            Matrix<double> TranscumV1 = Score_MCUSUM.SubMatrix(0, Score_MCUSUM.RowCount - m, 0, Score_MCUSUM.ColumnCount);
            Matrix<double> tranV2 = (TranscumV2.Subtract(TranscumV1));

            Matrix<double> mRoot = chol2inv(V_Root);

            // Equals tranV2 times mRoot, written with transposes.
            Matrix<double> cusumM = (mRoot).Transpose().Multiply(tranV2.Transpose()).Transpose();

            return cusumM;

        }

        /// <summary>
        /// Builds per-observation scores for the OLS coefficients and the residual variance and
        /// cumulates them from a leading zero row into n + 1 rows. It then multiplies them by the
        /// matrix chol2inv returns from rootMatrix of their cross-product.
        /// </summary>
        public static Matrix<double> ScoreCUSUM(Matrix<double> Xdata, Matrix<double> ydata, string name, int n, double h, int index)

        {
            Vector<double> ydataV = ydata.Column(0);


            Vector<double> regcoeff = Xdata.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(ydataV);

            Vector<double> resid = ydataV.Subtract(Xdata.Multiply(regcoeff));

            Matrix<double> temp1 = resid.ToRowMatrix().Multiply(resid.ToColumnMatrix());

            Matrix<double> temp2 = temp1 / n;
            double sigsq = temp2[0, 0];

            Matrix<double> ydataV2 = resid.ToColumnMatrix();

            Matrix<double> hataM = ydataV2;
            for (int i = 1; i < Xdata.ColumnCount; i++)
            {
                ydataV2 = ydataV2.Append(hataM);
            }

            Matrix<double> XdataHat = Xdata.PointwiseMultiply(ydataV2);

            Vector<double> Vp = resid.PointwiseMultiply(resid).Subtract(sigsq);

            Matrix<double> XHatCopy = XdataHat.Append(Vp.ToColumnMatrix()) / Math.Sqrt(n);

            Matrix<double> V_Hat = XHatCopy.Transpose().Multiply(XHatCopy);

            Matrix<double> V_Root = rootMatrix(V_Hat);

            Matrix<double> trans = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(1, XHatCopy.ColumnCount);
            Matrix<double> TempXV = trans.Stack(XHatCopy);

            Matrix<double> Score_MCUSUM = cumsum2(TempXV);

            Matrix<double> mRoot = chol2inv(V_Root);

            // Equals Score_MCUSUM times mRoot. The result has n + 1 rows and one column per
            // regressor plus one, the block stabilityTest sets for case 4.
            Matrix<double> cusumS = (mRoot).Transpose().Multiply(Score_MCUSUM.Transpose()).Transpose();

            return cusumS;

        }

        /// <summary>
        /// Pool-adjacent-violators with equal weights: it scans left to right, pushes each value as
        /// a new block, and while a block's mean is below the one before, merges the two into their
        /// weighted mean. The result is the nondecreasing least-squares fit of the input, with the
        /// same length; an empty input gives an empty vector. Example: 1, 3, 2 gives 1, 2.5, 2.5.
        /// </summary>
        public static Vector<double> pava(Vector<double> process)

        {
            double[] w = new double[process.Count];
            for (int i = 0; i < w.Length; i++)
            {
                w[i] = process[i];
            }

            double[] H = new double[w.Length];
            double[] C = new double[w.Length];
            double[] splitpoints = new double[w.Length];
            double[] ghat = new double[w.Length];
            int[] knots = new int[w.Length];
            int buffer = 0;

            for (int i = 0; i < w.Length; i++)
            {
                H[i] = 1;
                C[i] = 1;
                knots[i] = 0;
                splitpoints[i] = w[i];
                ghat[i] = w[i];
            }

            for (int t = 1; t < w.Length; t++)
            {
                buffer++;
                // ghat[b] is the mean of block b, C[b] its weight (the count of merged points) and
                // knots[b] its last position; buffer is the index of the top block.
                ghat[buffer] = splitpoints[t];
                C[buffer] = H[t];

                while (buffer > 0 && ghat[buffer] < ghat[buffer - 1])
                {
                    ghat[buffer - 1] = (C[buffer] * ghat[buffer] + C[buffer - 1] * ghat[buffer - 1]) /
                        (C[buffer] + C[buffer - 1]);
                    C[buffer - 1] = C[buffer - 1] + C[buffer];
                    buffer--;
                }


                // After any merging, the top block ends at position t.
                knots[buffer] = t;

                for (int i = 1; i < buffer; i++)
                {
                    for (int j = knots[i - 1] + 1; j < knots[i]; j++)
                    {
                        splitpoints[j] = ghat[i];
                    }
                }
            }
            // Each block's mean is spread over the positions it covers, up to knots[b].
            double[] spread = new double[w.Length];
            // Block b covers positions knots[b - 1] + 1 to knots[b]; the last block ends at the
            // final index, which ends the loop.
            for (int b = 0, j = 0; j < w.Length; b++)
            {
                for (; j <= knots[b]; j++)
                {
                    spread[j] = ghat[b];
                }
            }
            Vector<double> fit = Vector<double>.Build.Dense(spread);
            return fit;



        }





    }
}
