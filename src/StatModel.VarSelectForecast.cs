/*
 * Fits vector autoregressions by ordinary least squares through the normal equations. It uses them
 * to choose a lag order, make multi-step forecasts with interval half-widths, score out-of-sample
 * forecasts, and F-test whether some variables' lags add explanatory power. VAR_select and
 * VAR_forecast build the same regressor layout: M-column lag blocks in lag order, then
 * deterministic columns, then seasonal dummies from SeasonDummy, then exogenous columns.
 * VAR_forecast turns its coefficient blocks into moving-average matrices through Phi_varest and
 * Fecov_VAR to get forecast error covariances. The out-of-sample scorers compare forecasts with
 * held-back rows, using small element-wise helpers.
 */
using MathNet.Numerics.LinearAlgebra;
using System;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;


namespace JALDANIA
{
public partial class StatModel
{
/// <summary>
/// Every lag order from 1 to lagmax is fitted on the same tt - lagmax rows starting at row lagmax,
/// so the criteria compare models on one common sample. selection holds the best order by AIC, HQ,
/// SC and FPE, in that order.
/// </summary>
public void VAR_select(Matrix<double> Y, int lagmax, out int[] selection, out Matrix<double> criteria, int starter,
                       string type = null, int seasonal = 1, Matrix<double> exogen = null)
{
selection = new int[4];
criteria = Matrix<double>.Build.Dense(4, lagmax);
int M = Y.ColumnCount;
int tt = Y.RowCount;
int i = 0;
// Starts as two columns of ones and type decides what survives; any other type, including null,
// leaves i at 0 and this matrix is never appended.
Matrix<double> deter = Matrix<double>.Build.Dense(tt - lagmax, 2, 1);

if (type == "constant")
{
i = 1;
deter = deter.RemoveColumn(1);
}
else if (type == "trend")
{
i = 1;
deter = deter.RemoveColumn(1);
// "trend" drops the ones column and keeps only a 0, 1, 2, ... counter, so no intercept enters with
// it.
deter.SetSubMatrix(0, tt - lagmax, 0, 1, Matrix<double>.Build.Dense(tt - lagmax,1, (row, col)=>row));
}
else if (type == "both")
{
i = 2;
// "both" keeps ones in column 0 and puts the counter in column 1.
deter.SetSubMatrix(0, tt - lagmax, 1, 1, Matrix<double>.Build.Dense(tt - lagmax,1, (row, col)=>row));
}




int ss = 0;
if (seasonal != 1)
{
    // A period of s gives s - 1 dummy columns, e.g. 4 gives 3; this count also enters the penalty
    // through sic.
    ss = seasonal - 1;
}
int ee = 0;
if (exogen != null)
{
    ee = exogen.ColumnCount;
}



Matrix<double> y = Y.SubMatrix(lagmax, tt - lagmax, 0, M);
// Lag block l holds Y rows from lagmax-1-l on, so each row of block l is lag l+1 of the same row
// of y. Example: tt = 100 and lagmax = 4 give 96 rows, and block 0 takes Y rows 3..98 against y
// rows 4..99.
Matrix<double> z = new DenseMatrix(tt - lagmax, M * lagmax);
for (int l = 0; l < lagmax; l++)
{
    z.SetSubMatrix(0, tt - lagmax, l * M, M, Y.SubMatrix(lagmax - 1 - l, tt - lagmax, 0, M));
}

for (int p = 0; p<lagmax; p++)
{
    // Order p+1 uses the first (p+1)*M columns, that is lags 1 through p+1.
    Matrix<double> x = z.SubMatrix(0, tt - lagmax, 0, (p + 1) * M);
    if (i != 0)
    {
        x = x.Append(deter);
    }

    if (ss != 0)
    {
        Matrix<double> season = SeasonDummy(seasonal, x.RowCount, 0, starter);
        x = x.Append(season);
    }

    if (ee != 0)
    {
        // Exogenous rows start at lagmax so they line up with y.
        Matrix<double> exog = exogen.SubMatrix(lagmax, tt - lagmax, 0, exogen.ColumnCount);
        x = x.Append(exog);
    }

    int v = x.ColumnCount;
    // X'X must be invertible, which needs more rows than columns and no collinear regressors.
    Matrix<double> beta = x.Transpose().Multiply(x).Inverse().Multiply(x.Transpose()).Multiply(y);
    Matrix<double> resid = y.Subtract(x.Multiply(beta));
    // sic counts non-lag regressors per equation; the penalty counts M*M*(p+1) lag coefficients
    // plus M*sic others.
    int sic = i + ee + ss;
    // Dividing by tt - lagmax, with no degrees-of-freedom correction, gives the maximum-likelihood
    // covariance the criteria are built on.
    Matrix<double> sigma = resid.TransposeThisAndMultiply(resid).Divide(tt - lagmax);
    // A zero determinant is replaced by roughly the double-precision machine epsilon so the
    // logarithm stays finite.
    double det = sigma.Determinant() == 0 ? 2.2204e-16 : sigma.Determinant();

    double logdet = Math.Log(det);
    double aic = logdet + (2.0 / (tt - lagmax)) * (M * M * (p + 1) + M*sic);
    criteria[0, p] = aic;

    double hq = logdet + (2 * Math.Log(Math.Log(tt - lagmax)) / (tt - lagmax)) * (M * M * (p + 1) +  M*sic);
    criteria[1, p] = hq;

    double sc = logdet + (Math.Log(tt - lagmax) / (tt - lagmax)) * (M * M * (p + 1) + M*sic);
    criteria[2, p] = sc;
    // FPE uses v, the full column count of x including deterministic, seasonal and exogenous
    // columns; the ratio needs tt - lagmax > v.
    double fpes = det * Math.Pow(((double)(tt - lagmax + v)) / ((double)(tt - lagmax - v)), M);
    criteria[3, p] = fpes;

}



var ic = criteria.Row(0);
// MinimumIndex is zero-based, so adding one turns the column position into the lag order.
int aicmin = ic.MinimumIndex()+1;
selection[0] = aicmin;

ic = criteria.Row(1);
int hqmin = ic.MinimumIndex()+1;
selection[1] = hqmin;

ic = criteria.Row(2);
int scmin = ic.MinimumIndex()+1;
selection[2] = scmin;

ic = criteria.Row(3);
int fpemin = ic.MinimumIndex()+1;
selection[3] = fpemin;

criteria = criteria.Transpose();
// Result is lagmax by 5: column 0 holds the lag order 1..lagmax, then AIC, HQ, SC and FPE.
criteria = Matrix<double>.Build.Dense(lagmax,1, (row, col)=> row + 1).Append(criteria);

}





/// <summary>
/// Fits a VAR(p) to Yt, then forecasts nForecast steps recursively. yse holds interval half-widths
/// (standard error times a normal quantile) and VAR_Res the in-sample residuals. When exogen is
/// given, exogenFcast must supply at least nForecast rows of future values.
/// </summary>
public void VAR_forecast(
    Matrix<double> Yt,
    int p,
    int nForecast,
    out Matrix<double> fcast,
    out Matrix<double> yse,
    out Matrix<double> VAR_Res,
    int starter,
    double ci = 0.95,
    string type = null,
    int seasonal = 1,
    Matrix<double> exogen = null,
    Matrix<double> exogenFcast = null)
{
    int T = Yt.RowCount;
    int M = Yt.ColumnCount;
    int exogCols = 0;
    if (exogen != null)
    {
        exogCols = exogen.ColumnCount;
    }

    int ss = 0;
    if (seasonal != 1)
    {
        ss = seasonal - 1;
    }

    int intercept = 0;
    // deter serves the forecast rows and deter2 the in-sample rows; both are shaped the same way
    // by type so their columns meet the same coefficients.
    Matrix<double> deter = Matrix<double>.Build.Dense(nForecast, 2, 1);
    Matrix<double> deter2 = Matrix<double>.Build.Dense(T - p, 2, 1);
    if (type == "constant")
    {
        intercept = 1;
        deter2 = deter2.RemoveColumn(1);
        deter = deter.RemoveColumn(1);
    }
    else if (type == "trend")
    {
        intercept = 1;
        deter2 = deter2.RemoveColumn(1);
        deter2.SetSubMatrix(0, T - p, 0, 1, Matrix<double>.Build.Dense(T - p,1, (row, col)=>row));
        // The in-sample trend counts 0..T-p-1, and the forecast rows continue with T-p.
        deter = Matrix<double>.Build.Dense(nForecast,1, (row, col)=>T - p + row);
    }
    else if (type == "both")
    {
        intercept = 2;
        deter2.SetSubMatrix(0, T - p, 1, 1, Matrix<double>.Build.Dense(T - p,1, (row, col)=>row));
        deter.SetSubMatrix(0, nForecast, 1, 1, Matrix<double>.Build.Dense(nForecast,1, (row, col)=>T - p + row));
    }

    // d is the number of regressors per equation, used as the degrees-of-freedom correction for
    // Sigma.
    int d = p * M + intercept + exogCols + ss;

    Matrix<double> y = Yt.SubMatrix(p, T - p, 0, M);
    Matrix<double> X = new DenseMatrix(T - p, M * p);
    for (int i = 0; i < p; i++)
    {
        X.SetSubMatrix(0, T - p, i * M, M, Yt.SubMatrix(p - 1 - i, T - p, 0, M));
    }

    Matrix<double> xT = X.Clone();
    int cc = X.ColumnCount;
    // xT is the last in-sample lag row, [y(T-2), ..., y(T-1-p)]; prefixing the last observation
    // y(T-1) gives a vector whose first p*M entries are the lags for predicting row T.
    xT = xT.SubMatrix(xT.RowCount - 1, 1, 0, cc);
    Matrix<double> YT = y.SubMatrix(y.RowCount - 1, 1, 0, M);

    YT = YT.Append(xT);

    if (intercept != 0)
    {
        X = X.Append(deter2);
    }
    // Only read when ss != 0; otherwise it is a placeholder.
    Matrix<double> XX = Matrix<double>.Build.Dense(nForecast, ss == 0 ? 2 : ss);
    if (ss != 0)
    {
        // Rows p..T-1 enter the fit and rows from T on serve the forecast steps, so the dummy
        // matrix needs at least T + nForecast rows.
        Matrix<double> season = SeasonDummy(seasonal, Yt.RowCount, nForecast, starter);
        Matrix<double> seasonmx = season.SubMatrix(p, T - p, 0, seasonal - 1);
        XX = season.SubMatrix(T, nForecast, 0, ss);
        X = X.Append(seasonmx);
    }
    if (exogCols != 0)
    {
        Matrix<double> exogmx = exogen.SubMatrix(p, T - p, 0, exogCols);
        X = X.Append(exogmx);
    }

    // BETA rows are read by position, so the column order here (lags, deterministic, seasonal,
    // exogenous) must match the order XT is built in the forecast loop.
    Matrix<double> BETA = X.Transpose().Multiply(X).Inverse().Multiply(X.Transpose()).Multiply(y);
    VAR_Res = y.Subtract(X.Multiply(BETA));
    // Dividing by T - p - d accounts for the d coefficients estimated in each equation.
    Matrix<double> Sigma = VAR_Res.TransposeThisAndMultiply(VAR_Res)/(T - p - d);
    Matrix<double>[] phi = new Matrix<double>[p];
    for(int i = 0; i<p; i++)
    {
        // Rows i*M..i*M+M-1 of BETA are the lag-(i+1) coefficients; transposing gives the matrix
        // that multiplies y(t-i-1) as a column vector.
        phi[i] = BETA.SubMatrix(i*M, M, 0, M).Transpose();
    }

    Matrix<double>[] covMat2 = Fecov_VAR(phi, Sigma, nForecast);
    yse = Matrix<double>.Build.Dense(nForecast, M);
    for (int i = 0; i < nForecast; i++)
    {
        Vector<double> Sjj = covMat2[i].Diagonal();
        Vector<double> sjj = PointwiseSqrt(Sjj);
        yse.SetRow(i , sjj);
    }
    // For ci = 0.95 the quantile at 0.025 is about -1.96, so k_ci is about 1.96 and each yse entry
    // becomes a half-width.
    double k_ci = -1 * Normal.InvCDF(0, 1, (1 - ci) / 2);
    yse = k_ci*yse;

    fcast = Matrix<double>.Build.Dense(nForecast, M);

    for (int i = 0; i < nForecast; i++)
    {

        // Keeping the first cc columns drops the oldest lag. Because each forecast is prepended
        // below, step 1 uses observed lags, step 2 uses the step-1 forecast as lag 1, and so on.
        YT = YT.SubMatrix(0, 1, 0, cc);
        Matrix<double> XT = YT.Clone();
        if (intercept != 0)
        {
            XT = XT.Append(deter.SubMatrix(i, 1, 0, intercept));
        }

        if (ss != 0)
        {
            Matrix<double> XXT = XX.SubMatrix(i, 1, 0, ss);
            XT = XT.Append(XXT);
        }
        if (exogCols != 0)
        {
            Matrix<double> EXOGT = exogenFcast.SubMatrix(i, 1, 0, exogCols);
            XT = XT.Append(EXOGT);
        }
        Matrix<double> cast = XT*BETA;
        fcast.SetSubMatrix(i, 1, 0, M, cast);
        YT = cast.Append(YT);
    }
}

