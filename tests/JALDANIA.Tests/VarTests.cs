using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace JALDANIA.Tests
{
    public class VarTests
    {
        readonly StatModel sm = new StatModel();
        static readonly Matrix<double> Exog = Matrix<double>.Build.DenseOfColumnArrays(Data.Noise(40, 11));

        // Var2(40, 5) plus the drifts 0.1 t and -0.05 t.
        static Matrix<double> Trending()
        {
            return Data.Var2(40, 5) + Matrix<double>.Build.Dense(40, 2, (t, k) => k == 0 ? 0.1 * t : -0.05 * t);
        }

        [Fact]
        public void VarFitsConstantAndTrendUnderBothNames()
        {
            Matrix<double> datamat, B, sigma, resid, fitted, B2;
            Matrix<double>[] A;
            sm.VAR(Data.Var2(40, 5), 1, 1, out datamat, out A, out B, out sigma, out resid, out fitted, "both");
            // numpy lstsq on [lag 1, 1, trend 39 ... 1]; sigma = u'u / (39 - 4)
            double[,] expected = { { 0.3423169416, 0.0424542768, 0.0379841433, 0.0041138642 }, { -0.0831777508, 0.3207828961, 0.1059204055, -0.0012091723 } };
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 4; j++)
                    Assert.Equal(expected[i, j], B[i, j], 8);
            Assert.Equal(-0.0205206334, sigma[0, 1], 8);
            sm.VAR(Data.Var2(40, 5), 1, 1, out datamat, out A, out B2, out sigma, out resid, out fitted, "constant+trend");
            Assert.Equal(B, B2);
        }

        [Fact]
        public void SeasonDummiesStartAtTheStarterSeason()
        {
            Matrix<double> d = sm.SeasonDummy(4, 5, 1, 2);
            // by hand: identity(4) - 1/4 without its last column, rows from season 2 on
            Assert.Equal(6, d.RowCount);
            Assert.Equal(new double[] { -0.25, 0.75, -0.25 }, d.Row(0).ToArray());
            Assert.Equal(new double[] { -0.25, -0.25, -0.25 }, d.Row(2).ToArray());
            Assert.Equal(new double[] { 0.75, -0.25, -0.25 }, d.Row(3).ToArray());
            Assert.Throws<System.ApplicationException>(() => sm.SeasonDummy(1, 5, 0, 1));
        }

        [Fact]
        public void LagSelectionCountsExogenousColumns()
        {
            int[] sel;
            Matrix<double> crit;
            // numpy: every order on rows 3..39, Sigma = U'U / 37, penalty M^2 j + M (deterministic + exogenous);
            // VARselect's columns are AIC, SC (ln 37 / 37), HQ (2 ln ln 37 / 37), FPE, and VAR_select's AIC, HQ, SC, FPE
            double[,] both = { { -4.8841888348, -4.4488056151, -4.7306958567, 0.0075904686 }, { -4.7010539377, -4.0915174302, -4.4861637684, 0.0091699248 }, { -4.560758373, -3.7770685777, -4.2844710124, 0.0106642572 } };
            double[,] constant = { { -4.8845828473, -4.7617884648, -4.5362762716, 0.0075751186 }, { -4.707609863, -4.5234182893, -4.1851499995, 0.0090786235 }, { -4.57775845, -4.3321696851, -3.8811452986, 0.0104214406 } };
            sm.VARselect(Data.Var2(40, 5), 3, out sel, out crit, "both", null, Exog);
            Assert.Equal(new[] { 1, 1, 1, 1 }, sel);
            for (int j = 0; j < 3; j++)
                for (int c = 0; c < 4; c++)
                    Assert.Equal(both[j, c], crit[j, c + 1], 8);
            sm.VAR_select(Data.Var2(40, 5), 3, out sel, out crit, 1, "constant", 1, Exog);
            Assert.Equal(new[] { 1, 1, 1, 1 }, sel);
            for (int j = 0; j < 3; j++)
                for (int c = 0; c < 4; c++)
                    Assert.Equal(constant[j, c], crit[j, c + 1], 8);
        }

        [Theory]
        // numpy: OLS with the sample trend p + 1 ... T (VARforecast) or 0 ... T - p - 1 (VAR_forecast),
        // recursive forecasts whose trend goes on from there; the 4th step
        [InlineData("trend", 4.510448576, -1.9486155918, 4.4845051435, -1.989930846)]
        [InlineData("both", 4.2990632862, -1.9630567939, 4.2990632862, -1.9630567939)]
        public void ForecastsContinueTheTrend(string type, double a1, double a2, double b1, double b2)
        {
            Matrix<double> fcast, yse, res, A;
            sm.VARforecast(Trending(), 2, 4, out fcast, out yse, out res, out A, 0.95, type);
            Assert.Equal(a1, fcast[3, 0], 8);
            Assert.Equal(a2, fcast[3, 1], 8);
            Assert.True(yse[3, 0] > yse[0, 0]);
            sm.VAR_forecast(Trending(), 2, 4, out fcast, out yse, out res, 1, 0.95, type);
            Assert.Equal(b1, fcast[3, 0], 8);
            Assert.Equal(b2, fcast[3, 1], 8);
        }

        [Fact]
        public void OutOfSampleForecastAndScores()
        {
            Matrix<double> y = Trending();
            // numpy: fit on rows 0..33 with the trend 33 ... 1 and the exogenous column, forecast
            // rows 34..39 with the trend 0, -1, ... and exogenous rows 34..39
            Matrix<double> f = sm.VAR_outofsample(y, 1, 34, 1, 0.95, "trend", 1, Exog, Exog.SubMatrix(34, 6, 0, 1));
            Assert.Equal(3.8819913481, f[5, 0], 8);
            Assert.Equal(-1.6680720099, f[5, 1], 8);
            // numpy: Pearson correlation of all forecast and held-out entries; mean over series of the MSE
            Assert.Equal(0.9969800042271053, sm.VAR_Pearson_Correlation_outofsample(y, 1, 34, 1, 0.95, "trend", 1, Exog), 10);
            Assert.Equal(0.09756753915835785, sm.VAR_MSE_outofsample(y, 1, 34, 1, 0.95, "both", 1, Exog), 10);
        }
    }
}
