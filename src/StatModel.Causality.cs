/*
 * Implements Granger and instantaneous causality tests for a fitted vector autoregression, plus
 * helpers for moving-average coefficient matrices. Causality_Test re-estimates every equation by
 * OLS from datamat and builds a selection matrix over the column-major vec of the coefficients. It
 * then forms a Wald F statistic with the covariance from Calc_Covariance. With boot set, it refits
 * a restricted model and compares the statistic against wild-bootstrap statistics from boot_fn1 or
 * boot_fn2, which share Pointwise_multiplication. The instantaneous test works on the vech of the
 * residual covariance, using duplicate_fn and ginv_fn. Phivarest and Psivarest return MA and
 * orthogonalised MA matrices, while PhiFun builds a similar recursion stacked into one matrix.
 */
using System;

using MathNet.Numerics.LinearAlgebra; // Used for Matrix calculations
using MathNet.Numerics.LinearAlgebra.Double; // Need to be more specific for these doubles

using MathNet.Numerics.Distributions; // Needed for Normal samples calculation in boot() function.

using MathNet.Numerics.Random;  // Needed for Mersenne Twister 

namespace JALDANIA
{
    public partial class StatModel
    {
        /// <summary>
        /// Returns nstep + 1 matrices, each MA matrix from Phivarest multiplied on the right by the
        /// lower Cholesky factor of sigma_u, so the shocks become orthogonal. sigma_u must be
        /// symmetric positive definite for the factorisation to succeed.
        /// </summary>
        private Matrix<double>[] Psivarest(Matrix<double> acoef, int nstep, int p, Matrix<double> sigma_u)
        {
            Matrix<double>[] phi = Phivarest(acoef, nstep, p);

            Matrix<double>[] psi_results = new Matrix<double>[nstep + 1];

            // Use the 'Cholesky' method to get the lower triangle form of the matrix sigma_u
            var chol = sigma_u.Cholesky();

            // Using the sigma_u lower triangle matrix, the psi calculation can be done
            Matrix<double> Sigu = chol.Factor;

            // Matrix multiplication of the two 2d arrays for each psi calculated
            for (int i = 0; i < nstep + 1; i++) { psi_results[i] = phi[i] * Sigu; }
            return psi_results;
        }

        /// <summary>
        /// acoef holds p stacked K-row lag blocks, each transposed into A_i. phi_0 is the identity
        /// and phi_k = A_k + sum over m = 1..k-1 of phi_m A_(k-m), with A_k zero beyond lag p.
        /// Index 1 is always written, so nstep and p must be at least 1. Example with p = 2: phi_2
        /// = A_2 + A_1 A_1 and phi_3 = 0 + A_1 A_2 + phi_2 A_1.
        /// </summary>
        private Matrix<double>[] Phivarest(Matrix<double> acoef, int nstep, int p)
        {
            int K = acoef.ColumnCount;
            var builder = Matrix<double>.Build;

            // This creates an array of matrices of dimension K which is used
            // in the first instance for the MatrixMatrix multiplication
            Matrix<double>[] ABasic = new Matrix<double>[p];

            int i;
            // Block i covers rows i*K to i*K + K - 1, so acoef needs at least p*K rows.
            for (i = 0; i < p; i++) { ABasic[i] = acoef.SubMatrix(i * K, K, 0, K).Transpose(); }

            // This creates the final array of matrices that forms the combination
            // of the ABasic matrix and matrix of zeros
            Matrix<double>[] Apart = new Matrix<double>[nstep + 1];

            int j;
            // Padding with zero blocks lets the recursion index Apart[k - 1] for every k up to
            // nstep without checking against p.
            for (j = 0; j < nstep + 1; j++)
            {
                if (j < p) { Apart[j] = ABasic[j]; }
                else { Apart[j] = builder.Dense(K, K, 0.0); }
            }

            // Create the PHI results array
            Matrix<double>[] phi_results = new Matrix<double>[nstep + 1];

            // Initial phi results array, phi_0 should be the identity matrix
            phi_results[0] = MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.CreateIdentity(K);

            // phi_1 is equal to the first lag coefficient matrix
            phi_results[1] = ABasic[0];

            // Loop through the rest of the terms
            if (nstep > 1)
            {
                for (int k = 2; k < nstep + 1; k++)
                {
                    Matrix<double> phi_iprob = Apart[k - 1];

                    Matrix<double> phi_isum = builder.Dense(K, K, 0.0);
                    for (int m = 1; m < k; m++)
                    {
                        // Apart[k - m - 1] is the lag k - m matrix, so this adds phi_m A_(k-m);
                        // the phi_0 A_k term is phi_iprob because phi_0 is the identity.
                        phi_isum = phi_isum + (phi_results[m] * Apart[k - m - 1]);
                    }

                    // Adding the two matricies together gets the final phi results
                    phi_results[k] = phi_iprob + phi_isum;
                }
            }

            return phi_results;
        }