        /// <summary>
        /// Returns nstep forecast-error covariances, where entry h is for h+1 steps ahead: sigma_u
        /// plus the sum over i = 1..h of Phi_i sigma_u Phi_i'. Example: for a VAR(1), entry 1 is
        /// sigma_u + A sigma_u A'.
        /// </summary>
        private Matrix<double>[] Fecov_VAR(Matrix<double>[] a_coef, Matrix<double> sigma_u, int nstep)
        {

            int VAROrder = a_coef.Length;
            int neqn = sigma_u.ColumnCount;

            Matrix<double>[] phi = Phi_varest(a_coef, nstep, VAROrder);

             var builder = Matrix<double>.Build;
             Matrix<double>[] mse = new Matrix<double>[nstep];

            // The one-step error covariance is the innovation covariance itself, and this array
            // entry refers to the caller's matrix.
            mse[0] = sigma_u;
            if (nstep > 1)
            {
                for (int h = 1; h < nstep; h++)
                {
                Matrix<double> temp = builder.Dense(neqn, neqn, 0);
                for (int i = 1; i <= h; i++)
                {
                    temp = temp + phi[i] * sigma_u*phi[i].Transpose();
                }
                mse[h] = mse[0] + temp;
            }
        }

        return mse;
    }


/// <summary>
/// Multiplies each moving-average matrix Phi_i by the Cholesky factor of sigma_u, giving nstep+1
/// orthogonalized responses; the factorization needs sigma_u symmetric positive definite.
/// </summary>
private Matrix<double>[] Psi_varest(Matrix<double>[] acoef, int nstep, int p, Matrix<double> sigma_u)
{
    Matrix<double>[] phi = Phi_varest(acoef, nstep, p);

    Matrix<double>[] psi = new Matrix<double>[nstep + 1];
    Cholesky<double> CE = sigma_u.Cholesky();
    Matrix<double> B = CE.Factor;

    for (int i = 0; i < nstep + 1; i++)
    {
        psi[i] = phi[i] * (B);
    }
    return psi;
}

/// <summary>
/// Computes Phi_0..Phi_nstep by Phi_i = sum over j = 0..i-1 of Phi_j A_(i-j), with A_k zero beyond
/// the order. Example: a VAR(1) gives Phi_2 = A_1 A_1. nstep must be at least 1 because index 1 is
/// always filled.
/// </summary>
private Matrix<double>[] Phi_varest(Matrix<double>[] a_coef, int nstep, int p) {

    int m = a_coef[0].ColumnCount;
    var builder = Matrix<double>.Build;
    // Padding with zero matrices up to max(nstep+1, p) lets the recursion read lags past the order
    // as zero.
    Matrix<double>[] A = new Matrix<double>[Math.Max(nstep + 1, p)];
    for (int i = 0; i < Math.Max(nstep + 1, p); i++) {
        if (i < p) 
        {
            A[i] = a_coef[i];
        }
        else
            {
                A[i] = builder.Dense(m, m, 0);
            }
        }

        Matrix<double>[] phizeroTophinstep = new Matrix<double>[nstep + 1];
        phizeroTophinstep[0] = DenseMatrix.CreateIdentity(m);
        phizeroTophinstep[1] = a_coef[0];
        for(int i=0; i< p; i++)
            A[i] = a_coef[i];

        if (nstep > 1)
        {
            for (int i = 2; i < nstep + 1; i++)
            {
                Matrix<double> temp1 = A[i - 1];
                Matrix<double> temp2 = builder.Dense(m, m, 0);
                for (int j = 1; j < i; j++)
                {
                    temp2 = temp2 + phizeroTophinstep[j] * A[i - j - 1];

                }

                // temp1 is the Phi_0 A_i term, written without the product because Phi_0 is the
                // identity.
                phizeroTophinstep[i] = temp1 + temp2;

            }
        }
    return phizeroTophinstep;
}

