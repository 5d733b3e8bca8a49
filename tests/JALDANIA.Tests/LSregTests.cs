/*
 * Checks LSreg's coefficients, confidence bounds, F test and R² on ten observations of two
 * regressors, with a constant, without one, and under the "power" submodel. Also checks
 * GetXArray's column names, and that decomposition recovers an exact trend and seasonal pattern.
 * The results are read by fixed index from LSreg's flat array.
 */
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace JALDANIA.Tests
{
    public class LSregTests
    {
        readonly StatModel sm = new StatModel();
        static readonly double[,] X = { { 1, 3 }, { 2, 1 }, { 3, 4 }, { 4, 1 }, { 5, 5 }, { 6, 9 }, { 7, 2 }, { 8, 6 }, { 9, 5 }, { 10, 3 } };
        static readonly double[] Y = { 3.1, 4.9, 6.2, 8.8, 10.1, 11.7, 15.2, 15.9, 18.6, 21.3 };

        [Fact]
        public void LSregWithConstant()
        {
            double[] res = sm.LSreg(Y, X, 1, 0.05);
            // numpy lstsq on [1, X]; bounds b -/+ t(0.975; 7) se; scipy f.sf(F, 2, 7)
            Assert.Equal(1.114541387, res[15], 8);
            Assert.Equal(2.0508948546, res[16], 8);
            Assert.Equal(-0.208836689, res[17], 8);
            Assert.Equal(0.0396458518, res[19], 8);
            Assert.Equal(0.500853196, res[27], 8);
            Assert.Equal(-0.0939153456, res[32], 8);
            Assert.Equal(1433.1164125473463, res[10], 6);
            Assert.Equal(7.137486047332458e-10, res[11], 12);
            Assert.Equal(0.9975637198841449, res[12], 10);
            // Adjusted R² is 1 - (1 - 0.9975637) * 9 / 7 = 0.9968676.
            Assert.Equal(0.9968676398510435, res[13], 10);
        }

        [Fact]
        public void LSregWithoutConstantUsesUncentredFit()
        {
            double[] res = sm.LSreg(Y, X, 0, 0.05);
            // numpy lstsq on X; R^2 = fitted'fitted / (fitted'fitted + ssr), adjusted 1 - (1 - R^2) N / (N - K)
            Assert.Equal(2.1523718439, res[15], 8);
            Assert.Equal(2.0214557033, res[23], 8);
            Assert.Equal(9.438318814715786e-12, res[11], 14);
            Assert.Equal(0.9982472351277586, res[12], 10);
            // Without a constant, the adjustment is 1 - (1 - 0.9982472) * 10 / 8 = 0.9978090.
            Assert.Equal(0.9978090439096983, res[13], 10);
        }

        [Fact]
        public void PowerSubmodelFitsLogsAndLeavesTheInputs()
        {
            // The inputs are copies, so the asserts below can check that the power fit leaves them
            // unchanged.
            double[] y = (double[])Y.Clone();
            double[,] x = (double[,])X.Clone();
            double[] first = sm.LSreg(y, x, 1, 0.05, "power");
            double[] second = sm.LSreg(y, x, 1, 0.05, "power");
            // numpy lstsq of log Y on [1, log X]
            Assert.Equal(1.0380386981, first[15], 8);
            Assert.Equal(0.8550214164, first[16], 8);
            Assert.Equal(-0.0290336255, first[17], 8);
            // A second identical call must match the first; it would differ if the first call had
            // turned the inputs into logs.
            Assert.Equal(first, second);
            Assert.Equal(Y, y);
            Assert.Equal(X, x);

            var param = new StatModel.InputParam { Const = 1, SelectedX = new List<string> { "price", "volume" } };
            // With Const = 1, "cons" comes before the selected names.
            Assert.Equal(new[] { "cons", "price", "volume" }, sm.GetXArray(param));
        }

        [Fact]
        public void DecompositionRecoversTrendAndSeasonForEveryStarter()
        {
            // by hand: a linear trend plus a zero-mean pattern passes the centred filter unchanged,
            // so the figure is the pattern, seasonal repeats it from the starter's season, random is 0
            Check(new double[] { 1, -2, 3, -2 }, 1, 16);
            Check(new double[] { 1, -2, 3, -2 }, 4, 16);
            Check(new double[] { 1, -2, 3, -2 }, 0, 16);
            Check(new double[] { 1, 2, -4, 3, -2 }, 5, 20);
            Check(new double[] { 2, -1, -1 }, 2, 12);
        }

        void Check(double[] s, int starter, int n)
        {
            int f = s.Length;
            // The double modulo keeps the index non-negative: with starter 0 and f = 4, ((-1 % 4)
            // + 4) % 4 = 3, the last season.
            var yt = Vector<double>.Build.Dense(n, t => 10 + 0.5 * t + s[((starter - 1 + t) % f + f) % f]);
            int starterTrend;
            Vector<double> trend, seasonal, random, figure;
            sm.decomposition(yt, starter, f, out starterTrend, out trend, out seasonal, out random, out figure);
            for (int i = 0; i < f; i++)
            {
                Assert.Equal(s[i], figure[i], 10);
            }
            for (int t = 0; t < n; t++)
            {
                Assert.Equal(s[((starter - 1 + t) % f + f) % f], seasonal[t], 10);
            }
            // The first trend value is the line at t = f / 2 with integer division, so 10 + 0.5 *
            // 2 = 11 when f = 5.
            Assert.Equal(10 + 0.5 * (f / 2), trend[0], 10);
            // Trend plus seasonal rebuilds the series exactly, so every random entry is expected
            // to lie within 1e-10 of zero.
            Assert.True(random.AbsoluteMaximum() < 1e-10);
        }
    }
}
