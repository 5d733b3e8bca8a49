/*
 * Checks StatModel's summary statistics, moving-average filter, convolution modes, correlogram,
 * residual portmanteau and ARCH tests, VAR design-matrix layout and matrix helpers. Each expected
 * value comes from numpy or scipy, or from hand arithmetic, as the comment beside it says. xUnit
 * builds a new class instance for each test, so each test gets its own StatModel field.
 */
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace JALDANIA.Tests
{
    public class BuildJobsTests
    {
        readonly StatModel sm = new StatModel();

        [Fact]
        public void SummaryDescribesTheSeries()
        {
            double[] s = sm.summary(new double[] { 2, 4, 4, 4, 5, 5, 7, 9 });
            // numpy mean/std(ddof=1)/median, quantile(method='median_unbiased'); scipy skew/kurtosis(bias=False)
            Assert.Equal(5.0, s[0], 10);
            // The sample variance is 32 / 7 = 4.5714 (s[4]), and sqrt(32 / 7) / sqrt(8) = 0.7559,
            // which is the standard error of the mean.
            Assert.Equal(0.7559289460184544, s[1], 10);
            Assert.Equal(4.5, s[2], 10);
            Assert.Equal(4.571428571428571, s[4], 10);
            Assert.Equal(0.940625, s[5], 10);
            Assert.Equal(0.8184875533567996, s[6], 10);
            Assert.Equal(7.0, s[7], 10);
            // 40 is the sum of the eight values, and 5 (s[0]) is 40 / 8.
            Assert.Equal(40.0, s[10], 10);
            Assert.Equal(4.0, s[12], 10);
            Assert.Equal(6.166666666666666, s[13], 10);
        }

        [Fact]
        public void MaFilterWidensAnEvenWindow()
        {
            Vector<double> y;
            int starter;
            // A window of 4 is widened to 5, so the first output is (1 + 4 + 9 + 16 + 25) / 5 =
            // 11, and ten inputs leave 10 - 5 + 1 = 6 outputs.
            sm.ma_filter(Vector<double>.Build.DenseOfArray(new double[] { 1, 4, 9, 16, 25, 36, 49, 64, 81, 100 }), 4, out y, out starter);
            // numpy: convolve(x, ones(5)/5, 'valid')
            Assert.Equal(new double[] { 11, 18, 27, 38, 51, 66 }, y.ToArray());
            Assert.Equal(3, starter);
        }

        [Fact]
        public void ConvolutionFullSameValid()
        {
            var u = Vector<double>.Build.DenseOfArray(new double[] { 1, 2, 3, 4, 5 });
            var v = Vector<double>.Build.DenseOfArray(new double[] { 1, 0, -1 });
            // numpy: convolve(u, v, mode)
            Assert.Equal(new double[] { 1, 2, 2, 2, 2, -4, -5 }, sm.convolution(u, v, "full").ToArray());
            // "same" keeps u's length of 5 by dropping one entry from each end of the full result,
            // and "valid" keeps 5 - 3 + 1 = 3 entries.
            Assert.Equal(new double[] { 2, 2, 2, 2, -4 }, sm.convolution(u, v, "same").ToArray());
            Assert.Equal(new double[] { 2, 2, 2 }, sm.convolution(u, v, "valid").ToArray());
            var longer = Vector<double>.Build.Dense(7, 1.0);
            // A kernel of length 7, longer than u's 5, has no valid overlap, and the call is
            // expected to throw.
            Assert.Throws<System.ApplicationException>(() => sm.convolution(u, longer, "valid"));
        }

        [Fact]
        public void Correlogram()
        {
            double[] z = { 1, 3, 2, 5, 4, 6, 5, 8 };
            // numpy: sum(zc[h:] * zc[:n-h]) / n; ACF = acov / acov[0]; PACF = last Yule-Walker coefficient
            double[] acov = { 4.4375, 1.0859375, 1.828125, -0.8046875 };
            double[] acf = { 1, 0.2447183099, 0.411971831, -0.1813380282 };
            double[] pacf = { 0.24471830985915494, 0.3745132755033745, -0.4157710618954562 };
            // numpy: 1.96 * sqrt(cumsum([r0^2, 2 r1^2, 2 r2^2, 2 r3^2]) / n)
            double[] bart = { 0.6929646456, 0.7332908863, 0.8370874328, 0.8557433405 };
            double[] acfOut = sm.ACF(z, 3);
            // The autocovariances divide by n = 8 at every lag, and each ACF value is acov /
            // acov[0], for example 1.0859375 / 4.4375 = 0.2447.
            double[] acovOut = sm.AutoCovariance(z, 3);
            double[] pacfOut = sm.PACF(z, 3);
            // The lag-0 band is 1.96 * sqrt(1 / 8) = 0.69296, and each later lag adds 2 r_h^2
            // under the root.
            double[] bartOut = sm.BartlettConf(z, acfOut);
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(acov[i], acovOut[i], 8);
                Assert.Equal(acf[i], acfOut[i], 8);
                Assert.Equal(bart[i], bartOut[i], 8);
            }
            // PACF starts at lag 1, so it has three entries while the other three arrays have
            // four.
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(pacf[i], pacfOut[i], 9);
            }
        }

        [Fact]
        public void ResidualPortmanteauAndArchTests()
        {
            Matrix<double> datamat, B, sigma, resid, fitted;
            Matrix<double>[] A;
            sm.VAR(Data.Var2(60, 7), 1, 1, out datamat, out A, out B, out sigma, out resid, out fitted, "constant");
            // numpy: Q = T sum tr(Cj' C0^-1 Cj C0^-1), Q* = T^2 sum tr(..)/(T-j), chi2(K^2 (h - p))
            Vector<double> pt = sm.multiPTTest(resid, 5, 1, "constant");
            // The degrees of freedom are K^2 (h - p) = 4 * (5 - 1) = 16.
            Assert.Equal(16, pt[0], 10);
            Assert.Equal(14.576878421328319, pt[1], 8);
            Assert.Equal(0.5558188696378377, pt[2], 8);
            Assert.Equal(15.417983285767907, pt[4], 8);
            Assert.Equal(0.4942639585437807, pt[5], 8);
            // numpy: vech of standardised outer products on a constant and one lag;
            // 0.5 (T - p) K (K + 1) (1 - 2/(K(K+1)) tr(O1 O0^-1)), chi2(p (K(K+1)/2)^2)
            Vector<double> arch = sm.ArchTestMulti(resid, 1);
            // The degrees of freedom are p (K (K + 1) / 2)^2 = 1 * 3^2 = 9.
            Assert.Equal(9, arch[0], 10);
            Assert.Equal(12.415463868260433, arch[1], 8);
            Assert.Equal(0.1908875368146783, arch[2], 8);
        }

        [Fact]
        public void VARMatLaysOutLagsAndDeterministicColumns()
        {
            var Yt = Matrix<double>.Build.DenseOfArray(new double[,] { { 1, 10 }, { 2, 20 }, { 3, 30 }, { 4, 40 }, { 5, 50 } });
            Matrix<double> x, y;
            // With two lags, the five rows leave 5 - 2 = 3 usable rows, and row 0 is built for the
            // third observation (3, 30).
            StatModel.VARMat(Yt, 2, 1, out x, out y, "both");
            // by hand: row t holds lag 1, lag 2, the constant and the trend t
            Assert.Equal(new double[] { 2, 20, 1, 10, 1, 0 }, x.Row(0).ToArray());
            // Row 2 belongs to the fifth observation, and its trend is 2 because the trend counts
            // from 0.
            Assert.Equal(new double[] { 4, 40, 3, 30, 1, 2 }, x.Row(2).ToArray());
            Assert.Equal(new double[] { 3, 30 }, y.Row(0).ToArray());
            Assert.Equal(3, y.RowCount);
        }

        [Fact]
        public void MatrixHelpers()
        {
            var a = Matrix<double>.Build.DenseOfArray(new double[,] { { 4, 2 }, { 2, 3 } });
            // scipy.linalg.sqrtm([[4, 2], [2, 3]])
            var root = StatModel.rootMatrix(a);
            Assert.Equal(1.91936596, root[0, 0], 8);
            Assert.Equal(0.56216928, root[0, 1], 8);
            Assert.Equal(1.63828133, root[1, 1], 8);
            // by hand: the inverse is [[3, -2], [-2, 4]] / 8
            var inv = StatModel.chol2inv(a);
            Assert.Equal(0.375, inv[0, 0], 12);
            Assert.Equal(-0.25, inv[0, 1], 12);
            Assert.Equal(0.5, inv[1, 1], 12);
            var m = Matrix<double>.Build.DenseOfArray(new double[,] { { 1, 2 }, { 3, 4 }, { 5, 6 } });
            Assert.Equal(new double[] { 1, 4, 9 }, StatModel.cumsum(m.Column(0).ToRowMatrix()).ToArray());
            // cumsum2 sums down each column: 1, 4, 9 and 2, 6, 12, read column-major.
            Assert.Equal(new double[] { 1, 4, 9, 2, 6, 12 }, StatModel.cumsum2(m.Clone()).ToColumnMajorArray());
            // matlag1 moves each column down one row and fills the top with 0.
            Assert.Equal(new double[] { 0, 1, 3, 0, 2, 4 }, StatModel.matlag1(m, 1).ToColumnMajorArray());
        }
    }
}
