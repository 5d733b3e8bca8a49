/*
 * Checks impulse responses with bootstrap bands, forecast-error variance shares, Granger and
 * instantaneous causality, block Granger tests and pairwise causality tests against numpy values.
 * The fields datamat, A, B, sigma, resid and fitted are filled by Fit or by a direct VAR call, and
 * then handed to the analysis methods. Each test must fit before it reads them.
 */
using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace JALDANIA.Tests
{
    public class IrfCausalityTests
    {
        readonly StatModel sm = new StatModel();

        /// <summary>
        /// These fields are written only through VAR's out parameters; xUnit's fresh instance per
        /// test keeps one test's fit from reaching another.
        /// </summary>
        Matrix<double> datamat, B, sigma, resid, fitted;
        Matrix<double>[] A;

        void Fit(Matrix<double> y, int p, string type)
        {
            sm.VAR(y, p, 1, out datamat, out A, out B, out sigma, out resid, out fitted, type);
        }

        [Fact]
        public void ImpulseResponsesWithMoreVariablesThanSteps()
        {
            // Var2(50, 7) with Noise(50, 9) as a third column
            var y = Data.Var2(50, 7).Append(Matrix<double>.Build.DenseOfColumnArrays(Data.Noise(50, 9)));
            Fit(y, 1, "constant");
            // numpy: cholesky(u'u / (49 - 4)), the step-0 orthogonalised responses
            double[,] chol = { { 0.305763462, 0, 0 }, { 0.0345642679, 0.2885418426, 0 }, { -0.0191404328, 0.0495183862, 0.2862634926 } };
            Matrix<double>[] ir, lo, up, ir2, lo2, up2;
            sm.irfvarest(y, 1, "constant", 1, out ir, out lo, out up, B, sigma, resid, datamat, 1, 0.95, 20);
            // The two impulse-response routines take different argument lists, yet both must give
            // the same step-0 responses.
            sm.irf_varest(y, 1, "constant", 1, out ir2, out lo2, out up2, A, B, sigma, resid, datamat, 1, null, 1, 0.95, 20);
            for (int m = 0; m < 3; m++)
            {
                for (int i = 0; i < 3; i++)
                {
                    // At step 0, the response of variable i to shock m is entry (i, m) of the
                    // Cholesky factor, so column m of chol is compared.
                    Assert.Equal(chol[i, m], ir[m][0, i], 8);
                    Assert.Equal(chol[i, m], ir2[m][0, i], 8);
                    // The bands only need to be ordered; their width depends on the bootstrap
                    // draws.
                    Assert.True(lo[m][0, i] <= up[m][0, i]);
                    Assert.True(lo2[m][0, i] <= up2[m][0, i]);
                }
            }
            // There is one band matrix per shocked variable, so three here.
            Assert.Equal(3, lo.Length);
            Assert.Equal(3, up2.Length);
        }

        [Fact]
        public void BootstrapKeepsExogenousColumnsWithoutDeterministicTerms()
        {
            var y = Data.Var2(50, 7);
            var exog = Matrix<double>.Build.DenseOfColumnArrays(Data.Noise(50, 9));
            // Type "none" leaves no deterministic columns, so the exogenous noise column is the
            // only regressor besides the lag.
            sm.VAR(y, 1, 1, out datamat, out A, out B, out sigma, out resid, out fitted, "none", 1, exog);
            Matrix<double>[] ir, lo, up;
            sm.irf_varest(y, 1, "none", 1, out ir, out lo, out up, A, B, sigma, resid, datamat, 1, exog, 3, 0.95, 20);
            Assert.Equal(2, lo.Length);
            for (int m = 0; m < 2; m++)
            {
                Assert.Equal(3, up[m].RowCount);
                // Every entry of up must be at least the matching entry of lo.
                Assert.True((up[m] - lo[m]).Enumerate().All(d => d >= 0));
            }
        }

        [Fact]
        public void VarianceDecompositionShares()
        {
            Matrix<double>[] fevd;
            sm.FEVD_varest(Data.Var2(60, 7), 2, 4, 0.95, "constant", out fevd, 1, 1, null, null);
            // numpy: sum of squared Phi_l P entries over l <= h, over the h-step MSE diagonal
            Assert.Equal(0.0048676075, fevd[1][0, 0], 8);
            Assert.Equal(0.9046852339, fevd[0][3, 0], 8);
            // Row 3 of variable 0's shares sums to one: 0.9046852339 + 0.0953147661 = 1.
            Assert.Equal(0.0953147661, fevd[0][3, 1], 8);
            Assert.Equal(0.0567739779, fevd[1][3, 0], 8);
        }

        [Fact]
        public void GrangerAndInstantaneousCausality()
        {
            Fit(Data.Var2(60, 7), 1, "constant");
            double[] granger, instant;
            sm.Causality_Test(new[] { 1 }, 2, 1, "constant", datamat, resid, sigma, out granger, out instant);
            // numpy: Wald (Rb)'(R (S kron (X'X)^-1) R')^-1 (Rb) on lag 1 of y2 in equation 1, F(1, 112);
            // Wald on vech(u'u / (n - k)) through the duplication matrix's pseudo-inverse, chi2(1)
            Data.Near(new[] { 0.9394397767782313, 1, 112, 0.3345104114840785 }, granger, 8);
            Data.Near(new[] { 0.07659395848693053, 1, 0.7819673648345988 }, instant, 8);

            // Builds a classical OLS covariance: the residual covariance of z on x, divided by
            // rows minus columns, Kronecker (X'X)^-1.
            Func<Matrix<double>, Matrix<double>, Matrix<double>> vcov_fn = (x, z) =>
            {
                var e = z - x * x.Solve(z);
                return (e.TransposeThisAndMultiply(e) / (x.RowCount - x.ColumnCount)).KroneckerProduct((x.TransposeThisAndMultiply(x)).Inverse());
            };
            // With the custom covariance and the trailing true and 20, the test expects three
            // entries, the second equal to 20 and the third within [0, 1].
            sm.Causality_Test(new[] { 1 }, 2, 1, "constant", datamat, resid, sigma, out granger, out instant, null, vcov_fn, 1, null, true, 20);
            Assert.Equal(3, granger.Length);
            Assert.Equal(20, granger[1]);
            Assert.InRange(granger[2], 0, 1);
            // Listing variable 0 twice as a cause is expected to raise Repeated_causes.
            Assert.Throws<StatModel.Repeated_causes>(() => sm.Causality_Test(new[] { 0, 0 }, 3, 1, "constant", datamat, resid, sigma, out granger, out instant));
        }

        [Theory]
        // numpy: n (ln det of the block-exogenous ML covariance - ln det of the VAR's ML covariance),
        // the first from the y1 AR residuals e and y2 on [VAR regressors, e]; chi2(1)
        [InlineData("constant", 0.9815565816937513, 0.32181481314273636)]
        [InlineData(null, 1.6721200216447025, 0.1959748155193705)]
        public void BlockGrangerUsesTheRestrictedResiduals(string type, double stat, double pvalue)
        {
            double s, pv;
            int df;
            sm.BlockGrangerAll(Data.Var2(60, 7), new[] { 0 }, 1, 1, type, out s, out df, out pv);
            Assert.Equal(stat, s, 8);
            Assert.Equal(1, df);
            Assert.Equal(pvalue, pv, 8);
        }

        [Fact]
        public void PairwiseCausalityFAndLikelihoodRatio()
        {
            Fit(Data.Var2(60, 7), 2, "both");
            // numpy: y1 on [both lags of y1 and y2, 1, trend] against [y1 lags, 1, trend];
            // F(2, 52) and n ln(SSR0 / SSR1) with chi2(2)
            double[] f = sm.F_test_pairwise_causality_testing(new[] { 0 }, new[] { 1 }, new int[0], datamat, 2, "both");
            Data.Near(new[] { 1.8110580720795357, 0.17364078373438907, 2, 52 }, f, 8);
            double[] lr = sm.Pairwise_causality_testing(new[] { 0 }, new[] { 1 }, new int[0], datamat, 2, "both");
            Data.Near(new[] { 3.905556205773479, 0.14187936809484109, 2 }, lr, 8);
        }
    }
}
