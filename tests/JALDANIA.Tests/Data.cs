using MathNet.Numerics.LinearAlgebra;

namespace JALDANIA.Tests
{
    // Deterministic inputs that the numpy reference computations rebuild exactly.
    static class Data
    {
        // Uniform on [-0.5, 0.5) from the LCG s = (1103515245 s + 12345) mod 2^31.
        public static double[] Noise(int n, long seed)
        {
            double[] e = new double[n];
            long s = seed;
            for (int i = 0; i < n; i++)
            {
                s = (1103515245 * s + 12345) % 2147483648;
                e[i] = s / 2147483648.0 - 0.5;
            }
            return e;
        }

        // y_t = A y_(t-1) + e_t with A = [[0.5, 0.3], [0, 0.4]], y_0 = 0, and
        // column k's noise drawn from Noise(T, seed + k).
        public static Matrix<double> Var2(int T, long seed)
        {
            double[] e0 = Noise(T, seed);
            double[] e1 = Noise(T, seed + 1);
            Matrix<double> y = Matrix<double>.Build.Dense(T, 2);
            for (int t = 1; t < T; t++)
            {
                y[t, 0] = 0.5 * y[t - 1, 0] + 0.3 * y[t - 1, 1] + e0[t];
                y[t, 1] = 0.4 * y[t - 1, 1] + e1[t];
            }
            return y;
        }

        public static void Near(double[] expected, double[] actual, int digits)
        {
            Xunit.Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Xunit.Assert.Equal(expected[i], actual[i], digits);
            }
        }
    }
}
