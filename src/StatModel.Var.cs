/*
 * Fits vector autoregressions by least squares and builds forecasts, impulse responses, bootstrap
 * bands, variance decompositions and a block Granger test on that fit. The regressor matrix is
 * always laid out as p lag blocks, then optional deterministic columns, seasonal dummies and
 * exogenous columns. VAR returns the coefficients, residuals, covariance and a combined datamat,
 * which Boot and Block_Granger split by column count, so type, seasonal/frequency, starter and
 * exogen must stay the same across related calls. irf_varest gets point responses from irf_VAR
 * and, when bootstrapping, calls Boot. Boot simulates pseudo-samples from resampled residuals,
 * refits VAR on each and takes quantiles of the refitted responses.
 */
using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using MathNet.Numerics.Distributions;

namespace JALDANIA
{
    public partial class StatModel
    {
        /// <summary>
        /// Granger causality test from a block of variables Z1 to a block of variables Z2, given a VAR model.
        /// </summary>
        public void Block_Granger(
            Matrix<double> Y_new, // observations to use (T x (k+m_1+m_2))
            Matrix<double> Z1, // block one (T-m_1 x (k * m_1))
            Matrix<double> Z2, // block two (T-m_2 x (k * m_2))
            Matrix<double> datamat, // we need this data to take difference in residual variances
            Matrix<double> Z1datamat, // we need this data to take smaller difference in residual variances
            Matrix<double> Z1residual, // Z1 residuals
            out double Stat, // test statistic
            out int df, // degree of freedom
            out double p_value, // p-value
            Matrix<double> sigma_u, // residual covariance matrix (ncol x ncol)
            int p, int starter, int seasonal = 1, Matrix<double> exogen = null)
        {
            // Y_new only supplies the sample length and variable count; startpoint = nobs - p is
            // the number of usable rows after p presample observations.
            int nobs = Y_new.RowCount;
            int ncol = Y_new.ColumnCount;
            
            int startpoint = nobs - p;
            // x counts datamat's regressor columns after its leading ncol dependent columns; with
            // a datamat from VAR this is the regressor count that divided sigma_u.
            int x = datamat.ColumnCount - ncol;
            int z1Ncol = Z1.ColumnCount;
            
            Matrix<double> smallResiduals = Z1residual;
            
            // Rows p onward of Z2 are the dependent values, so Z2 needs at least nobs rows.
            Matrix<double> y = Z2.SubMatrix(p, nobs - p, 0, Z2.ColumnCount); // (T - p) x m_2
            // Drops the first z1Ncol columns of Z1datamat, keeping its regressor columns, which
            // assumes the dependent-then-regressors layout VAR gives datamat.
            Matrix<double> x1 = Z1datamat.SubMatrix(0, Z1datamat.RowCount, z1Ncol, Z1datamat.ColumnCount - z1Ncol); // (T - p) x (d)
            int z2Ncol = Z2.ColumnCount;
            
            Matrix<double> tempData = new DenseMatrix(startpoint, z2Ncol * p);
            for (int i = 0; i < p; i++)
            {
                // Column block i holds Z2 shifted back i+1 rows, the same lag layout VAR uses; for
                // p = 2, block 0 starts at row 1 and block 1 at row 0.
                tempData.SetSubMatrix(0, startpoint, i * z2Ncol, z2Ncol, Z2.SubMatrix(p - 1 - i, startpoint, 0, z2Ncol));
            }
            
            // Columns are own lags, then the Z1 regressors, then the Z1 residuals, in that order
            // so the coefficient rows can be split below.
            Matrix<double> x2 = new DenseMatrix(startpoint, tempData.ColumnCount + x1.ColumnCount + smallResiduals.ColumnCount); // (T - p) x (k*m_2 + d + h)
            x2.SetSubMatrix(0, startpoint, 0, tempData.ColumnCount, tempData);
            x2.SetSubMatrix(0, startpoint, tempData.ColumnCount, x1.ColumnCount, x1);
            x2.SetSubMatrix(0, startpoint, tempData.ColumnCount + x1.ColumnCount, smallResiduals.ColumnCount, smallResiduals);
            
            // Thin QR solves the least squares problem without forming normal equations; b2 has
            // one row per column of x2.
            Matrix<double> b2 = x2.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(y);
            
            Matrix<double> x1_tempData = x2.SubMatrix(0, x2.RowCount, 0, x2.ColumnCount - smallResiduals.ColumnCount);
            // Only the leading rows of b2, which belong to the lag and Z1 regressor columns, are
            // used, so the residuals leave out the contribution of the residual columns.
            Matrix<double> truncB2 = b2.SubMatrix(0, x1_tempData.ColumnCount, 0, b2.ColumnCount);
            Matrix<double> u_sigma = y.Subtract(x1_tempData.Multiply(truncB2));
            // Places the Z2 residuals to the right of the Z1 residuals, giving one residual matrix
            // for the restricted system.
            smallResiduals = smallResiduals.Append(u_sigma);
            
            // Dividing by startpoint rather than a degrees-of-freedom count gives the maximum
            // likelihood covariance.
            Matrix<double> sigma = (smallResiduals.Transpose() * smallResiduals) / startpoint;
            double New_sigma_Det = sigma.Determinant();
            
            // Rescales sigma_u from a divisor of startpoint - x to one of startpoint, so both
            // determinants share a scale; startpoint = 100 and x = 10 give a factor of 0.9.
            Matrix<double> sigma_A = ((double)(startpoint - x) / startpoint) * sigma_u;
            double Old_sigma_Det = sigma_A.Determinant();
            
            // Likelihood ratio statistic: startpoint times the log ratio of the restricted to the
            // unrestricted determinant.
            double local_stat = startpoint * (Math.Log(New_sigma_Det) - Math.Log(Old_sigma_Det));
            
            // One restriction per Z1 column, Z2 column and lag; 2 and 1 columns with p = 3 give df
            // = 6.
            df = Z1.ColumnCount * Z2.ColumnCount * p;
            Stat = local_stat;
            
            // A non-positive statistic, or NaN from a non-positive determinant (any comparison
            // with NaN is false), goes to the else branch and reports Stat 0, p-value 1.
            if (local_stat > 0)
            {
                p_value = 1 - ChiSquared.CDF(df, local_stat);
            }
            else
            {
                Stat = 0;
                p_value = 1;
            }
        }
        