        /// <summary>
        /// Pearson correlation over all entries of both matrices taken as one sample. mat2 must
        /// have at least mat1's shape, and a constant matrix makes the denominator zero.
        /// </summary>
        private double correlation_fn(Matrix<double> mat1, Matrix<double> mat2)
        {
            mat1 = mat1 - mean2(mat1);
            mat2 = mat2 - mean2(mat2);

            double corr = sum_fn(pointwise_mult(mat1, mat2)) / Math.Sqrt(sum_fn(pointwise_mult(mat1, mat1)) * sum_fn(pointwise_mult(mat2, mat2)));
            return corr;


        }

        /// <summary>
        /// Averages every entry; an empty matrix gives 0/0.
        /// </summary>
        private double mean2(Matrix<double> mat)
        {
            double meantotal = 0;
            for (int i = 0; i < mat.RowCount; i++)
            {
                for (int j = 0; j < mat.ColumnCount; j++)
                {
                    meantotal += mat[i, j];

                }
            }
            meantotal = meantotal / (mat.RowCount * mat.ColumnCount);
            return meantotal;

        }

        private Matrix<double> pointwise_mult(Matrix<double> mat1, Matrix<double> mat2)
        {
            Matrix<double> pointmat = new DenseMatrix(mat1.RowCount, mat1.ColumnCount);
            for (int i = 0; i < mat1.RowCount; i++)
            {
                for (int j = 0; j < mat1.ColumnCount; j++)
                {
                    pointmat[i, j] = mat1[i, j] * mat2[i, j];
                }
            }
            return pointmat;
        }