        /// <summary>
        /// Returns a vertical stack of ncols-square blocks: the identity, the first lag block of
        /// acoef, then for each i from 2 to nstep - 1 the sum over j &lt; min(i, lags) of lag block
        /// j times the result from j + 1 steps back, e.g. A_1 phi_1 + A_2 phi_0 for i = 2. Blocks
        /// are used untransposed. With nstep of 2 or less only the first two blocks return;
        /// otherwise there are nstep blocks.
        /// </summary>
        private Matrix<double> PhiFun(Matrix<double> acoef, int nstep)
        {
            int nrows = acoef.RowCount;
            int ncols = acoef.ColumnCount;

            // Calculate the number of lags
            int lags = nrows / ncols;

            // Example: a 6 by 3 acoef gives 2 lags, while a 7 by 3 one is rejected.
            if (nrows % ncols != 0) { throw new ApplicationException(string.Format("parameter p should be integer")); }

            var builder = Matrix<double>.Build;

            Matrix<double> identity = builder.DenseIdentity(ncols);
            Matrix<double> A = acoef.SubMatrix(0, ncols, 0, ncols);

            Matrix<double> phi = identity.Stack(A);
            // iphi keeps the same blocks newest first, so its block j is the result from j + 1
            // steps back, lining up with lag block j.
            Matrix<double> iphi = A.Stack(identity);

            if (nstep > 1)
            {
                for (int i = 2; i < nstep; i++)
                {
                    // Create the dense nilpotent matrix
                    Matrix<double> phinil = builder.Dense(ncols, ncols, 0.0);

                    for (int j = 0; j < Math.Min(i, lags); j++)
                    {
                        // Temporary matrix of A values for a matrix multiplication later
                        Matrix<double> matArows = builder.Dense(ncols, ncols);

                        // j stays below min(i, lags), so this branch always runs and matArows
                        // becomes lag block j.
                        if (j < lags)
                        {
                            // Fill the avals matrix with the coefficient matrix to ensure the dimensions are the same
                            matArows = acoef.SubMatrix(j * ncols, ncols, 0, ncols);
                        }


                        phinil = phinil + matArows * iphi.SubMatrix(j * ncols, ncols, 0, ncols);
                    }


                    phi = phi.Stack(phinil);
                    // Prepending keeps iphi newest first for the next iteration.
                    iphi = phinil.Stack(iphi);
                }
            }

            return phi;

        }