        /// <summary>
        /// Out of sample forecasts of a VAR model.
        /// </summary>
        public Matrix<double> VAR_outofsample(
            Matrix<double> Y,
            int p,
            int n_ofs,
            int starter,
            double ci = 0.95,
            string type = null,
            int seasonal = 1,
            Matrix<double> exogen = null,
            Matrix<double> exogenFcast = null)
        {
            // The first n_ofs rows are the estimation sample; the remaining row count sets the
            // horizon, and those rows' values are not read.
            int outofsample = Y.RowCount - n_ofs;
            var Y_in = Y.SubMatrix(0, n_ofs, 0, Y.ColumnCount);
            int T = Y_in.RowCount;
            int col = Y_in.ColumnCount;
            
            int nExogen = 0;
            if (exogen != null)
                nExogen = exogen.ColumnCount;
            
            int nseasonVars = 0;
            if (seasonal != 1)
                nseasonVars = seasonal - 1;
            
            int type_ncol = 0;
            var builder = Matrix<double>.Build;
            // Both deterministic matrices start as two columns of ones; the branches drop or
            // overwrite columns, and any other type, null included, leaves type_ncol at 0 so
            // neither is appended.
            Matrix<double> cnst = builder.Dense(outofsample, 2, 1);
            Matrix<double> cnstT = builder.Dense(T - p, 2, 1);
            if (type == "constant")
            {
                type_ncol = 1;
                cnstT = cnstT.RemoveColumn(1);
                cnst = cnst.RemoveColumn(1);
            }
            else if (type == "trend")
            {
                type_ncol = 1;
                cnstT = cnstT.RemoveColumn(1);
                // In-sample trend counts down from T-p to 1, e.g. 10, 9, ..., 1 for T-p = 10.
                cnstT.SetSubMatrix(0, T - p, 0, 1,
                    builder.Dense(T - p, 1, (row, column) => T - p - row));
                // The forecast trend continues the in-sample count-down; for example T-p = 10 and
                // outofsample = 3 gives 0, -1, -2.
                cnst = builder.Dense(outofsample, 1, (row, column) => -row);
            }
            else if (type == "constant+trend" || type == "both")
            {
                // Column 0 stays the constant of ones and column 1 becomes the trend, the same
                // order VAR uses.
                type_ncol = 2;
                cnstT.SetSubMatrix(0, T - p, 1, 1,
                    builder.Dense(T - p, 1, (row, column) => T - p - row));
                cnst.SetSubMatrix(0, outofsample, 1, 1,
                    builder.Dense(outofsample, 1, (row, column) => -row));
            }
            
            // Regressors per equation, used as the degrees-of-freedom correction for sigma_u.
            int datamat_ncol = p * col + type_ncol + nExogen + nseasonVars;
            Matrix<double> zt_yp = Y_in.SubMatrix(p, T - p, 0, col);
            
            Matrix<double> temp_data = new DenseMatrix(T - p, col * p);
            for (int i = 0; i < p; i++)
            {
                temp_data.SetSubMatrix(0, T - p, i * col, col, Y_in.SubMatrix(p - 1 - i, T - p, 0, col));
            }
            
            Matrix<double> datamat_x = temp_data.Clone();
            int datamat_xcol = datamat_x.ColumnCount;
            // datamat_y becomes one row holding the last observation followed by the last lag row,
            // the values at lags 0 to p from the sample end; the loop trims it to the newest p
            // blocks.
            datamat_x = datamat_x.SubMatrix(datamat_x.RowCount - 1, 1, 0, datamat_xcol);
            Matrix<double> datamat_y = zt_yp.SubMatrix(zt_yp.RowCount - 1, 1, 0, col);
            datamat_y = datamat_y.Append(datamat_x);
            
            if (type_ncol != 0)
                temp_data = temp_data.Append(cnstT);
            
            // Kept at least one column wide so it can be built without seasonal terms; it is read
            // only when nseasonVars != 0.
            Matrix<double> dum = builder.Dense(outofsample, nseasonVars == 0 ? 1 : nseasonVars);
            if (nseasonVars != 0)
            {
                // One dummy sequence spans the sample and the horizon, so forecast dummies
                // continue the seasonal phase: rows p to T-1 enter the fit, rows T onward the
                // forecasts.
                Matrix<double> Z = SeasonDummy(seasonal, Y_in.RowCount, outofsample, starter);
                Matrix<double> dum_in = Z.SubMatrix(p, T - p, 0, seasonal - 1);
                dum = Z.SubMatrix(T, outofsample, 0, nseasonVars);
                temp_data = temp_data.Append(dum_in);
            }
            
            if (nExogen != 0)
            {
                // exogen must cover at least the T estimation rows; exogenFcast supplies the
                // horizon values.
                Matrix<double> exo_in = exogen.SubMatrix(p, T - p, 0, nExogen);
                temp_data = temp_data.Append(exo_in);
            }
            
            // Least squares through the normal equations; b has one row per regressor column
            // (lags, deterministic, seasonal, exogenous) and one column per variable.
            Matrix<double> b = temp_data.Transpose().Multiply(temp_data).Inverse().Multiply(temp_data.Transpose()).Multiply(zt_yp);
            Matrix<double> zt_y = zt_yp.Subtract(temp_data.Multiply(b));
            
            Matrix<double> sigma_u = zt_y.TransposeThisAndMultiply(zt_y) / (T - p - datamat_ncol);
            
            Matrix<double>[] acoef = new Matrix<double>[p];
            for (int i = 0; i < p; i++)
            {
                // Rows i*col to i*col+col-1 of b are the lag i+1 coefficients; transposing makes
                // row r the equation for variable r.
                acoef[i] = b.SubMatrix(i * col, col, 0, col).Transpose();
            }
            
            // Fecov_VAR gives one forecast error covariance per horizon step; square roots of
            // their diagonals are the per-variable standard errors.
            Matrix<double>[] sigma = Fecov_VAR(acoef, sigma_u, outofsample);
            
            Matrix<double> FC_VAR_2SIGMA = builder.Dense(outofsample, col);
            for (int i = 0; i < outofsample; i++)
            {
                Vector<double> dd1 = sigma[i].Diagonal();
                Vector<double> dd2 = PointwiseSqrt(dd1);
                FC_VAR_2SIGMA.SetRow(i, dd2);
            }
            
            // Two-sided normal critical value: ci = 0.95 gives InvCDF(0, 1, 0.025) ≈ -1.96, so scl
            // ≈ 1.96.
            double scl = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);
            FC_VAR_2SIGMA = scl * FC_VAR_2SIGMA;
            