        private double sum_fn(Matrix<double> mat)
        {
            double sumtotal = 0;
            for (int i = 0; i < mat.RowCount; i++)
            {
                for (int j = 0; j < mat.ColumnCount; j++)
                {
                    sumtotal += mat[i, j];
                }
            }
            return sumtotal;

        }

        /// <summary>
        /// The leading n_ofs rows precede the holdout: rows n_ofs..r-1 are compared with the
        /// forecasts, and the matching exog rows are passed as future exogenous values. Calls with
        /// n_ofs &gt;= r throw.
        /// </summary>
        public double VAR_Pearson_Correlation_outofsample(Matrix<double> y, int p, int n_ofs, int starter, double ci,
                                                        string type, int frequency, Matrix<double> exog)
        {
            int r = y.RowCount;
            if (n_ofs >= r)
            {
                throw new System.NotImplementedException("the out-of-sample sample size n_ofs should be less than all sample size");
            }

            int c = y.ColumnCount;
            Matrix<double> exogFcast = exog == null ? null : exog.SubMatrix(n_ofs, r - n_ofs, 0, exog.ColumnCount);
            Matrix<double> f_cast_ofs = VAR_outofsample(y, p, n_ofs, starter, ci, type, frequency, exog, exogFcast);
            Matrix<double> f_orig_data = y.SubMatrix(n_ofs, (r - n_ofs), 0, c);

            double result = correlation_fn(f_cast_ofs, f_orig_data);
            return result;
        }