        /// <summary>
        /// Tests whether the variables in cause Granger-cause the remaining ones and whether they
        /// are instantaneously causal with them. The first K columns of datamat are the dependent
        /// series and the rest are regressors. The row indices picked below assume the lagged
        /// variables sit in lag blocks of K columns at the start of the regressors. Granger results
        /// go to granger_cause_results; the instantaneous results are both output and returned.
        /// </summary>
        public double[] Causality_Test(int[] cause, int K, int p, string type, Matrix<double> datamat, Matrix<double> residual, Matrix<double> sigma, out double[] granger_cause_results, out double[] instant_cause_results, Matrix<double> vcov = null, Func<Matrix<double>, Matrix<double>, Matrix<double>> vcov_fn = null, int seasonal = 1, Matrix<double> exogen = null, bool boot = false, int boot_runs = 100)
        {
            // Bootstrap p-values divide by boot_runs, so a positive count is required.
            if (boot == true && boot_runs <= 0) { throw new No_boot_runs("Number of bootstrap runs is <= 0"); }

            // This is just checking if any cause variables are inputted, if not the first
            // variable is assumed. This is mimicking a necessary default value needed for causality to work.
            int i;
            if (cause == null)
            {
                cause = new int[1];
                cause[0] = 0;
                System.Console.WriteLine("Argument 'cause' has not be specified. Using first variable in data as cause variable");
            }
            else
            {
                /* If the cause array is equal or longer then the number of variables then same eror
                 * is returned as the "Noregressand" exception
                 */
                if (K - cause.GetLength(0) <= 0) { throw new Noregressand("No regressands were able to be selected as number of causes is greater than the number of variables"); }

                /* Duplicates in the cause arrays also causes errors in calculations so is checked
                 * and returns the "Repeated_causes" exception
                 */
                if (cause.GetLength(0) >= 2)
                {
                    // Sorting brings duplicates next to each other for the adjacent comparison; it
                    // reorders the caller's array in place.
                    Array.Sort(cause);
                    for (i = 0; i < cause.GetLength(0) - 1; i++)
                    {
                        if (cause[i] == cause[i + 1]) { throw new Repeated_causes("Selected cause variables have multiple instances of the same variable"); }
                    }
                }
            }

            int K0, K1;
            int obs = datamat.RowCount;
            int col = datamat.ColumnCount;
            var builder = Matrix<double>.Build;

            // Construct the two x matrices
            Matrix<double> x = new DenseMatrix(obs, K);
            for (i = 0; i < obs; i++) { for (K0 = 0; K0 < K; K0++) { x[i, K0] = datamat[i, K0]; } }

            DenseMatrix x1 = new DenseMatrix(obs, col - K);
            for (i = 0; i < obs; i++) { for (K1 = 0; K1 < col - K; K1++) { x1[i, K1] = datamat[i, K1 + K]; } }

            // Estimate the coefficient matrix
            Matrix<double> estcoef = x1.Transpose().Multiply(x1).Inverse().Multiply(x1.Transpose()).Multiply(x);
            // estcoef is the OLS solution (x1'x1)^-1 x1'x with one row per regressor and one
            // column per equation, so r = col - K and c = K.
            int r = estcoef.RowCount;
            int c = estcoef.ColumnCount;
            var est0 = new DenseMatrix(r * c, 1);

            // est0 is vec(estcoef) in column-major order, so each equation's coefficients are
            // contiguous, matching the Kronecker layout of Calc_Covariance.
            for (i = 0; i < c; i++) { for (K0 = 0; K0 < r; K0++) { est0[K0 + i * r, 0] = estcoef[K0, i]; } }

            // Estimating the A and B estimates
            int Bns = cause.GetLength(0);

            int[] ind = new int[Bns * p];
            // Coefficient row of lag K0 + 1 of each cause variable; e.g. K = 3, p = 2, cause = {0}
            // gives rows 0 and 3.
            for (i = 0; i < Bns; i++) { for (K0 = 0; K0 < p; K0++) { ind[i * p + K0] = cause[i] + K0 * K; } }

            int[] inds = new int[K - Bns];
            int k = 0;
            i = 0;
            int j = 0;
            // Collects the non-cause variable indices in ascending order: j is kept when it
            // differs from all Bns causes. With K = 3 and cause = {0} this yields {1, 2}.
            while (i < inds.GetLength(0))
            {

                k = 0;
                for (K0 = 0; K0 < Bns; K0++)
                {
                    if (j != cause[K0]) { k++; }
                }

                if (k == Bns)
                {
                    inds[i] = j;
                    i++;
                }

                j++;

            }


            /* This calculates the R restriction matrix where everywhere
             * that should be removed is corresponding to an zero
             */
            var Amatfull = new DenseMatrix(estcoef.RowCount, estcoef.ColumnCount);
            // Marks coefficient (i, K0) when row i is a lag of a cause and column K0 is a
            // non-cause equation; these are the coefficients the null hypothesis sets to zero.
            for (i = 0; i < r; i++)
            {
                for (K0 = 0; K0 < c; K0++)
                {
                    for (K1 = 0; K1 < ind.GetLength(0); K1++)
                    {
                        for (int m = 0; m < inds.GetLength(0); m++)
                        {
                            if (i == ind[K1] && K0 == inds[m])
                            {
                                Amatfull[i, K0] = 1.0;
                            }
                        }
                    }
                }
            }

            int[] Re2d = new int[r * c];
            int index = 0;
            int Retot = 0;


            // Flattens Amatfull column-major to line up with est0 and counts the marked entries.
            for (k = 0; k < c; k++)
            {
                for (K0 = 0; K0 < r; K0++)
                {
                    Re2d[index] = (int)Amatfull[K0, k];
                    index++;
                    if (Amatfull[K0, k] == 1) { Retot++; }
                }
            }

            int[] Rind = new int[Retot];
            k = 0;
            K0 = 0;
            while (K0 < Re2d.GetLength(0))
            {
                if (Re2d[K0] != 0)
                {
                    Rind[k] = K0;
                    k++;
                }

                K0++;
            }

            var Rmat = new DenseMatrix(Retot, r * c);

            // Each row of Rmat picks one marked entry of est0, so Rmat * est0 is the vector of
            // lagged-cause coefficients in non-cause equations.
            for (K0 = 0; K0 < Retot; K0++) { Rmat[K0, Rind[K0]] = 1.0; }

            // Estimate the full covariance matrix
            Matrix<double> varcov = Calc_Covariance(x1, sigma);


            // Calculate the degrees of freedom
            int g = p * Bns * (K - Bns);
            int T = obs;
            // g counts the restrictions, and df is the residual degrees of freedom over all K
            // equations: K*T minus the number of coefficients.
            int df = K * T - r * c;



            // Calculating the granger causality F statistic
            int N = Rind.GetLength(0);
            // N is zero when no coefficient is restricted, leaving nothing to test.
            if (N == 0) { throw new DivideByZeroException("N = 0"); }

            // Wald statistic divided by the number of restrictions, (R b)'(R V R')^-1(R b)/N, held
            // in a 1 by 1 matrix.
            Matrix<double> Fgc = (Rmat * est0).Transpose() * (Rmat * varcov * Rmat.Transpose()).Inverse() * Rmat * est0 / N;


            double boot_p = 0.0;
            if (boot == true)
            {
                // ms3 and ind2 repeat ind and inds for the bootstrap, with ms3 sorted.
                int[] ms3 = new int[Bns * p];
                int a = 0;
                for (i = 0; i < Bns; i++) { for (K0 = 0; K0 < p; K0++) { ms3[a] = cause[i] + K0 * K; a++; } }
                Array.Sort(ms3);

                int[] ind2 = new int[K - Bns];
                i = 0;
                j = 0;
                while (i < ind2.GetLength(0))
                {

                    k = 0;
                    for (K0 = 0; K0 < Bns; K0++)
                    {
                        if (j != cause[K0]) { k++; }
                    }

                    if (k == Bns)
                    {
                        ind2[i] = j;
                        i++;
                    }

                    j++;

                }


                // ind_t is K by (col - K). Entry [eq, reg] stays 1 when regressor reg remains in
                // equation eq under the null and becomes 0 when reg is a lagged cause and eq a
                // non-cause equation.
                Matrix<double> ind_t = new DenseMatrix(c, r) + 1.0;
                for (i = 0; i < ind_t.ColumnCount; i++) { for (K0 = 0; K0 < ind_t.RowCount; K0++) { for (K1 = 0; K1 < ms3.GetLength(0); K1++) { for (int m = 0; m < ind2.GetLength(0); m++) { if (K0 == ind2[m] && i == ms3[K1]) { ind_t[K0, i] = 0.0; } } } } }

                var bmlm = new DenseVector(x.RowCount);
                var preds = new DenseMatrix(x.RowCount, K);
                var ress = new DenseMatrix(x.RowCount, K);

                // Fits each equation by OLS on its kept regressors only, so preds and ress are the
                // fitted values and residuals of the restricted model, used to generate bootstrap
                // samples under the null.
                for (i = 0; i < K; i++)
                {
                    for (K0 = 0; K0 < bmlm.Count; K0++)
                    {
                        bmlm[K0] = x[K0, i];
                    }

                    k = 0;
                    for (K0 = 0; K0 < ind_t.ColumnCount; K0++)
                    {
                        k = k + (int)ind_t[i, K0];
                    }

                    // k is the number of regressors kept for equation i and sizes Xtl.
                    var Xtl = new DenseMatrix(x1.RowCount, k);
                    int kk = 0;

                    for (K0 = 0; K0 < ind_t.ColumnCount; K0++)
                    {
                        if (ind_t[i, K0] == 1.0)
                        {
                            for (j = 0; j < x1.RowCount; j++)
                            {
                                Xtl[j, kk] = x1[j, K0];
                            }

                            kk++;
                        }
                    }


                    Vector<double> ssem = Xtl.Transpose().Multiply(Xtl).Inverse().Multiply(Xtl.Transpose()).Multiply(bmlm);

                    Vector<double> res = bmlm.Subtract(Xtl.Multiply(ssem));
                    Vector<double> pred = bmlm - res;

                    preds.SetColumn(i, pred);
                    ress.SetColumn(i, res);

                }



                if (vcov == null && vcov_fn == null)
                {
                    // With neither covariance input given, the cross-product and the inverted
                    // restricted covariance come from the original sample and are reused in every
                    // run.
                    Matrix<double> left_ind = x1.Transpose() * x1;
                    Matrix<double> right_inv = (Rmat * varcov * Rmat.Transpose()).Inverse();

                    boot_p = 0.0;

                    for (i = 0; i < boot_runs; i++)
                    {
                        double temp_val = boot_fn1(preds, ress, x1, left_ind, Rmat, right_inv, N, i, 1.0);
                        if (temp_val > Fgc[0, 0])
                        {
                            boot_p = boot_p + 1.0;
                        }
                    }

                    // boot_p is the share of runs whose statistic exceeds the observed Fgc; e.g. 7
                    // of 100 gives 0.07.
                    boot_p = boot_p / boot_runs;
                }
                else
                {
                    int type_ncol = 0;
                    // type_ncol counts deterministic regressors: one for "constant" or "trend",
                    // two for "both", none otherwise.
                    if (type == "constant" || type == "trend") { type_ncol = 1; }
                    else if (type == "both") { type_ncol = 2; }

                    int nExogen = 0;
                    if (exogen != null) { nExogen = exogen.ColumnCount; }

                    int nseasonVars = 0;
                    if (seasonal != 1) { nseasonVars = seasonal - 1; }

                    // Regressors per equation; e.g. p = 2, K = 3, "both", no exogen, seasonal = 4
                    // gives 6 + 2 + 0 + 3 = 11. boot_fn2 uses it for residual degrees of freedom.
                    int datamat_ncol = p * K + type_ncol + nExogen + nseasonVars;

                    boot_p = 0.0;
                    for (i = 0; i < boot_runs; i++)
                    {
                        double temp_val = boot_fn2(preds, ress, x1, vcov, vcov_fn, Rmat, N, datamat_ncol, i, 1.0);
                        if (temp_val > Fgc[0, 0])
                        {
                            boot_p = boot_p + 1.0;
                        }
                    }

                    boot_p = boot_p / boot_runs;


                }
            }

            // Setting the Omega matrix
            if (T - (col - K) <= 0) { throw new DivideByZeroException("Not enough data for the number of parameters being used"); }

            // Residual covariance scaled by T minus the regressors per equation; e.g. T = 100 with
            // 11 regressors divides by 89.
            Matrix<double> Omg = residual.Transpose() * residual / (T - (col - K));

            // indx again lists the non-cause variables in ascending order.
            int[] indx = new int[K - Bns];
            index = 0;
            for (i = 0; i < K; i++)
            {
                k = 0;
                for (j = 0; j < Bns; j++) { if (i != cause[j]) { k++; } }
                if (k == Bns)
                {
                    indx[index] = i;
                    index++;
                }
            }


            var OmgIndx = new DenseMatrix(indx.GetLength(0), Bns);
            // OmgIndx holds the covariances between each non-cause row and each cause column of
            // Omg; its row and column counts size the search below.
            for (i = 0; i < indx.GetLength(0); i++) { for (K0 = 0; K0 < Bns; K0++) { OmgIndx[i, K0] = Omg[indx[i], cause[K0]]; } }

            var OmgBool = new DenseMatrix(Omg.RowCount, Omg.ColumnCount);
            int Ntot = 0;
            // Marks the lower triangle including the diagonal, so Ntot = K(K + 1)/2, e.g. 6 for K
            // = 3.
            for (i = 0; i < Omg.RowCount; i++)
            {
                for (K0 = 0; K0 < Omg.ColumnCount; K0++)
                {
                    if (i >= K0)
                    {
                        OmgBool[i, K0] = 1.0;
                        Ntot = Ntot + 1;
                    }
                }
            }


            var OmgVec = new DenseVector(Ntot);
            var OmgPos = new DenseMatrix(Omg.RowCount, Omg.ColumnCount);
            k = 0;
            // OmgVec is vech(Omg), read column by column down the lower triangle, and OmgPos
            // stores each entry's vech position in both symmetric cells. For K = 3 the order is
            // (0,0), (1,0), (2,0), (1,1), (2,1), (2,2), so OmgPos[1,2] = OmgPos[2,1] = 4.
            for (K0 = 0; K0 < Omg.ColumnCount; K0++)
            {
                for (i = 0; i < Omg.RowCount; i++)
                {
                    if (OmgBool[i, K0] == 1.0)
                    {
                        OmgVec[k] = Omg[i, K0];
                        OmgPos[i, K0] = k;
                        OmgPos[K0, i] = k;
                        k = k + 1;
                    }
                }
            }

            var OmgIndxv = new int[OmgIndx.RowCount * OmgIndx.ColumnCount];
            k = 0;

            int m0;
            // Finds the vech position of each cause/non-cause covariance by its row and column in
            // Omg, so N counts one match for each.
            for (m0 = 0; m0 < OmgVec.Count; m0++)
            {
                for (i = 0; i < OmgIndx.RowCount; i++)
                {
                    for (K0 = 0; K0 < OmgIndx.ColumnCount; K0++)
                    {
                        if (m0 == OmgPos[indx[i], cause[K0]])
                        {
                            OmgIndxv[k] = m0;
                            k++;
                        }
                    }
                }
            }

            // N is reused as (K - Bns)*Bns, the degrees of freedom of the instantaneous test.
            // Positions were found in ascending m0 order, so the rows of ss follow vech order.
            N = OmgIndxv.GetLength(0);
            var ss = new DenseMatrix(N, OmgVec.Count);
            // ss selects those cause/non-cause covariances from vech(Omg).
            for (i = 0; i < N; i++) { ss[i, OmgIndxv[i]] = 1.0; }


            // ginv is the generalised inverse of the duplication matrix, mapping vec(Omg) to
            // vech(Omg).
            Matrix<double> ginv = ginv_fn(duplicate_fn(K));
            // Wald statistic T s'(2 S D+ (Omg⊗Omg) D+' S')^-1 s with s = S vech(Omg). The
            // bracketed matrix is N by N, so ginv_fn takes its plain inverse branch.
            double Fic = T * OmgVec * ss.Transpose() * ginv_fn(2.0 * ss * ginv * Omg.KroneckerProduct(Omg) * ginv.Transpose() * ss.Transpose()) * ss * OmgVec;


            // Outputting the results
            if (boot == false)
            {
                // Layout: statistic, numerator degrees of freedom, denominator degrees of freedom,
                // p-value.
                granger_cause_results = new double[4];

                granger_cause_results[0] = Fgc[0, 0];
                granger_cause_results[1] = g;
                granger_cause_results[2] = df;

                // Upper tail of an F(g, df) distribution at the observed statistic.
                granger_cause_results[3] = 1.0 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(g, df, Fgc[0, 0]);
            }
            else
            {
                // Bootstrap layout: statistic, number of runs, bootstrap p-value.
                granger_cause_results = new double[3];
                granger_cause_results[0] = Fgc[0, 0];
                granger_cause_results[1] = boot_runs;
                granger_cause_results[2] = boot_p;

            }

            // Outputting the results
            instant_cause_results = new double[3];
            instant_cause_results[0] = Fic;
            instant_cause_results[1] = N;
            // Upper-tail chi-squared p-value with N degrees of freedom.
            instant_cause_results[2] = 1.0 - MathNet.Numerics.Distributions.ChiSquared.CDF(N, Fic);

            return instant_cause_results;

        }


