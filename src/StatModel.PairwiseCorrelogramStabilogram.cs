/*
 * Fits vector autoregressions by least squares and tests them in two ways. A likelihood-ratio test
 * compares a regression of the cause variables on all lags with one that drops the response
 * variables' lags. An F test compares a baseline VAR with a model where one regressor's
 * coefficient may change across consecutive periods. ACF normalises AutoCovariance by lag zero,
 * PACF solves Yule–Walker systems on those correlations, and BartlettConf turns correlations into
 * 95% bands. stabilogram_test_fn must give VAR and VAR_STAB identical data, lag order,
 * deterministic type, seasonality and exogenous input so their residual sums of squares are
 * comparable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace JALDANIA
{
    public partial class StatModel
    {
        /// <summary>
        /// Plain holder of settings with get/set properties and no validation; SelectedX stores the
        /// caller's list reference, not a copy.
        /// </summary>
        public class InputParam
        {
            private string connString;
            public string ConnString
            {
                get { return connString; }
                set { connString = value; }
            }

            private string dbTable;
            public string DbTable
            {
                get { return dbTable; }
                set { dbTable = value; }
            }

            private string selectedY;

            public string SelectedY
            {
                get { return selectedY; }
                set { selectedY = value; }
            }
            private List<string> selectedX;

            public List<string> SelectedX
            {
                get { return selectedX; }
                set { selectedX = value; }
            }

            private int cons;

            public int Const
            {
                get { return cons; }
                set { cons = value; }
            }

            private double alpha;

            public double Alpha
            {
                get { return alpha; }
                set { alpha = value; }
            }
            private string submodel;

            public string Submodel
            {
                get { return submodel; }
                set { submodel = value; }
            }
        }
        /// <summary>
        /// Like the three exception types below, it only passes its message to Exception and adds
        /// no state.
        /// </summary>
        public class Noregressand : Exception
        {
            public Noregressand(string message)
                : base(message)
            {

            }
        }
        public class Bootstrap_and_covariance : Exception
        {
            public Bootstrap_and_covariance(string message)
                : base(message)
            {

            }
        }
        public class No_boot_runs : Exception
        {
            public No_boot_runs(string message)
                : base(message)
            {

            }
        }
        public class Repeated_causes : Exception
        {
            public Repeated_causes(string message)
                : base(message)
            {

            }
        }
        /// <summary>
        /// Reads datamat as laid out by variable index v: column v holds current values, column
        /// L*m+v holds lag L (m is the total count of cause, response and remainder indices),
        /// deterministic columns start at (p+1)*m, and exogenous columns follow. Returns {LR
        /// statistic, p-value, degrees of freedom}.
        /// </summary>
        public double[] Pairwise_causality_testing(int[] cause, int[] response, int[] remainder, Matrix<double> datamat, int p, string type, Matrix<double> exogen = null)
        {
            // mixDatamat orders indices cause, response, remainder; its length m fixes the width
            // of every lag block. constDatamat is the same list without the response indices.
            int[] mixDatamat = new int[cause.GetLength(0) + response.GetLength(0) + remainder.GetLength(0)];
            int[] constDatamat = new int[cause.GetLength(0) + remainder.GetLength(0)];

            int hlp = 0;
            int hlp2 = 0;

            for (int i = 0; i < cause.GetLength(0); i++)
            {
                mixDatamat[hlp] = cause[i];
                constDatamat[hlp2] = cause[i];
                hlp2 = hlp2 + 1;
                hlp = hlp + 1;
            }
            for (int i = 0; i < response.GetLength(0); i++)
            {
                mixDatamat[hlp] = response[i];
                hlp = hlp + 1;
            }
            for (int i = 0; i < remainder.GetLength(0); i++)
            {
                mixDatamat[hlp] = remainder[i];
                constDatamat[hlp2] = remainder[i];
                hlp2 = hlp2 + 1;
                hlp = hlp + 1;
            }

            //prepare regressors
            Matrix<double> X = new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(1, 1);
            // Both regressor sets start with the current values of the cause columns, which are
            // split off later as the dependent block.
            Matrix<double> Xo = new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(datamat.RowCount - response.GetLength(0) - remainder.GetLength(0), datamat.ColumnCount);
            for (int i = 0; i < cause.GetLength(0); i++)
            {
                if (i == 0)
                {
                    Xo = datamat.SubMatrix(0, datamat.RowCount, cause[i], 1);
                    X = datamat.SubMatrix(0, datamat.RowCount, cause[i], 1);
                }
                else
                {
                    Xo = Xo.Append(datamat.SubMatrix(0, datamat.RowCount, cause[i], 1));
                    X = X.Append(datamat.SubMatrix(0, datamat.RowCount, cause[i], 1));
                }
            }
            // Unrestricted set takes lag i+1 of every variable; for example m=3, p=2 and variable
            // index 1 give columns 4 and 7.
            for (int i = 0; i < p; i++)
            {
                for (int j = 0; j < mixDatamat.GetLength(0); j++)
                {
                    Xo = Xo.Append(datamat.SubMatrix(0, datamat.RowCount, ((i + 1) * mixDatamat.GetLength(0)) + mixDatamat[j], 1));
                }
            }
            // Restricted set skips the response variables' lags, but the block offset still uses
            // the full width m so the columns line up with the unrestricted set.
            for (int i = 0; i < p; i++)
            {
                for (int j = 0; j < constDatamat.GetLength(0); j++)
                {
                    X = X.Append(datamat.SubMatrix(0, datamat.RowCount, ((i + 1) * mixDatamat.GetLength(0)) + constDatamat[j], 1));
                }
            }

            int hlp3 = 0;

            // type is compared exactly: "both" adds two columns, "constant" or "trend" one, any
            // other string none; hlp3 keeps that count so the exogenous block starts after them.
            if (type == "both")
            {
                Xo = Xo.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * mixDatamat.GetLength(0), 2));
                X = X.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * mixDatamat.GetLength(0), 2));
                hlp3 = 2;

            }
            else
            {
                if (type == "constant" || type == "trend")
                {
                    Xo = Xo.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * mixDatamat.GetLength(0), 1));
                    X = X.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * mixDatamat.GetLength(0), 1));
                    hlp3 = 1;
                }
            }
            // exogen's values are never read here; a non-null argument only makes both sets take
            // every datamat column after the deterministic ones.
            if (exogen != null)
            {
                Xo = Xo.Append(datamat.SubMatrix(0, datamat.RowCount, ((p + 1) * mixDatamat.GetLength(0)) + hlp3, datamat.ColumnCount - (((p + 1) * mixDatamat.GetLength(0)) + hlp3)));
                X = X.Append(datamat.SubMatrix(0, datamat.RowCount, (p + 1) * mixDatamat.GetLength(0) + hlp3, datamat.ColumnCount - (((p + 1) * mixDatamat.GetLength(0)) + hlp3)));
            }

            // The first cause.Length columns are the dependent block; everything after is a
            // regressor.
            Matrix<double> xo = Xo.SubMatrix(0, Xo.RowCount, cause.GetLength(0), Xo.ColumnCount - cause.GetLength(0));
            Matrix<double> zo = Xo.SubMatrix(0, Xo.RowCount, 0, cause.GetLength(0));
            int N_U = Xo.RowCount;
            // OLS through the normal equations with an explicit inverse, so collinear regressors
            // make the inverse singular.
            Matrix<double> lhs = xo.Transpose().Multiply(xo).Inverse().Multiply(xo.Transpose()).Multiply(zo);
            Matrix<double> e_ur = zo.Subtract(xo.Multiply(lhs));
            // Residual covariance divided by the sample size rather than by degrees of freedom,
            // the maximum-likelihood form the LR statistic uses.
            Matrix<double> o_ur = (e_ur.TransposeThisAndMultiply(e_ur)) / e_ur.RowCount;
            
            Matrix<double> x = X.SubMatrix(0, X.RowCount, cause.GetLength(0), X.ColumnCount - cause.GetLength(0));
            Matrix<double> z  = X.SubMatrix(0, X.RowCount, 0, cause.GetLength(0));
            Matrix<double> lhr = x.Transpose().Multiply(x).Inverse().Multiply(x.Transpose()).Multiply(z);
            Matrix<double> e_r = z.Subtract(x.Multiply(lhr));
            Matrix<double> o_r = (e_r.TransposeThisAndMultiply(e_r)) / e_r.RowCount;
            Console.WriteLine("o_ur = {0}", o_ur[0, 0]);
            Console.WriteLine("o_r = {0}", o_r[0, 0]);
            // LR = T·(ln|Σ_restricted| − ln|Σ_unrestricted|); because the restricted regressors
            // are a subset, the restricted determinant is not smaller in exact arithmetic.
            double LR = N_U * (System.Math.Log(o_r.Determinant()) - System.Math.Log(o_ur.Determinant()));

            // Degrees of freedom count the excluded coefficients: 1 cause, 2 response variables
            // and p=3 give 6.
            double Pval = 1 - MathNet.Numerics.Distributions.ChiSquared.CDF(cause.GetLength(0) * response.GetLength(0) * p, LR);

            double[] output = new double[3] { LR, Pval, cause.GetLength(0) * response.GetLength(0) * p };
            return output;
        }

        /// <summary>
        /// Returns maxLag+1 autocovariances around the sample mean. For {1,2,3} (mean 2): lag 0 =
        /// (1+0+1)/3 = 2/3, lag 1 = 0, lag 2 = (1·−1)/3 = −1/3.
        /// </summary>
        public double[] AutoCovariance(double[] input, int maxLag)
        {
            int data_length = input.Length;
            double[] acf = new double[maxLag + 1];
            double average = input.Average();

            for (int i = 0; i < maxLag + 1; i++) {
                double _cov = 0;
                for (int j = i, k = 0; j < data_length; j++, k++)
                {
                    _cov = _cov + (input[j] - average) * (input[k] - average);
                }
                // Every lag divides by the full length n, not n−i; lags at or beyond n have no
                // products and give 0.
                acf[i] = (1.0 / data_length) * (_cov);
            }
                    return acf;
        }

        /// <summary>
        /// Autocorrelations for lags 0..maxLag, each autocovariance over the lag-0 value; {1,2,3}
        /// gives {1, 0, −0.5}.
        /// </summary>
        public double[] ACF(double[] input, int maxLag)
        {
            double[] autocorr = new double[maxLag + 1];
            double autocov0 = AutoCovariance(input, maxLag)[0];
            for (int i = 0; i < maxLag + 1; i++)
            {
                // A constant series has every autocovariance equal to 0, so every entry becomes
                // 0/0, which is NaN.
                autocorr[i] = AutoCovariance(input, maxLag)[i] / autocov0;
            }
            return autocorr;
        }

        /// <summary>
        /// Partial autocorrelations for lags 1..maxLag; result[i] belongs to lag i+1, and maxLag is
        /// capped at the series length.
        /// </summary>
        public double[] PACF(double[] input, int maxLag)
        {
            if (maxLag > input.Length)
            {
                maxLag = input.Length;
            }
            double[] result = new double[maxLag];
            // Asks for one extra lag; only entries 0..maxLag are used below.
            double[] autocorr = ACF(input, maxLag + 1);
            Matrix<double> xx = MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.OfColumnArrays(autocorr);
            Matrix<double> temp, temp2;
            //select first lag acf to lag n+1
            Matrix<double> acfLags = xx.SubMatrix(1, maxLag, 0, 1);

            //create empty matrix 
            temp = MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.Create(maxLag, maxLag, 0);
            int res;
            // Builds the Toeplitz correlation matrix R[i,j] = ρ|i−j|, whose leading blocks are the
            // Yule–Walker matrices of each order.
            for (int i = 0; i < maxLag; i++)
            {
                for (int j = 0; j < maxLag; j++)
                {
                    res = System.Math.Abs(i - j);
                    temp[i, j] = autocorr[res];

                }
            }
            //inverse and multiplication for n-1 lag
            for (int i = 0; i < maxLag; i++)
            {
                Matrix<double> temp1 = temp.SubMatrix(0, i + 1, 0, i + 1);
                Matrix<double> temp3 = acfLags.SubMatrix(0, i + 1, 0, 1);

                // Solves the order-(i+1) Yule–Walker system R·φ = (ρ1..ρi+1) by inverting the
                // leading block.
                temp2 = temp1.Inverse().Multiply(temp3);

                // The last coefficient of the order-(i+1) fit is the partial autocorrelation:
                // order 1 gives ρ1, order 2 gives (ρ2 − ρ1²)/(1 − ρ1²).
                result[i] = temp2[i, 0];

            }

            return result;
        }
        /// <summary>
        /// Running bands from a correlation array starting at lag 0: the first term adds corr[0]²,
        /// each later one adds 2·corr[i]², and n is the series length.
        /// </summary>
        public double[] BartlettConf(double[] input, double[] corr)
        {
            int m = corr.GetLength(0);
            double[] bl = new double[m];
            double sum = 0;
            int n = input.GetLength(0);

            for (int i = 0; i < m; i++)
            {
                if (i == 0)
                {
                    sum = sum + corr[i] * corr[i];
                }
                else
                {
                    sum = sum + 2 * corr[i] * corr[i];
                }
                // 1.96 is the two-sided 95% normal quantile. With n=100 and corr={1, 0.5}: bl[0] =
                // 1.96·√(1/100) = 0.196, bl[1] = 1.96·√(1.5/100) ≈ 0.240.
                bl[i] = 1.96 * System.Math.Sqrt(sum / n);
            }
            return bl;
        }

        /// <summary>
        /// Fits a VAR in which regressor k is split into r columns, one per consecutive stretch of
        /// rows, so its coefficient may differ between stretches. Outputs the design (Y then Z),
        /// coefficients with one row per equation, residuals, fitted values and a df-corrected
        /// residual covariance.
        /// </summary>
        public void VAR_STAB(Matrix<double> Yt, int p, int starter, out Matrix<double> datamat, out Matrix<double>[] Acoef, out Matrix<double> Bcoef, out Matrix<double> sigma_u, out Matrix<double> residual, out Matrix<double> fitted, int k, int r, string type = null, int seasonal = 1, Matrix<double> exogen = null)
        {
            int a = Yt.RowCount;
            int b = Yt.ColumnCount;
            int Kpro = 0;

            if (exogen != null)
            {
                Kpro = exogen.ColumnCount;
            }

            int Ds = 0;
            if (seasonal != 1)
            {
                Ds = seasonal - 1;
            }

            int Det = 0;

            // The trend column below counts down from a - p to 1, as in VAR, so the split model
            // nests the baseline VAR.
            Matrix<double> dsdet = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense((a - p), 2, (1));

            // dsdet starts as two columns of ones; each branch keeps or rewrites them so the
            // deterministic block matches the Det count.
            if (type == "constant")
            {
                Det = 1;
                dsdet = dsdet.RemoveColumn(1);
            }
            else if (type == "trend")
            {
                Det = 1;
                dsdet = dsdet.RemoveColumn(1);
                // The single trend column runs a−p, a−p−1, …, 1 down the rows.
                dsdet.SetSubMatrix(0, (a - p), 0, 1, (MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(a - p, 1, (i, j) => (a - p - i))));
            }
            else if (type == "constant+trend" || type == "both")
            {
                Det = 2;
                dsdet.SetSubMatrix(0, (a - p), 1, 1, (MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(a - p, 1, (i, j) => (a - p - i))));
            }


            // K is the regressor count before the split; the lagged block alone takes p·b columns.
            int K = p * b + Det + Kpro + Ds;

            Matrix<double> Y = Yt.SubMatrix(p, a - p, 0, b);
            Matrix<double> Z = new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(a - p, b * p);
            for (int j = 0; j < p; j++)
            {
                // Block j holds lag j+1: with p=2 it takes rows p−1.. for lag 1 and rows 0.. for
                // lag 2, aligned with Y's rows starting at p.
                Z.SetSubMatrix(0, (a - p), j * b, b, Yt.SubMatrix((p - j - 1), (a - p), 0, b));
            }
            if (Det != 0)
            {
                Z = Z.Append(dsdet);
            }

            if (Ds != 0)
            {
                // Seasonal dummies are cut from row p so they align with Y, and only their first
                // Ds columns are kept.
                Matrix<double> output1 = SeasonDummy(seasonal, a, 0, starter);
                Matrix<double> DeSeasonal = output1.SubMatrix((p), a - p, 0, Ds);
                Z = Z.Append(DeSeasonal);
            }
            if (Kpro != 0)
            {
                Matrix<double> Exogen1 = exogen.SubMatrix((p), a - p, 0, Kpro);
                Z = Z.Append(Exogen1);
            }
            // k indexes Z's column order: lags, deterministic, seasonal, exogenous; Y1 holds that
            // regressor before it is removed.
            Matrix<double> Y1 = Z.SubMatrix(0, Z.RowCount, k, 1);

            // Removes column k; the first and last positions need their own branch because one of
            // the two pieces would have zero columns.
            if (k == 0)
            {
                Z = Z.SubMatrix(0, Z.RowCount, 1, Z.ColumnCount - 1);
            }
            else if (k == K - 1)
            {
                Z = Z.SubMatrix(0, Z.RowCount, 0, Z.ColumnCount - 1);
            }
            else
            {
                Matrix<double> Zp, Zo;
                Zp = Z.SubMatrix(0, Z.RowCount, 0, k);
                Zo = Z.SubMatrix(0, Z.RowCount, k + 1, Z.ColumnCount - (k + 1));
                Z = Zp.Append(Zo);
            }

            // With 10 rows and r=3, n=3: column 0 takes rows 0–2, column 1 rows 3–5, and the last
            // column rows 6–9, absorbing the remainder. The columns sum to Y1, so r=1 reproduces
            // the unsplit regressor.
            int n = (int)System.Math.Floor((double)Y1.RowCount / r);
            Matrix<double> newZ;
            newZ = new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(Y1.RowCount, r);
            for (int j = 0; j < r - 1; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    newZ[i + j * n, j] = Y1[i + j * n, 0];
                }

            }
            for (int i = (r - 1) * n; i < Y1.RowCount; i++)
            {
                newZ[i, (r - 1)] = Y1[i, 0];
            }
            // Split columns go after all remaining regressors, so Bcoef's last r columns belong to
            // them.
            Z = Z.Append(newZ);

            // One column was removed and r added.
            K = K - 1 + newZ.ColumnCount;

            datamat = Y.Append(Z);

            Bcoef = Z.Transpose().Multiply(Z).Inverse().Multiply(Z.Transpose()).Multiply(Y);
            residual = Y.Subtract(Z.Multiply(Bcoef));
            fitted = Y - residual;
            // Divides by the residual degrees of freedom a−p−K using the post-split K.
            sigma_u = (residual.TransposeThisAndMultiply(residual)) / (a - p - K);
            Acoef = new Matrix<double>[p];
            // After transposing, row i of Bcoef holds the coefficients for equation i.
            Bcoef = Bcoef.Transpose();
        }
        /// <summary>
        /// Per-equation F test of whether splitting regressor k into `periods` stretches lowers
        /// each equation's residual sum of squares compared with the baseline VAR. periods must be
        /// at least 2 to give df1 a positive value.
        /// </summary>
        public void stabilogram_test_fn(out double[] Fstatistic, out double[] pval, out int[] df1, out int[] df2, Matrix<double> data, int periods, int k, int p, int starter, string type, int seasonal, Matrix<double> exogen = null)
        {
            int Kvar = data.ColumnCount;//ncol(data);

            int impr = 0;
            if (exogen != null)
            {
                impr = exogen.ColumnCount;
            }

            int Ds = 0;
            if (seasonal != 1)
            {
                Ds = seasonal - 1;
            }

            int Det = 0;
            if (type == "constant")
            {
                Det = 1;
            }
            else if (type == "trend")
            {
                Det = 1;
            }
            else if (type == "constant+trend" || type == "both")
            {
                Det = 2;
            }

            // Same pre-split count VAR_STAB computes; with 3 variables, p=2 and "constant" it is
            // 2·3+1 = 7.
            int K = (p * Kvar) + Det + impr + Ds;

            Matrix<double> sigmau0;
            Matrix<double> datamat0;
            Matrix<double> Bcoef0;
            Matrix<double> residual0;
            Matrix<double> fitted0;
            Matrix<double>[] Acoef0;


            // Baseline fit; only its residuals are used below.
            VAR(data, p, starter, out datamat0, out Acoef0, out Bcoef0, out sigmau0, out residual0, out fitted0, type, seasonal, exogen);
            Matrix<double> datamat;
            Matrix<double>[] Acoef;
            Matrix<double> Bcoef;
            Matrix<double> residual;
            Matrix<double> fitted;
            Matrix<double> sigmau;

            VAR_STAB(data, p, starter, out datamat, out Acoef, out Bcoef, out sigmau, out residual, out fitted, k, periods, type, seasonal, exogen);
            Fstatistic = new double[data.ColumnCount];
            pval = new double[data.ColumnCount];
            df1 = new int[data.ColumnCount];
            df2 = new int[data.ColumnCount];
            // Column i of both residual matrices belongs to equation i, so each variable gets its
            // own statistic.
            for (int i = 0; i < data.ColumnCount; i++)
            {
                double rss0 = 0;
                for (int j = 0; j < residual0.RowCount; j++)
                {
                    rss0 = rss0 + residual0[j, i] * residual0[j, i];
                }
                double rss1 = 0;
                for (int j = 0; j < residual.RowCount; j++)
                {
                    rss1 = rss1 + residual[j, i] * residual[j, i];
                }
                df1[i] = periods - 1;
                // Residual df of the split model, (rows − p) − (K − 1 + periods): 100 rows, p=2,
                // K=7 and periods=4 give df1=3 and df2=88.
                df2[i] = data.RowCount - p - K - periods + 1;
                Fstatistic[i] = ((rss0 - rss1) / df1[i]) / (rss1 / df2[i]);
                // Upper-tail probability of the F statistic under an F(df1, df2) distribution.
                pval[i] = 1 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(df1[i], df2[i], Fstatistic[i]);
            }
        }
    }
}