        public double VAR_MSE_outofsample(Matrix<double> y, int p, int n_ofs, int starter, double ci,
                                        string type, int frequency, Matrix<double> exog)
        {
            int r = y.RowCount;
            if (n_ofs >= r)
            {
                throw new System.NotImplementedException("the out-of-sample sample size n_ofs should be less than all sample size");
            }

            int c = y.ColumnCount;
            Matrix<double> exogFcast = exog == null ? null : exog.SubMatrix(n_ofs, r - n_ofs, 0, exog.ColumnCount);
            Matrix<double> f_cast_ofs = VAR_outofsample(y, p, n_ofs, starter, ci, type, frequency, exog, exogFcast);
            System.Console.WriteLine(" f_cast_ofs {0} ", f_cast_ofs);

            Matrix<double> f_orig_data = y.SubMatrix(n_ofs, (r - n_ofs), 0, c);

            System.Console.WriteLine(" f_orig_data {0} ", f_orig_data);

            // Slots 0..c-1 hold per-column mean squared errors and slot c their average, which is
            // returned. Example: column MSEs of 1.0 and 3.0 give 2.0.
            DenseVector res_total_mse = new DenseVector(c + 1);
            for (int i = 0; i < c; i++)
            {
                Vector<double> temp = f_orig_data.Column(i, 0, f_orig_data.RowCount) - f_cast_ofs.Column(i, 0, f_cast_ofs.RowCount);
                // A vector times a vector is the dot product, so the sum of squared errors is
                // divided by the row count to give the mean.
                res_total_mse[i] = temp * temp / (r - n_ofs);
            }

            res_total_mse[c] = 0;
            for (int i = 0; i < c; i++)
            {
                res_total_mse[c] = res_total_mse[c] + res_total_mse[i];
            }
            res_total_mse[c] = res_total_mse[c] / c;

            return res_total_mse[c];
        }

