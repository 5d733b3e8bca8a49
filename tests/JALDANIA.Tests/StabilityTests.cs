using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace JALDANIA.Tests
{
    public class StabilityTests
    {
        readonly StatModel sm = new StatModel();

        Matrix<double> VarDatamat(Matrix<double> y, string type)
        {
            Matrix<double> datamat, B, sigma, resid, fitted;
            Matrix<double>[] A;
            sm.VAR(y, 1, 1, out datamat, out A, out B, out sigma, out resid, out fitted, type);
            return type == null ? resid : datamat;
        }

        [Fact]
        public void PavaSpreadsBlockMeans()
        {
            // by hand: pooled adjacent violators
            Assert.Equal(new[] { 2.5, 2.5 }, StatModel.pava(Vector<double>.Build.DenseOfArray(new double[] { 3, 2 })).ToArray());
            Assert.Equal(new double[] { 3, 3, 3, 3, 3 }, StatModel.pava(Vector<double>.Build.DenseOfArray(new double[] { 5, 4, 3, 2, 1 })).ToArray());
            Assert.Equal(new[] { 1, 2.5, 2.5, 4 }, StatModel.pava(Vector<double>.Build.DenseOfArray(new double[] { 1, 3, 2, 4 })).ToArray());
        }

        [Fact]
        public void StabilityProcessesOfAVarDatamat()
        {
            // Var2(60, 7) as a VAR(1) with a constant: 59 rows, 3 regressors, h = 0.15 gives m = 9
            Matrix<double> d = VarDatamat(Data.Var2(60, 7), "constant");
            Matrix<double> cusum, mosum, re, me, scoreC, scoreM;
            // numpy: pava(cumsum([0, e]) / (s sqrt(n))), s^2 = e'e / (n - k)
            sm.stabilityTest(d, 59, 2, 0.15, 1, false, false, out cusum, out mosum, out re, out me, out scoreC, out scoreM);
            Assert.Equal(0.3032929858, cusum[10, 0], 8);
            Assert.Equal(-0.1055937730, cusum[0, 1], 8);
            sm.stabilityTest(d, 59, 2, 0.15, 3, false, false, out cusum, out mosum, out re, out me, out scoreC, out scoreM);
            Assert.Equal(58, re.RowCount);
            // numpy: pava over windows j < n - m of (sqrtm(X'X)/sqrt(n) (b_j - b)) . b * m / (sqrt(n) s)
            sm.stabilityTest(d, 59, 2, 0.15, 6, false, false, out cusum, out mosum, out re, out me, out scoreC, out scoreM);
            Assert.Equal(-0.2497760378, me[20, 0], 8);
            Assert.Equal(0.1166865109, me[49, 0], 8);
            Assert.Equal(0.0470984777, me[49, 1], 8);
            // numpy: cumsum([0; [X e, e^2 - e'e/n] / sqrt(n)]) times the inverse of sqrtm of its cross-product;
            // MOSUM rows are the differences m rows apart
            sm.stabilityTest(d, 59, 2, 0.15, 4, false, false, out cusum, out mosum, out re, out me, out scoreC, out scoreM);
            Data.Near(new[] { 0.0828289133, -0.7122629802, 0.0730402572, 0.60978503 }, scoreC.Row(20, 0, 4).ToArray(), 8);
            Data.Near(new[] { 0.4406166633, -0.0294377874, 0.2738587142, -0.3060598397 }, scoreC.Row(20, 4, 4).ToArray(), 8);
            sm.stabilityTest(d, 59, 2, 0.15, 5, false, false, out cusum, out mosum, out re, out me, out scoreC, out scoreM);
            Assert.Equal(51, scoreM.RowCount);
            Data.Near(new[] { 0.1239332576, -0.4817372284, 0.3523134661, -0.4170923642 }, scoreM.Row(20, 0, 4).ToArray(), 8);
        }

        [Fact]
        public void DynamicFormAddsTheLaggedDependent()
        {
            // y from Var2(60, 7) on a constant and Noise(60, 13): the dynamic form has 59 rows, 3 regressors, m = 9
            var d = Data.Var2(60, 7).Append(Matrix<double>.Build.Dense(60, 1, 1.0)).Append(Matrix<double>.Build.DenseOfColumnArrays(Data.Noise(60, 13)));
            int[] rows = { 60, 51, 58, 60, 51, 50 };
            for (int typeS = 1; typeS <= 6; typeS++)
            {
                Matrix<double> cusum, mosum, re, me, scoreC, scoreM;
                sm.stabilityTest(d, 60, 2, 0.15, typeS, true, true, out cusum, out mosum, out re, out me, out scoreC, out scoreM);
                Matrix<double> process = new[] { cusum, mosum, re, scoreC, scoreM, me }[typeS - 1];
                Assert.Equal(rows[typeS - 1], process.RowCount);
                Assert.NotEqual(0.0, process.Column(process.ColumnCount - 1).AbsoluteMaximum());
            }
        }

        [Fact]
        public void NormalityOfResidualsWithNonZeroMeans()
        {
            // Var2(60, 7) shifted by (1, -0.5), a VAR(1) without a constant
            Matrix<double> u = VarDatamat(Data.Var2(60, 7) + Matrix<double>.Build.Dense(60, 2, (t, k) => k == 0 ? 1.0 : -0.5), null);
            // numpy: centred u whitened by cholesky(u'u / T); T/6 sum b1^2, T/24 sum (b2 - 3)^2, chi2(K), chi2(2K)
            Data.Near(new[] { 2, 0.5141871599526429, 0.7732958453724863, 2, 6.229439343019374, 0.04439094945128431, 4, 6.743626502972017, 0.1500727058353477 },
                sm.NormalTestMulti(u).ToArray(), 8);
        }

        [Theory]
        // numpy: per equation ((rss0 - rss1) / 2) / (rss1 / df2) with the lag-1 y1 column split into
        // three periods and the trend 59 ... 1 in both fits; df2 = 60 - 1 - K - 3 + 1
        [InlineData("trend", 1.0835775684862665, 0.34562565702921444, 0.9541047568245342, 54)]
        [InlineData("both", 0.1890851767646943, 0.8282719140823426, 1.1089689824708273, 53)]
        public void StabilogramSplitsACoefficientAcrossPeriods(string type, double f0, double p0, double f1, int df2)
        {
            var y = Data.Var2(60, 7) + Matrix<double>.Build.Dense(60, 2, (t, k) => k == 0 ? 0.1 * t : -0.05 * t);
            double[] F, pval;
            int[] d1, d2;
            sm.stabilogram_test_fn(out F, out pval, out d1, out d2, y, 3, 0, 1, 1, type, 1);
            Assert.Equal(f0, F[0], 8);
            Assert.Equal(p0, pval[0], 8);
            Assert.Equal(f1, F[1], 8);
            Assert.Equal(new[] { 2, 2 }, d1);
            Assert.Equal(new[] { df2, df2 }, d2);
        }
    }
}
