/*
 * Simulates a two-variable series, picks a lag order for it, fits a VAR, forecasts five steps
 * ahead, and prints causality and portmanteau test results. The first entry of VAR_select's
 * selection becomes p, and every later call uses that same p. The VAR call's datamat, resid and
 * sigma then feed Causality_Test, and its resid feeds multiPTTest.
 */
using System;
using JALDANIA;
using MathNet.Numerics.LinearAlgebra;

namespace Example
{
    class Program
    {
        static void Main()
        {
            // A 2-variable VAR(1) series with a fixed seed: the second variable drives the first.
            var rnd = new Random(42);
            int T = 120;
            // Dense starts at zero and the loop begins at t = 1, so row 0 stays (0, 0) as the
            // starting value.
            Matrix<double> Y = Matrix<double>.Build.Dense(T, 2);
            for (int t = 1; t < T; t++)
            {
                // rnd.NextDouble() - 0.5 adds noise that is uniform on [-0.5, 0.5).
                Y[t, 0] = 1.0 + 0.5 * Y[t - 1, 0] + 0.3 * Y[t - 1, 1] + rnd.NextDouble() - 0.5;
                Y[t, 1] = 0.5 + 0.4 * Y[t - 1, 1] + rnd.NextDouble() - 0.5;
            }

            var sm = new StatModel();
            int[] selection;
            Matrix<double> criteria;
            sm.VAR_select(Y, 4, out selection, out criteria, 1, "constant");
            // The first entry, which the next line prints as AIC, sets the order for every later
            // call.
            int p = selection[0];
            Console.WriteLine("Lag choice (AIC, HQ, SC, FPE): {0}, {1}, {2}, {3}; using p = {4}", selection[0], selection[1], selection[2], selection[3], p);

            Matrix<double> datamat, Bcoef, sigma, resid, fitted;
            Matrix<double>[] Acoef;
            sm.VAR(Y, p, 1, out datamat, out Acoef, out Bcoef, out sigma, out resid, out fitted, "constant");

            Matrix<double> fcast, yse, fres;
            sm.VAR_forecast(Y, p, 5, out fcast, out yse, out fres, 1, 0.95, "constant");
            Console.WriteLine("Forecast  y1 (95% band)          y2 (95% band)");
            for (int h = 0; h < fcast.RowCount; h++)
            {
                Console.WriteLine("h={0}   {1,7:F3} +/- {2:F3}     {3,7:F3} +/- {4:F3}", h + 1, fcast[h, 0], yse[h, 0], fcast[h, 1], yse[h, 1]);
            }

            double[] granger, instant;
            sm.Causality_Test(new int[] { 1 }, 2, p, "constant", datamat, resid, sigma, out granger, out instant);
            Console.WriteLine("Granger causality y2 -> y1: F = {0:F3}, df = ({1}, {2}), p = {3:F4}", granger[0], granger[1], granger[2], granger[3]);
            Console.WriteLine("Instantaneous causality y2 - y1: chi2 = {0:F3}, df = {1}, p = {2:F4}", instant[0], instant[1], instant[2]);

            Vector<double> pt = sm.multiPTTest(resid, 10, p, "constant");
            // pt[0] holds the degrees of freedom, pt[1] and pt[2] Q and its p-value, and pt[4] and
            // pt[5] the adjusted Q and its p-value.
            Console.WriteLine("Portmanteau (10 lags): Q = {0:F3}, df = {1}, p = {2:F4}; adjusted Q = {3:F3}, p = {4:F4}", pt[1], pt[0], pt[2], pt[4], pt[5]);
        }
    }
}