            Matrix<double> Forecastt = builder.Dense(outofsample, col);
            for (int i = 0; i < outofsample; i++)
            {
                // Keeps the first p*col columns, the p newest values newest first; the row carried
                // from the previous step has one block too many.
                datamat_y = datamat_y.SubMatrix(0, 1, 0, datamat_xcol);
                Matrix<double> ts = datamat_y.Clone();
                
                // Appended in the same order as temp_data's columns so ts * b lines up with the
                // coefficient rows.
                if (type_ncol != 0)
                    ts = ts.Append(cnst.SubMatrix(i, 1, 0, type_ncol));
                
                if (nseasonVars != 0)
                {
                    Matrix<double> dum1 = dum.SubMatrix(i, 1, 0, nseasonVars);
                    ts = ts.Append(dum1);
                }
                
                if (nExogen != 0)
                {
                    // Whenever exogen is given, exogenFcast needs at least outofsample rows.
                    Matrix<double> exo = exogenFcast.SubMatrix(i, 1, 0, nExogen);
                    ts = ts.Append(exo);
                }
                
                Matrix<double> FC_VAR = ts * b;
                Forecastt.SetSubMatrix(i, 1, 0, col, FC_VAR);
                // Prepending the forecast makes it the lag-1 value of the next step, so later
                // steps build on earlier forecasts, not on the held-out rows.
                datamat_y = FC_VAR.Append(datamat_y);
            }
            