        /// <summary>
        /// Returns the inverse for square input. Non-square input gets a least-squares generalised
        /// inverse from a thin QR solve against the identity. Tall X with full column rank gives a
        /// cols by rows left inverse, and wide X is transposed, solved and transposed back. A 9 by
        /// 6 duplication matrix yields a 6 by 9 result.
        /// </summary>
        private Matrix<double> ginv_fn(Matrix<double> X)
        {
            Matrix<double> result;
            if (X.RowCount == X.ColumnCount)
            {
                result = X.Inverse();

            }
            else
            if (X.RowCount > X.ColumnCount)
            {
                result = X.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.CreateIdentity(X.RowCount));

            }
            else
            {
                result = X.Transpose().QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.CreateIdentity(X.ColumnCount)).Transpose();

            }
            return result;
        }

        /// <summary>
        /// Builds the n^2 by n(n + 1)/2 duplication matrix, which maps the vech of a symmetric
        /// matrix to its vec, in the same column-major lower-triangle order as OmgVec. Element (k,
        /// i) with k at least i sits at vec rows i*n + k and k*n + i, both set in the same vech
        /// column.
        /// </summary>
        private Matrix <double> duplicate_fn(int n)
            {
            var a = new DenseMatrix((int)Math.Pow(n,2), n * (n + 1) / 2);
            int j = 0;

            for (int i = 0; i < n; i++)
            {
                a[i * n + i, j + i] = 1;
            
                if(i + 1 < n)
                {
                    for(int k = i + 1; k < n; k++)
                    {
                        a[i * n + k, j + k] = 1.0;
                        a[k * n + i, j + k] = 1;
                    }
                }

                // Advances j so that j + i is the vech column of the next diagonal; for n = 3 the
                // diagonals land in columns 0, 3 and 5.
                j = j + n - (i + 1);
            }

            return a;
        }


            // Bootstrapping the p value in the estimation
        private double boot_fn1(Matrix<double> pred, Matrix<double> res, Matrix<double> Zmlm, Matrix<double> cross, Matrix<double> R, Matrix<double> inside, int N, int index, double s = 1)
        {


            // Each row of the restricted residuals is scaled by a normal draw with standard
            // deviation s and added to the fitted values. All equations are then refitted on the
            // full regressors Zmlm using cross = Zmlm'Zmlm. The seed adds the run index to a
            // robust seed, so runs differ within a call but do not repeat between calls.
            double[] random_normal_vars = new double[res.RowCount];
            Normal.Samples(new MersenneTwister(RandomSeed.Robust() + index, true), random_normal_vars, 0.0, s);

            Matrix<double> Zbm = pred + Pointwise_multiplication(res, random_normal_vars);

            Matrix<double> a = cross.Solve(Zmlm.Transpose() * Zbm);

            DenseMatrix temp_a1 = new DenseMatrix(a.RowCount * a.ColumnCount, 1);

            int index_temp_counter = 0;
            // Column-major vec of the refitted coefficients, matching est0 and the column order of
            // R.
            for (int i = 0; i < a.ColumnCount; i++)
            {
                for (int j = 0; j < a.RowCount; j++)
                {
                    temp_a1[index_temp_counter, 0] = a[j, i];
                    index_temp_counter++;
                }
            }

            if (N <= 0) { throw new DivideByZeroException("N = 0"); }
            // inside is the inverted restricted covariance from the original sample, so only the
            // coefficients change between runs.
            Matrix<double> Fval = (R * temp_a1).Transpose() * inside * (R * temp_a1) / N;

            return Fval[0, 0];
        }

        /// <summary>
        /// Uses the same bootstrap draw as boot_fn1, but gets the coefficient covariance for each
        /// run. It comes from vcov_fn(Xtemp, Zbm) when only the function is given, or the fixed
        /// vcov when only the matrix is given. Otherwise it is a Kronecker covariance from the
        /// refit residuals with Xtemp.RowCount - r degrees of freedom, where r is the regressor
        /// count per equation.
        /// </summary>
        private double boot_fn2(Matrix<double> pred, Matrix<double> res, Matrix<double> Xtemp, Matrix<double> vcov, Func<Matrix < double >, Matrix<double>, Matrix<double>> vcov_fn, Matrix<double> R, int N, int r, int index, double s = 1)
        {
        
            double[] random_normal_vars = new double[res.RowCount];
            Normal.Samples(new MersenneTwister(RandomSeed.Robust() + index, true), random_normal_vars, 0.0, s);

            Matrix<double> Zb;
            Matrix<double> vcovend;
            if (vcov == null && vcov_fn != null)
                {
                Matrix<double> Zbm = pred + Pointwise_multiplication(res, random_normal_vars);
                Zb = Xtemp.Transpose().Multiply(Xtemp).Inverse().Multiply(Xtemp.Transpose()).Multiply(Zbm);
                vcovend = vcov_fn(Xtemp, Zbm);
                             
                }
                else if(vcov != null && vcov_fn == null)
                {
                    
                    System.Console.WriteLine("WARNING: If using bootstrapping vcov should equal null and a covariance function should be defined in vcov_fn");
    

                    Matrix<double> Zbm = pred + Pointwise_multiplication(res, random_normal_vars);
                    Zb = Xtemp.Transpose().Multiply(Xtemp).Inverse().Multiply(Xtemp.Transpose()).Multiply(Zbm);
                    vcovend = vcov;


                }
                else
                { 
                    
                    // Causality_Test reaches this branch only when both vcov and vcov_fn are
                    // given.
                    System.Console.WriteLine("WARNING: This case should not be possible");


                    Matrix<double> Zbm = pred + Pointwise_multiplication(res, random_normal_vars);
                    Zb = Xtemp.Transpose().Multiply(Xtemp).Inverse().Multiply(Xtemp.Transpose()).Multiply(Zbm);
                    Matrix<double> e1 = Zbm.Subtract(Xtemp.Multiply(Zb));
                    Matrix<double> vcovend0 = (e1.Transpose() * e1) / (Xtemp.RowCount - r);
                    vcovend = Calc_Covariance(Xtemp, vcovend0);
                }


            


            DenseMatrix temp_a = new DenseMatrix(Zb.RowCount * Zb.ColumnCount, 1);
            int index_temp = 0;
            for (int i = 0; i < Zb.ColumnCount; i++)
            {
                for (int j = 0; j < Zb.RowCount; j++)
                {
                    temp_a[index_temp, 0] = Zb[j, i];
                    index_temp++;
                }
            }

            if(N <= 0) { throw new DivideByZeroException("N = 0"); }
            

            // Unlike boot_fn1, the restricted covariance is inverted inside each run.
            Matrix<double> Fvals = (R* temp_a).Transpose() * (R * vcovend * R.Transpose()).Inverse() * R * temp_a / N;

            return Fvals[0, 0];
        }

        // Pointwise multiplciation for matrix*vector
        private Matrix<double> Pointwise_multiplication(Matrix<double> res, double[] random_normal_vars)
        {
            int rows = res.RowCount;
            int cols = res.ColumnCount;

            Matrix<double> temp_res = new DenseMatrix(rows, cols);
            // Row i is scaled by the i-th draw, so all equations at one time point share a
            // multiplier and keep their cross-correlation. The array needs at least as many
            // entries as res has rows.
            for (int i = 0; i < rows; i++) { for (int j = 0; j < cols; j++) { temp_res[i, j] = res[i, j] * random_normal_vars[i]; } }

            return temp_res;

        }

        // This calculates the covariance of the data with the given restriction
        private Matrix<double> Calc_Covariance(Matrix<double> X, Matrix<double> sigma)
        {
            // sigma ⊗ (X'X)^-1 is the covariance of the column-major vec of the OLS coefficients:
            // with K equations and m regressors it is Km by Km, with one m-square block for each
            // pair of equations.
            Matrix<double> vcov = sigma.KroneckerProduct((X.Transpose() * X).Inverse());

            return vcov;
        }








    }
}