        /// <summary>
        /// Regresses column cause[0] on lags of all listed variables (unrestricted) and on lags of
        /// cause and remainder only (restricted). It then F-tests whether the response lags can be
        /// dropped, returning F, the p-value, and the numerator and denominator degrees of freedom.
        /// </summary>
        public double[] F_test_pairwise_causality_testing(int[] cause, int[] response, int[] remainder,
                                                        Matrix<double> datamat, int p, string type, Matrix<double> exogen = null)
        {
            int[] tt = new int[cause.GetLength(0) + response.GetLength(0) + remainder.GetLength(0)];
            int[] t0 = new int[cause.GetLength(0) + remainder.GetLength(0)];
            int k = 0;
            int n = 0;
            for (int i = 0; i < cause.GetLength(0); i++)
            {
                tt[k] = cause[i];
                t0[n] = cause[i];
                n++;
                k++;
            }
            for (int i = 0; i < response.GetLength(0); i++)
            {
                tt[k] = response[i];
                k++;
            }
            for (int i = 0; i < remainder.GetLength(0); i++)
            {
                tt[k] = remainder[i];
                t0[n] = remainder[i];
                n++;
                k++;
            }

            // With N = tt.Length, columns 0..N-1 hold current values and lag k sits at columns k*N
            // plus the variable number. Deterministic columns follow at (p+1)*N and exogenous
            // columns run to the end. Example: N = 3 and p = 2 put lag 1 in 3..5, lag 2 in 6..8
            // and deterministic terms from 9.
            Matrix<double> m1 = datamat.SubMatrix(0, datamat.RowCount, cause[0], 1);
            Matrix<double> m0 = datamat.SubMatrix(0, datamat.RowCount, cause[0], 1);
            for (int i = 0; i < p; i++)
            {
                for (int j = 0; j < tt.GetLength(0); j++)
                {
                    m1 = m1.Append(datamat.SubMatrix(0, datamat.RowCount, (i + 1) * tt.GetLength(0) + tt[j], 1));

                }
            }

            for (int i = 0; i < p; i++)
            {
                for (int j = 0; j < t0.GetLength(0); j++)
                {
                    m0 = m0.Append(datamat.SubMatrix(0, datamat.RowCount, (i + 1) * tt.GetLength(0) + t0[j], 1));

                }
            }

            int addnumber = 0;
            if (type == "both")
            {
                m1 = m1.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * tt.GetLength(0), 2));
                m0 = m0.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * tt.GetLength(0), 2));
                addnumber = 2;
            }
            else if (type == "constant" || type == "trend")
            {
                m1 = m1.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * tt.GetLength(0), 1));
                m0 = m0.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * tt.GetLength(0), 1));
                addnumber = 1;
            }

            if (exogen != null)
            {
                // exogen only acts as a flag; the exogenous values come from datamat.
                m1 = m1.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * tt.GetLength(0) + addnumber, datamat.ColumnCount - ((p + 1) * tt.GetLength(0) + addnumber)));
                m0 = m0.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * tt.GetLength(0) + addnumber, datamat.ColumnCount - ((p + 1) * tt.GetLength(0) + addnumber)));
            }

            Matrix<double> y1 = m1.SubMatrix(0, m1.RowCount, 0, 1);
            Matrix<double> y2 = m1.SubMatrix(0, m1.RowCount, 1, m1.ColumnCount - 1);
            Matrix<double> bhat1 = y2.Transpose().Multiply(y2).Inverse().Multiply(y2.Transpose()).Multiply(y1);
            Matrix<double> ehat1 = y1.Subtract(y2.Multiply(bhat1));
            Matrix<double> Mhat1 = ehat1.TransposeThisAndMultiply(ehat1);

            Matrix<double> x1 = m0.SubMatrix(0, m0.RowCount, 0, 1);
            Matrix<double> x2 = m0.SubMatrix(0, m0.RowCount, 1, m0.ColumnCount - 1);
            Matrix<double> bhat0 = x2.Transpose().Multiply(x2).Inverse().Multiply(x2.Transpose()).Multiply(x1);
            Matrix<double> ehat0 = x1.Subtract(x2.Multiply(bhat0));
            Matrix<double> Mhat0 = ehat0.TransposeThisAndMultiply(ehat0);

            int m = response.GetLength(0);
            int T = datamat.RowCount;
            double Mssr1 = Mhat1[0, 0];
            double Mssr0 = Mhat0[0, 0];
            // F = ((SSR0 - SSR1)/(m p)) / (SSR1/(T - k)), where k is the unrestricted regressor
            // count and m*p is the number of response lags removed.
            double f = (Mssr0 - Mssr1) / (m * p);
            double c = Mssr1 / (T - y2.ColumnCount);
            double F = f / c;
            int d1 = m * p;
            int d2 = T - y2.ColumnCount;
            // Upper-tail probability of the F distribution with d1 and d2 degrees of freedom.
            double pvalue = 1 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(d1, d2, F);

            double[] ReturnValue = new double[4] {F, pvalue, d1, d2};
            return ReturnValue;


        }
}
}