            return Forecastt;
        }
        
        /// <summary>
        /// Fit a VAR model.
        /// </summary>
        public void VAR(
            Matrix<double> Yt,
            int p,
            int starter,
            out Matrix<double> datamat,
            out Matrix<double>[] Acoef,
            out Matrix<double> Bcoef,
            out Matrix<double> sigma_u,
            out Matrix<double> residual,
            out Matrix<double> fitted,
            string type = null,
            int seasonal = 1,
            Matrix<double> exogen = null)
        {
            // The first p rows of Yt serve only as presample lags, leaving nobs - p rows to fit.
            int nobs = Yt.RowCount;
            int ncol = Yt.ColumnCount;
            
            int nExogen = 0;
            if (exogen != null)
                nExogen = exogen.ColumnCount;
            
            int nseasonVars = 0;
            if (seasonal != 1)
                nseasonVars = seasonal - 1;
            
            int type_ncol = 0;
            var builder = Matrix<double>.Build;
            // "constant" keeps one column of ones, "trend" turns it into the count-down nobs-p,
            // ..., 1, "both" keeps ones then trend; any other type adds nothing.
            Matrix<double> cnst = builder.Dense(nobs - p, 2, 1);
            if (type == "constant")
            {
                type_ncol = 1;
                cnst = cnst.RemoveColumn(1);
            }
            else if (type == "trend")
            {
                type_ncol = 1;
                cnst = cnst.RemoveColumn(1);
                cnst.SetSubMatrix(0, nobs - p, 0, 1,
                    builder.Dense(nobs - p, 1, (row, col) => nobs - p - row));
            }
            else if (type == "constant+trend" || type == "both")
            {
                type_ncol = 2;
                cnst.SetSubMatrix(0, nobs - p, 1, 1,
                    builder.Dense(nobs - p, 1, (row, col) => nobs - p - row));
            }
            
            // Regressor count per equation; for 3 variables, p = 2 and a constant it is 7.
            int datamat_ncol = p * ncol + type_ncol + nExogen + nseasonVars;
            Matrix<double> zt_yp = Yt.SubMatrix(p, nobs - p, 0, ncol);
            
            Matrix<double> temp_data = new DenseMatrix(nobs - p, ncol * p);
            for (int i = 0; i < p; i++)
            {
                // Column block i is lag i+1 of Yt, aligned with rows p onward.
                temp_data.SetSubMatrix(0, nobs - p, i * ncol, ncol, Yt.SubMatrix(p - 1 - i, nobs - p, 0, ncol));
            }
            
            if (type_ncol != 0)
                temp_data = temp_data.Append(cnst);
            
            if (nseasonVars != 0)
            {
                // SeasonDummy returns nobs rows here; rows before p are dropped to match the
                // lagged sample.
                Matrix<double> Z = SeasonDummy(seasonal, nobs, 0, starter);
                Matrix<double> dum = Z.SubMatrix(p, nobs - p, 0, nseasonVars);
                temp_data = temp_data.Append(dum);
            }
            
            if (nExogen != 0)
            {
                // exogen must have nobs rows aligned with Yt; only rows p onward enter the fit.
                Matrix<double> exo = exogen.SubMatrix(p, nobs - p, 0, nExogen);
                temp_data = temp_data.Append(exo);
            }
            
            // Dependent values first, regressors after, the layout Boot and Block_Granger split by
            // column count.
            datamat = zt_yp.Append(temp_data);
            // Normal-equation least squares, so temp_data needs full column rank for the inverse
            // to be meaningful.
            Bcoef = temp_data.Transpose().Multiply(temp_data).Inverse().Multiply(temp_data.Transpose()).Multiply(zt_yp);
            residual = zt_yp.Subtract(temp_data.Multiply(Bcoef));
            fitted = zt_yp - residual;
            // Divides by observations minus regressors; 100 rows, p = 2 and datamat_ncol = 7 give
            // a divisor of 91.
            sigma_u = residual.TransposeThisAndMultiply(residual) / (nobs - p - datamat_ncol);
            
            Matrix<double>[] acoef = new Matrix<double>[p];
            for (int i = 0; i < p; i++)
            {
                // Taken before Bcoef is transposed below; row r of each lag matrix is the equation
                // for variable r.
                acoef[i] = Bcoef.SubMatrix(i * ncol, ncol, 0, ncol).Transpose();
            }
            
            Acoef = acoef;
            // Returned as ncol rows by datamat_ncol columns, one row per equation; Boot multiplies
            // regressor rows by its transpose.
            Bcoef = Bcoef.Transpose();
        }
        
        /// <summary>
        /// Impulse response function
        /// </summary>
        public void irf_varest(
            Matrix<double> y,
            int p,
            string type,
            int starter,
            out Matrix<double>[] IRcoef,
            out Matrix<double>[] LowerBand,
            out Matrix<double>[] UpperBand,
            Matrix<double>[] a_coef,
            Matrix<double> Bcoef,
            Matrix<double> sigma_u,
            Matrix<double> resid,
            Matrix<double> datamat,
            int frequency,
            Matrix<double> exogen,
            int nstep = 10,
            double ci = 0.95,
            int runs = 100,
            bool ortho = true,
            bool cumulative = false,
            bool boot = true)
        {
            int ncol = y.ColumnCount;
            
            // Zero matrices of nstep by ncol per shock; IRcoef is replaced by irf_VAR's result
            // and, with boot on, the bands by Boot's output.
            IRcoef = new Matrix<double>[ncol];
            var builder = Matrix<double>.Build;
            LowerBand = new Matrix<double>[ncol];
            UpperBand = new Matrix<double>[ncol];
            for (int i = 0; i < ncol; i++)
            {
                IRcoef[i] = builder.Dense(nstep, ncol, 0);
                LowerBand[i] = builder.Dense(nstep, ncol, 0);
                UpperBand[i] = builder.Dense(nstep, ncol, 0);
            }
            
            // Without bootstrapping, callers get null bands rather than zero matrices.
            if (!boot)
            {
                LowerBand = null;
                UpperBand = null;
            }
            
            IRcoef = irf_VAR(y, nstep, ortho, cumulative, a_coef, p, sigma_u);
            
            if (boot)
            {
                // ci is only checked when bands are requested.
                if (ci <= 0 || ci >= 1)
                {
                    throw new ApplicationException(string.Format("Please provide a number between 0 and 1 for the confidence interval."));
                }
                
                // Turns coverage into total tail mass: 0.95 becomes 0.05, which Boot splits into
                // the 0.025 and 0.975 quantiles.
                ci = 1 - ci;
                // frequency is passed on as the seasonal period for Boot's refits.
                Boot(y, p, nstep, runs, ortho, cumulative, ci, sigma_u, starter, type, Bcoef, resid, datamat, out LowerBand, out UpperBand, frequency, exogen);
            }
        }
        
        /// <summary>
        /// Bootstrapping a VAR model.
        /// </summary>
        public void Boot(
            Matrix<double> x,
            int p,
            int nstep,
            int runs,
            bool ortho,
            bool cumulative,
            double ci,
            Matrix<double> sigma_u,
            int starter,
            string type,
            Matrix<double> bcoef,
            Matrix<double> resid,
            Matrix<double> datamat,
            out Matrix<double>[] Lower,
            out Matrix<double>[] Upper,
            int frequency,
            Matrix<double> exogen)
        {
            int nobs = x.RowCount;
            int ncol = x.ColumnCount;
            // startpoint rows are simulated per run, and residual indices are drawn below
            // startpoint, so resid needs at least that many rows.
            int startpoint = nobs - p;
            
            Matrix<double>[,] IR_store = new Matrix<double>[runs, ncol];
            
            // Each pseudo-sample begins with the actual first p observations, giving the refit the
            // same presample.
            Matrix<double> y_save = x.SubMatrix(0, p, 0, ncol);
            
            // datamat's regressor columns: lags first, then deterministic, seasonal and exogenous
            // columns.
            Matrix<double> x2 = datamat.SubMatrix(0, startpoint, ncol, datamat.ColumnCount - ncol);
            
            // Unseeded, so bands differ from call to call.
            Random rsample = new Random();
            MathNet.Numerics.LinearAlgebra.MatrixBuilder<double> builder = Matrix<double>.Build;
            
            for (int i = 0; i < runs; i++)
            {
                int[] start_sample = new int[startpoint];
                for (int j = 0; j < startpoint; j++)
                {
                    // Residual rows are drawn with replacement, each index uniform over 0 to
                    // startpoint-1.
                    start_sample[j] = rsample.Next(0, startpoint);
                }
                
                Matrix<double> u = builder.Dense(startpoint, ncol);
                for (int j = 0; j < startpoint; j++)
                {
                    u.SetRow(j, resid.Row(start_sample[j]));
                }
                
                Matrix<double> mat_x_save = x.SubMatrix(0, p, 0, ncol);
                // Builds one row of the presample newest first; with p = 3 it is [x2, x1, x0], the
                // lag order of the coefficients.
                Matrix<double> matlag = mat_x_save.SubMatrix(p - 1, 1, 0, ncol);
                
                for (int j = 1; j < mat_x_save.RowCount; j++)
                {
                    matlag = matlag.Append(mat_x_save.SubMatrix(p - j - 1, 1, 0, ncol));
                }
                
                for (int j = 0; j < startpoint; j++)
                {
                    Matrix<double> temp_x = matlag;
                    
                    if (x2.ColumnCount > p * ncol)
                    {
                        // The deterministic, seasonal and exogenous regressors come from the
                        // fitted datamat, past the lag columns, whenever it has any.
                        temp_x = matlag.Append(x2.SubMatrix(j, 1, p * ncol, x2.ColumnCount - p * ncol));
                    }
                    
                    // One simulated observation: regressors times the per-equation coefficients
                    // plus the j-th resampled residual.
                    Matrix<double> dummy_x = temp_x * bcoef.Transpose() + u.SubMatrix(j, 1, 0, ncol);
                    y_save = y_save.Stack(dummy_x);
                    
                    // The new value becomes lag 1 and the trim below drops the oldest lag, keeping
                    // p*ncol columns.
                    matlag = dummy_x.Append(matlag);
                    matlag = matlag.SubMatrix(0, 1, 0, p * ncol);
                }
                
                Matrix<double> d_datamat;
                Matrix<double>[] dum_acoef;
                Matrix<double> dum_Bcoef;
                Matrix<double> dum_sigmau;
                Matrix<double> dum_residual;
                Matrix<double> dum_fitted;
                
                // Refits with the original type, seasonal period and exogenous data so the
                // simulated sample is treated like the real one.
                VAR(y_save, p, starter, out d_datamat, out dum_acoef, out dum_Bcoef, out dum_sigmau, out dum_residual, out dum_fitted, type, frequency, exogen);
                Matrix<double>[] dum_irf = irf_VAR(y_save, nstep, ortho, cumulative, dum_acoef, p, dum_sigmau);
                
                for (int j = 0; j < ncol; j++)
                {
                    IR_store[i, j] = dum_irf[j];
                }
                
                // Restores the presample rows for the next run.
                y_save = x.SubMatrix(0, p, 0, ncol);
            }
            
            // ci arrives as tail mass, so 0.05 gives the 0.025 and 0.975 quantiles.
            double a_lower = ci / 2;
            double a_upper = 1 - ci / 2;
            
            Lower = new Matrix<double>[ncol];
            Upper = new Matrix<double>[ncol];
            
            for (int h = 0; h < ncol; h++)
            {
                Lower[h] = builder.Dense(nstep, ncol, 0);
                Upper[h] = builder.Dense(nstep, ncol, 0);
            }
            
            for (int j = 0; j < nstep; j++)
            {
                for (int k = 0; k < ncol; k++)
                {
                    for (int h = 0; h < runs; h++)
                    {
                        for (int i = 0; i < ncol; i++)
                        {
                            // For step j, responding variable k and shock i, the runs values of
                            // that response are collected, and their quantiles become the band
                            // entries.
                            double[] temp = new double[runs];
                            for (int m = 0; m < runs; m++)
                            {
                                temp[m] = IR_store[m, i][j, k];
                            }
                            
                            Lower[i][j, k] = Statistics.Quantile(temp, a_lower);
                            Upper[i][j, k] = Statistics.Quantile(temp, a_upper);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Takes moving-average matrices from Psi_varest, orthogonalised with sigma_u, or from
        /// Phi_varest, and regroups them by shock.
        /// </summary>
        private Matrix<double>[] irf_VAR(
            Matrix<double> x,
            int nstep,
            bool ortho,
            bool cumulative,
            Matrix<double>[] acoef,
            int p,
            Matrix<double> sigma_u)
        {
            Matrix<double>[] dum_Phi;
            
            if (ortho)
            {
                // One more matrix is requested than the nstep rows filled below.
                dum_Phi = Psi_varest(acoef, nstep + 1, p, sigma_u);
            }
            else
            {
                dum_Phi = Phi_varest(acoef, nstep + 1, p);
            }
            
            int ncol = x.ColumnCount;
            // The result has one slot per shocked variable.
            Matrix<double>[] IRcoef = new Matrix<double>[ncol];
            var builder = Matrix<double>.Build;
            
            for (int i = 0; i < ncol; i++)
            {
                IRcoef[i] = builder.Dense(nstep, ncol, 0);
            }
            
            for (int k = 0; k < ncol; k++)
            {
                for (int j = 0; j < nstep; j++)
                {
                    for (int i = 0; i < ncol; i++)
                    {
                        // IRcoef[k][j, i] is the response of variable i at step j to a shock in
                        // variable k.
                        IRcoef[k][j, i] = dum_Phi[j][i, k];
                    }
                }
            }
            
            if (cumulative)
            {
                for (int k = 0; k < ncol; k++)
                {
                    for (int j = 1; j < nstep; j++)
                    {
                        for (int i = 0; i < ncol; i++)
                        {
                            // Running sum over steps: 0.5, 0.3, 0.1 becomes 0.5, 0.8, 0.9.
                            IRcoef[k][j, i] = IRcoef[k][j - 1, i] + IRcoef[k][j, i];
                        }
                    }
                }
            }
            
            return IRcoef;
        }
        
        /// <summary>
        /// Forecast error variance decomposition.
        /// </summary>
        public void FEVD_varest(
            Matrix<double> y,
            int p,
            int nForecast,
            double ci,
            string type,
            out Matrix<double>[] fevd,
            int starter,
            int frequency,
            Matrix<double> exog,
            Matrix<double> exogForecast)
        {
            int ncol = y.ColumnCount;
            
            Matrix<double> dum_dati;
            Matrix<double>[] dum_acoef;
            Matrix<double> dum_Bcoef;
            Matrix<double> dum_sigmau;
            Matrix<double> dum_residual;
            Matrix<double> dum_fitted;
            
            // The model is refitted from y on every call; the covariances and responses below come
            // from that fit.
            VAR(y, p, starter, out dum_dati, out dum_acoef, out dum_Bcoef, out dum_sigmau, out dum_residual, out dum_fitted, type, frequency, exog);
            Matrix<double>[] sigma = Fecov_VAR(dum_acoef, dum_sigmau, nForecast);
            Matrix<double>[] dum_Psi = Psi_varest(dum_acoef, nForecast, p, dum_sigmau);
            
            Matrix<double> dum_impact = new DenseMatrix(nForecast, ncol);
            Matrix<double>[] dum_fevd = new Matrix<double>[ncol];
            var builder = Matrix<double>.Build;
            
            for (int i = 0; i < ncol; i++)
            {
                dum_fevd[i] = builder.Dense(nForecast, ncol, 0);
            }
            
            for (int i = 0; i < nForecast; i++)
            {
                // Diagonal of the horizon-i forecast error covariance, each variable's total error
                // variance and the denominator below.
                dum_impact.SetRow(i, sigma[i].Diagonal());
                
                Matrix<double> sigma_dum = builder.Dense(ncol, ncol, 0);
                
                for (int j = 0; j < ncol; j++)
                {
                    for (int k = 0; k < ncol; k++)
                    {
                        for (int h = 0; h < i + 1; h++)
                        {
                            // Sums squared orthogonalised responses of variable j to shock k over
                            // steps 0 to i, the part of the error variance due to shock k.
                            sigma_dum[j, k] = sigma_dum[j, k] + dum_Psi[h][j, k] * dum_Psi[h][j, k];
                        }
                    }
                }
                
                for (int j = 0; j < ncol; j++)
                {
                    for (int k = 0; k < ncol; k++)
                    {
                        // Turns contributions into shares: 0.8 and 0.2 with a total of 1.0 stay
                        // 0.8 and 0.2; a zero total gives infinite or NaN shares.
                        sigma_dum[j, k] = sigma_dum[j, k] / dum_impact[i, j];
                    }
                }
                
                for (int k = 0; k < ncol; k++)
                {
                    for (int j = 0; j < ncol; j++)
                    {
                        // fevd[k] belongs to variable k: row i is the horizon, column j the shock.
                        dum_fevd[k][i, j] = sigma_dum[k, j];
                    }
                }
            }
            
            fevd = dum_fevd;
        }
        
        /// <summary>
        /// Seasonal dummies
        /// </summary>
        public Matrix<double> SeasonDummy(int season, int T, int h, int starter)
        {
            // A period of 1 has no seasonal pattern and is rejected.
            if (season == 1)
            {
                throw new ApplicationException(string.Format("Non-seasonal time series"));
            }
            
            var builder = Matrix<double>.Build;
            
            // Centred dummies: for season = 4 the diagonal is 0.75 and every other entry -0.25;
            // each row sums to zero, so the last column is dropped to leave independent columns.
            Matrix<double> dum = builder.DenseIdentity(season) - (1.0 / season);
            Matrix<double> demean_dum = dum.RemoveColumn(season - 1);
            
            Matrix<double> demean_dum_var = demean_dum;
            // Stacks whole cycles until there are at least T + starter + h rows, enough for the
            // slice below.
            while (demean_dum_var.RowCount < (T + starter + h))
            {
                demean_dum_var = demean_dum_var.Stack(demean_dum);
            }
            
            // starter is a 1-based position in the cycle; for season 4, T = 10, h = 2, starter =
            // 3, 16 rows are stacked and rows 2 to 13 are returned.
            demean_dum_var = demean_dum_var.SubMatrix(starter - 1, T + h, 0, demean_dum_var.ColumnCount);
            
            return demean_dum_var;
        }
    }
}
