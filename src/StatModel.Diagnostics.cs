using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;

namespace JALDANIA
{
    public partial class StatModel
    {
        // matrix square root with Rfast: function (mat) { k = La.svd(mat) ; k$u %*% diag( sqrt(k$d) ) %*% t(k$v) }
        public static Matrix<double> rootMatrix(Matrix<double> matrix)
        {
            // symmetric matrix D = P-1AP
            var evd = matrix.Evd();
            var P = evd.EigenVectors;
            var D = evd.D;
            for (int i = 0; i < D.ColumnCount; i++)
            {
                var value = D[i, i];
                D[i, i] = Math.Sqrt(value);
            }
            // Eigenvectors are inverted rather than transposed, so the result also holds for
            // non-symmetric input with real eigenvalues. Negative eigenvalues give NaN on the
            // diagonal.
            var R = P.Multiply(D).Multiply(P.Inverse());
            return R;
        }

        // chol2inv(chol(x))
        public static Matrix<double> chol2inv(Matrix<double> matrix)
        {
            var cholFactor = matrix.Cholesky().Factor;
            // Forms L*L' from the lower Cholesky factor, which rebuilds the input. The input must
            // be symmetric positive definite, or Cholesky throws.
            var cholFactorMulTranspose = cholFactor.Multiply(cholFactor.Transpose()); // multiply for X
            var cholInv = cholFactorMulTranspose.Inverse(); // Inverse for X
            return cholInv;
        }

        public static void recresid()
        {
        }

        // 직교기저로 만들기 gram-schmidt(svd) ///
        public static void Rank2()
        {
            DenseMatrix xM = DenseMatrix.OfArray(new double[,]
            {
                {-1.3237015, 1.12128113, 1.2057554},
                {-0.1913203,  -3.18972879, -0.391414},
                {-0.4917292, 0.05737313, 0.5991244}
                
            });
            var xM_Svd_S = xM.Svd(false).S;   // [3.84833232643977, 3.19583868198403, 2.78391865519372] 
            var xM_GS = xM.GramSchmidt();
            var xM_GS_Q = xM_GS.Q;
            var xM_GS_R = xM_GS.R;
        }




        // for cumsum matrix x = apply(x, 2, cumsum) by column , m_cusum 
        public static Vector<double> cumsum(Matrix<double> x)
        {
            // Row returns a copy, so the running sums are written into the copy and x is not
            // changed.
            var x2 = x.Row(0);
            for(int i=0;i<x2.Count;i++)
            {
                double v = x2[i];

                if (i > 0) { x2[i] = x2[i - 1] + v; }
                // cumsum 생김
            }

            return x2;
        }

        public static Matrix<double> cumsum2(Matrix<double> x)
        {
            // x2 refers to the same matrix as x, so the caller's matrix is overwritten column by
            // column with its cumulative sums.
            var x2 = x;
            for (int i = 0; i < x2.ColumnCount; i++)
            {
                var row = x2.Column(i).ToRowMatrix();
                var cuSumVector = cumsum(row);
                x2.SetSubMatrix(0, x2.RowCount, i, 1, cuSumVector.ToColumnMatrix());
                // columnvector가 존재하지 않는다 (transpose) 하면 row matrix가 나오는데, row인지 column인지 알수 없음 
                // 따라서 명시적으로 column matrix로 바꾸어준다.

            }

            return x2;
        }


        ////////////////////////////////////////////////////////////////



        ////////////////////////////////////////////////////////////

        private Vector<double> bgserialPTTest(Matrix<double> xtempMat, Matrix<double> resid, int lagsBg, int p, string type)
        {
            // data dimension 
            int K = resid.ColumnCount; // variable 갯수
            int T = resid.RowCount; // obs 의 갯수

            // 위의 결과는 OLS 의 결과에서 xtemp 과에러텀, 그리고 에러텀 resid 의 AR 을 모델링 할때 xtemp 의 결과값 과 에러텀 residuals 를 합쳐서 var 모델을  해준것 
            // 위까지는 xtemp 은 constant+trend+OLS 성분의 에러텀 의 weight+spr+bpr 임 
            var xmat = xtempMat;
            // The residual lag block is zero-filled at the top, so the first lagsBg rows of the
            // augmented fit see zeros in place of the missing lags, not dropped rows.
            var residlag = matlag2(resid, lagsBg);

            // var(p=2) : 확장시키는 것 
            var matTemp = xmat.Append(residlag);
            // Ordinary least squares with the lagged residual block added: (X'X)^-1 X' resid. It
            // throws or goes unstable when the stacked columns are collinear, for example when
            // lagsBg is large relative to T.
            var z1Inv = matTemp.Transpose().Multiply(matTemp).Inverse().Multiply(matTemp.Transpose()).Multiply(resid);
            var u1 = resid.Subtract(matTemp.Multiply(z1Inv));

            var matTemp2 = xmat.Transpose().Multiply(xmat).Inverse().Multiply(xmat.Transpose()).Multiply(resid);
            var u0 = resid.Subtract(xmat.Multiply(matTemp2));

            var u1u1 = u1.Transpose().Multiply(u1)/T;
            var u0u0 = u0.Transpose().Multiply(u0) / T;

            // calculating stat for severeal classfications stat value / cValues / PValues (more accurate to use BG Seiral correlation LM Test )
            var stat = T * (K - u0u0.Inverse().Transpose().Multiply(u1u1).Diagonal().Sum());
            var df1 = lagsBg * (Math.Pow(K, 2));
            var pValue = ChiPvalue(stat, df1);

            // statBg <- (1 - (det(SigU1)/det(SigU0)))
            var statBg = 1.0 - u1u1.Determinant() / u0u0.Determinant();

            // F-distribution 일경우 
            int df5 = K * lagsBg;
            double df1Calc = (0.5 * K) * (df5) - 1;
            int df2Calc1 = xtempMat.ColumnCount;
            double df2Calc2 = T - df2Calc1 - df5 - (0.5 * (K - df5 + 1));
            // With K=2 and df5=2*lagsBg=4 (lagsBg=2), this gives sqrt((4*16-4)/(4+16-5)) =
            // sqrt(60/15) = 2. The denominator is zero when K^2+df5^2 equals 5, for example K=1
            // with df5=2.
            double df2Calc3 = Math.Sqrt((Math.Pow(K, 2) * Math.Pow(df5, 2) - 4) / (Math.Pow(K, 2) + Math.Pow(df5, 2) - 5));
            double forFValue = ((1 - Math.Pow((1 - statBg), (1 / df2Calc3))) / Math.Pow((1 - statBg), (1 / df2Calc3))) * ((df2Calc2 * df2Calc3 - df1Calc) / (K * df5));

            double df1Bg = lagsBg * Math.Pow(K, 2);
            // The F denominator degrees of freedom are rounded to a whole number before the
            // distribution is built. df1Bg repeats df1, which is lagsBg*K^2.
            double df2Bg = Math.Round((df2Calc2 * df2Calc3) - df1Calc);
            double pValueFD = FisherSnedecor2(df1Bg, df2Bg, forFValue);


            //  0을 "stat", 1 to 3 "cValues", p 를  "PValues" (more accurate to use BG Seiral correlation LM Test )

            int i = 0;
            // The vector has 12 slots but only the first 7 are filled: chi-square df, stat, p,
            // then F df1, df2, F value, F p. Callers read by position, so the order must stay
            // fixed.
            Vector<double> matF = Vector<double>.Build.Dense(12);
            matF[i++] = df1; // chi-square test
            matF[i++] = stat;
            matF[i++] = pValue;

            matF[i++] = df1Bg;
            matF[i++] = df2Bg;
            matF[i++] = forFValue;
            matF[i++] = pValueFD;

            return matF;

        }

        // 이 값들은 BGS 오브젝트 에 값을 넣으려고 return 해 주는 함수 
        // 이 값들을 stat<- value[1], cValues <- value[1:3], p <- value  value=multiPT

        private double FisherSnedecor2(double df1, double df2, double cValue)
        {
            var valueRegisterd = new MathNet.Numerics.Distributions.FisherSnedecor(df1, df2);
            var result = 1 - valueRegisterd.CumulativeDistribution(cValue);

            return result;

        }
        private Matrix<double> matlag2(Matrix<double> resid, int lagsBg)
        {
            // data dimension 
            int K = resid.ColumnCount; // variable 갯수
            int T = resid.RowCount; // obs 의 갯수

            // With T=54, K=2 and lagsBg=2, the result is 54x4. Columns 0-1 hold resid rows 0..52
            // placed at rows 1..53, and columns 2-3 hold rows 0..51 placed at rows 2..53.
            var result = Matrix<double>.Build.Dense(T, K * lagsBg); // return value

            for (int i = 1; i < lagsBg + 1; i++)
            {
                // Lag i goes into column block i-1 and is shifted down by i rows. Rows 0..i-1 of
                // that block stay zero, which matches R's matlag padding.
                result.SetSubMatrix(i, T - i, K * (i - 1), K, resid.SubMatrix(0, T - i, 0, K));
                //  obs +1,  , 54*1=> k 번째 element ,  semiresid[1:53, ,drop=FALSE]

            }
            return result;
        }



        public static void VARMat(Matrix<double> Yt, int p, int nForecast, out Matrix<double> xtempMat, out Matrix<double> ytempMat, string type = null, Matrix<double> season = null, Matrix<double> exogen = null, Matrix<double> exogenFcast = null)
        {
            // data dimension setting 
            int T = Yt.RowCount;
            int K = Yt.ColumnCount;
            int nexTemp = 0; if (exogen != null) { nexTemp = exogen.ColumnCount; }
            int nssTemp = 0; if (season != null) { nssTemp = season.ColumnCount; }

            int ntdsTemp = 0;
            var mb = Matrix<double>.Build;
            var deseqTemp = mb.Dense(nForecast, 2, 1);
            var deTemp = mb.Dense(T - p, 2, 1);

            if (type == "constant")
            {
                ntdsTemp = 1;
                deTemp = deTemp.RemoveColumn(1);
                deseqTemp = deseqTemp.RemoveColumn(1);

            }
            else if (type == "trend")
            {
                ntdsTemp = 1;
                deTemp = deTemp.RemoveColumn(1);
                // The trend starts at 0 on the first usable row and counts up to T-p-1. The
                // forecast trend then continues from T-p, so the two series join without a gap.
                deTemp.SetSubMatrix(0, T - p, 0, 1, mb.Dense((T - p), 1, (row, col) => row));
                deseqTemp = mb.Dense(nForecast, 1, (row, col) => row + (T - p));
            }
            else if (type == "both")
            {
                ntdsTemp = 2;
                // For "both", column 0 stays the constant 1 and column 1 is replaced by the trend.
                // Any other type, including null, adds no deterministic columns because ntdsTemp
                // stays 0.
                deTemp.SetSubMatrix(0, T - p, 1, 1, mb.Dense(T - p, 1, (row, col) => row));
                deseqTemp.SetSubMatrix(0, nForecast, 1, 1, mb.Dense(nForecast, 1, (row, col) => row + (T - p)));
            }


            // yktemp <- Yt[-c(1:n.lag), , drop=FALSE]
            // 즉 첫 행을 뺀 나머지 행을 뽑아낸다

            var temp3 = T - p; // Yt 에서 p 만큼의 행을 빼고 그 Value를 m 행렬에 기록

            var m = Yt.SubMatrix(p, T - p, 0, K);

            // 원하는 SubMatrix를 뽑아내야 하는 경우 : (row.index, row.length, col.index, col.length)
            // R : Yt[(k + 1 ):T, 1:K] 를 m1xt 에 매칭시킴
            // R 의 배열은 1부터 시작하기 때문에, C#, python 으로 바꿀때는 배열의 index 에 유의 : Yt[K ,1:(K+1)] 이 아니라 Yt[(K-1), 0:K] 와 같다

            Matrix<double> xT = new DenseMatrix(T - p, K * p);
            for (int i = 0; i < p; i++)
            {
                // Block i holds lag i+1: response row t (which is Yt row t+p) is paired with Yt
                // row t+p-1-i. Requires T > p.
                xT.SetSubMatrix(0, T - p, i * K, K, Yt.SubMatrix(p - 1 - i, T - p, 0, K));

            }

            var XT = xT.Clone();
            int colNum = XT.ColumnCount;
            XT = XT.SubMatrix(XT.RowCount - 1, 1, 0, colNum);

            // last row of m followed by the last row of the lagged values
            var ASY = m.SubMatrix(m.RowCount - 1, 1, 0, K);
            // ASY is the last observation followed by the last lag row. It is built before the
            // deterministic, exogenous and seasonal columns are appended, so it holds only
            // endogenous values.
            ASY = ASY.Append(XT);


            if (ntdsTemp != 0)
            {
                xT = xT.Append(deTemp); // append                 // xT Value 를deTemp 에 넣어 업그레이드    
            }
            if (nexTemp != 0)
            {
                // R>> exoTemp <- as.matrix(exogen[(n.lag + 1):TM, 1:(nex), drop=FALSE])
                var exoTemp = exogen.SubMatrix(p, T - p, 0, nexTemp);
                xT = xT.Append(exoTemp);
            }
            if (nssTemp != 0)
            {
                // R>> sTemp <- season[(n.lag + 1):TM, , drop=FALSE]
                var sTemp = season.SubMatrix(p, T - p, 0, nssTemp);
                xT = xT.Append(sTemp);
            }

            xtempMat = xT; // returning stat
            ytempMat = m; // returning stat

        }

        public Vector<double> multiPTTest(Matrix<double> resid, int lagsPt, int p, string type)
        {
            int K = resid.ColumnCount;
            int T = resid.RowCount;

            var c0 = resid.Transpose().Multiply(resid) / T;
            var resc0 = c0.Inverse(); // A-1  정방행열임 

            var se = Vector<double>.Build.Dense(lagsPt);

            for (int i = 1; i < lagsPt + 1; i++)
            {

                // matlag1 shifts resid down by i rows. Dropping the first i rows pairs resid row t
                // with row t-i for t from i to T-1.
                var piTemp = matlag1(resid, i).SubMatrix(i, T - i, 0, K); // residlag<- if (h>0 && T>h) matlag(resid,h)[-(1:h),]
                var Vhaty1tTemp = resid.SubMatrix(i, T - i, 0, K); // var hatYt<- matlag(resid,h)[-(1:h),]
                var cichTemp = Vhaty1tTemp.Transpose().Multiply(piTemp) / T;
                //  crossprod(maty1t, matVhaty1tplush)/T

                se[i - 1] = cichTemp.Transpose().Multiply(resc0).Multiply(cichTemp).Multiply(resc0).Diagonal().Sum();
                // ecTemp => trace((t(ecichTemp) %*% rescTemp %*% ecichTemp %*% rescTemp))
            }

            // The divisor offsets for the adjusted statistic are the lags 1 to lagsPt. Each lag's
            // term is divided by T minus its lag.
            var m_Num = Vector<double>.Build.Dense(lagsPt, i => i + 1);
            var m_Num2 = T - m_Num;
            var sebarTemp = se.PointwiseDivide(m_Num2); // se/(T-m1tdsTemp)

            var PTTestStat = T * se.Sum(); // stat
            var PTTestStatAdj = Math.Pow(T, 2) * sebarTemp.Sum(); // stat adj

            var df1 = Math.Pow(K, 2) * p;
            // The degrees of freedom are K^2*(lagsPt - p), which is zero or negative when lagsPt
            // <= p. The returned vector repeats df2 in slots 0 and 3 for the two statistics.
            var df2 = Math.Pow(K, 2) * lagsPt - df1;

            var pval1 = ChiPvalue(PTTestStat, df2); //// rescaling Summarize 에 쓰임 
            var pval2 = ChiPvalue(PTTestStatAdj, df2); //// rescaling Summarize 에 쓰임 

            int i2 = 0;
            var m_F = Vector<double>.Build.Dense(6);
            m_F[i2++] = df2;

            m_F[i2++] = PTTestStat; // stat
            m_F[i2++] = pval1;

            m_F[i2++] = df2;

            m_F[i2++] = PTTestStatAdj; // adj stat
            m_F[i2++] = pval2;

            return m_F;
        }

        public static Matrix<double> matlag1(Matrix<double> resid, int lag)
        {
            int K = resid.ColumnCount;

            // R code : rbind(matrix(0, nrow = lag, ncol = K), m)
            var temp1 = Matrix<double>.Build.Dense(lag, K); // matrix(0, nrow = lag, ncol = K)
            // Stacking lag rows of zeros above resid and then dropping the last lag rows shifts
            // every column down by lag rows. For example, lag=1 turns [a;b;c] into [0;a;b].
            var temp2 = temp1.Stack(resid); // rbind()   Comment : stack,vector과 ,每个row을 붙여나간다. column 갯 수 이외에는 변동이 없음 
            // , append는 column과 column이 붙여지므로 각 column의 다른 row 값을 늘리는 방법은 stack 이다

            var nrows = temp2.RowCount;
            var temp3 = temp2.SubMatrix(0, nrows - lag, 0, temp2.ColumnCount);

            // 위 temp3 은 원 rbind 구문을 풀어서 쓴것임
            // v[c(1, 2, 3)] 에서 3을 뺄것이므로 (0,3-lag) - OK 
            // 앞에 lag 갯수만큼 0 이 추가된 상태이므로, 기존 값의 lags 기간의 이전 값이 할당되어있음  

            return temp3;

        }

        public Vector<double> NormalTestMulti(Matrix<double> resid)
        {
            int i = 0;
            Vector<double> result = Vector<double>.Build.Dense(9);

            int K = resid.ColumnCount;
            int T = resid.RowCount;
            // stdresid : standardized residuals
            bool bl = false;
            var scaled = scale(resid, bl); // 원래 normaltest 는 R 에서 scale 인자 알 수 없는 값이 들어옴 

            var cholNormX = cholNorm(scaled); // cholNorm for Z , Normalized Data

            // The standardised residuals are whitened by the inverse of the transposed Cholesky
            // factor of scaled'scaled/T, which gives them identity covariance.
            var aV = scaled.Multiply(cholNormX.Inverse());
            var xtV = apply(aV, 3);  // transposed for Matrix X 
            var x2V = apply(aV, 4); // Matrix for X^2

            // The third moments are taken column-wise, and the sum of their squares times T/6 is
            // the multivariate skewness statistic with K degrees of freedom.
            var c0 = T * xtV.ToRowMatrix().Multiply(xtV.ToColumnMatrix()) / 6; // statSkewness
            var xCenter = x2V.Subtract(3);
            // Excess fourth moments: subtracting 3 centres them at the normal kurtosis. The sum of
            // their squares times T/24 also has K degrees of freedom.
            var c1 = T * xCenter.ToRowMatrix().Multiply(xCenter.ToColumnMatrix()) / 24; // statKurtosis

            double stat = c0[0, 0] + c1[0, 0]; // statJointTest
            double df1 = 2.0 * K; // dfJointTest

            double pvalJointTest = ChiPvalue(stat, df1);

            int dfs = K;
            double pvalSkewnessTest = ChiPvalue(c0[0, 0], dfs);

            double pvalKurtosisTest = ChiPvalue(c1[0, 0], dfs);

            result[i++] = 0 + dfs; // summarize for dof 
            result[i++] = 0 + c0[0, 0]; // summarize for skeweness statistic
            result[i++] = pvalSkewnessTest;     // summarize for scewness p value

            result[i++] = 0 + dfs;
            result[i++] = c1[0, 0];
            result[i++] = pvalKurtosisTest;

            result[i++] = 0 + df1;
            result[i++] = stat;
            result[i++] = pvalJointTest;

            return result;
        }


        private Vector<double> NormalTestUni(Matrix<double> resid)
        {
            int index = 0;
            Vector<double> result = Vector<double>.Build.Dense(3);

            int K = resid.ColumnCount; // 변수 갯수
            int T = resid.RowCount; // 맥스 obs 갯수

            // All K columns are laid end to end into one series of length K*T, so the univariate
            // test treats every residual as one sample.
            Matrix<double> mVector = Matrix<double>.Build.Dense(1, K * T); // 0으로 값이 체워진 (TxK)xv1 의 1개 choの matrix 를 만듬


            // for 1 choの matirx
            for (int j = 0; j < K; j++)
            {
                mVector.SetSubMatrix(0, 1, j * T, T, resid.Column(j).ToRowMatrix());  // update 하는 mVector 의 범위 , index 를 1-k-1 로 바꿈
            }

            var tempVector = mVector.Row(0);

            var temp = new DescriptiveStatistics(tempVector);
            double meanVal = temp.Mean;

            var subsedVal = tempVector.Subtract(meanVal);
            tempVector.Sum();

            var squareVector = subsedVal.PointwiseMultiply(subsedVal);
            var squareVVector = squareVector.Sum() / (K * T);

            var cubeVector = squareVector.PointwiseMultiply(subsedVal);  // 3 승
            var cubeVVector = cubeVector.Sum() / (K * T);

            var quadVector = cubeVector.PointwiseMultiply(subsedVal);  // 4 승
            var quadVVector = quadVector.Sum() / (K * T); // quadVector$

            // sb1 is the squared skewness m3/m2^1.5, and sb2 is the kurtosis m4/m2^2, both using
            // divisor K*T, the pooled length. The statistic has 2 degrees of freedom.
            var sb1 = Math.Pow(cubeVVector / Math.Pow(squareVVector, (1.5)), 2);
            var sb2 = quadVVector / Math.Pow(squareVVector, 2);

            var statVal = K * T * sb1 / 6 + (K * T * Math.Pow(sb2 - 3, 2)) / 24;
            double dfVal = 2;
            var pVal = ChiPvalue(statVal, dfVal);


            result[index++] = dfVal; // Df
            result[index++] = statVal; // stat_t
            result[index++] = pVal; // pval_t

            return result;
        }



        private Matrix<double> scale(Matrix<double> m, bool bl)
        {
            // scaling procedure : standardize using colMeans and deviations
            Matrix<double> result = new DenseMatrix(m.RowCount, m.ColumnCount); // input data set
            for (int j = 0; j < m.ColumnCount; j++)
            {
                // columnar Normalize
                var colVector = m.Column(j);
                var temp = new DescriptiveStatistics(colVector);
                var colMean = temp.Mean; // mean by column
                var subRes = colVector.Subtract(colMean); // mean Substracted from each cells
                var stdDev = temp.StandardDeviation;

                var divRes = subRes.Divide(stdDev).ToColumnMatrix(); // divided by standard deviation -> standardized

                // When bl is true only centring is applied; otherwise each column is also divided
                // by its standard deviation. A constant column gives a zero deviation and NaN
                // results.
                if (bl == true) result.SetSubMatrix(0, m.RowCount, j, 1, subRes.ToColumnMatrix());
                else result.SetSubMatrix(0, m.RowCount, j, 1, divRes);
            }
            return result;
        }

        // using Cholesky Decomposition 
        private Matrix<double> cholNorm(Matrix<double> scaled)
        {
            Matrix<double> temp1 = scaled.Transpose().Multiply(scaled);
            temp1 = temp1 / scaled.RowCount;
            Matrix<double> temp2 = temp1.Cholesky().Factor.Transpose();
            return temp2;
        }

        private Vector<double> apply(Matrix<double> matrix, int pow)
        {
            // The vector starts as a copy of row 0, so it has ColumnCount entries. Each entry is
            // then overwritten with that column's mean of x^pow.
            Vector<double> vec = matrix.Row(0);

            for (int c = 0; c < matrix.ColumnCount; c++)
            {
                Vector<double> temp = matrix.Column(c);
                double sum = 0;
                for (int r = 0; r < matrix.RowCount; r++)
                {
                    sum += Math.Pow(temp[r], pow);
                }
                vec[c] = sum / matrix.RowCount;
            }

            return vec;
        }

        public Vector<double> ArchTestMulti(Matrix<double> resid, int p)
        {
            int index = 0;
            Vector<double> result = Vector<double>.Build.Dense(3);
            int K = resid.ColumnCount; // variables
            int T = resid.RowCount; // max num of obs

            bool bl = false;
            var scaled = scale(resid, bl);
            var R = K * (K + 1) / 2; // var k = K*(K+1)/2 in arch.test(multi_arch)
            var Z = new DenseMatrix(scaled.RowCount, R); // zeros(1, K*(K+1)/2) in multi_arch

            for (int h = 0; h < scaled.RowCount; h++)
            {
                // Each row contributes vech of its outer product: K*(K+1)/2 distinct products. For
                // K=3 that is 6 columns of squares and cross-products.
                var temp1 = scaled.Row(h).OuterProduct(scaled.Row(h)); // start from 0 
                var temp2 = Vech(temp1).ToRowMatrix(); // matirx change
                Z.SetSubMatrix(h, 1, 0, R, temp2);
            }

            var zRows = Z.RowCount;
            var zCols = Z.ColumnCount;

            Matrix<double> x = Z.SubMatrix(p, zRows - p, 0, zCols);

            var mb = Matrix<double>.Build;
            var coef1 = mb.Dense(zRows - p, 1, 1);

            Matrix<double> tempM = new DenseMatrix(zRows - p, zCols * p);
            for (int i = 0; i < p; i++)
            {
                tempM.SetSubMatrix(0, zRows - p, i * zCols, zCols,
                    Z.SubMatrix(p - 1 - i, zRows - p, 0, zCols));
            }

            //coef1 = cbind(coef1, temp)
            tempM = coef1.Append(tempM); // append 는 Append column of matrix 
            var tempRes = tempM.Transpose().Multiply(tempM).Inverse().Multiply(tempM.Transpose())
                .Multiply(x);
            var resRSS = x.Subtract(tempM.Multiply(tempRes));
            // Both covariance estimates divide by T-K. The divisor cancels in lambda, so only the
            // ratio of the two residual covariances affects the statistic.
            var covRSS = (resRSS.Transpose().Multiply(resRSS)) / (T - K); // RSS

            var tempRes2 = coef1.Transpose().Multiply(coef1).Inverse().Multiply(coef1.Transpose())
                .Multiply(x);
            var resRSS2 = x.Subtract(coef1.Multiply(tempRes2));
            var covRSS2 = resRSS2.Transpose().Multiply(resRSS2) / (T - K); // RSS

            var lambda = covRSS.Multiply(covRSS2.Inverse());
            // epsilon is 1 minus the average of lambda's diagonal over the R = K(K+1)/2 equations.
            // It is 0 when the lag terms explain nothing.
            var epsilon = 1 - 2.0 / (K * (K + 1)) * lambda.Trace();
            var statRes = 0.5 * (T - p) * K * (K + 1) * epsilon;
            // With p=1 and K=2: 1*4*9/4 = 9, which equals R^2*p for R=3.
            var df = p * Math.Pow(K, 2) * Math.Pow((K + 1), 2) / 4;

            var pval = ChiPvalue(statRes, df);

            result[index++] = 0 + df; // summarize for dof 
            result[index++] = statRes;
            result[index++] = pval;

            return result;

        }

        private Matrix<double> ArchTestUni(Matrix<double> resid, int p)
        {
            Matrix<double> val_f = Matrix<double>.Build.Dense(resid.ColumnCount, 3);
            int K = resid.ColumnCount; // columns
            int T = resid.RowCount; // rows

            bool bl = false;
            var scaled = scale(resid, bl);
            // The squaring writes into scaled itself, so squared and scaled refer to the same
            // matrix from here on.
            scaled.PointwiseMultiply(scaled, scaled);
            var squared = scaled;


            for (int h = 0; h < squared.ColumnCount; h++)
            {
                int index = 0;
                var res = squared.Column(h).ToColumnMatrix();
                var x = res.SubMatrix(p, res.RowCount - p, 0, 1);
                Matrix<double> z = new DenseMatrix(res.RowCount - p, p);
                for (int j = 0; j < p; j++)
                {
                    z.SetSubMatrix(0, res.RowCount - p, j, 1, res.SubMatrix(p - 1 - j, res.RowCount - p, 0, 1));
                }

                // cbind(1, z) 
                var coef = Matrix<double>.Build.Dense(res.RowCount - p, 1, 1);
                z = coef.Append(z);

                // lm fit
                var temp = z.Transpose().Multiply(z).Inverse().Multiply(z.Transpose()).Multiply(x);
                var resRSS = x.Subtract(z.Multiply(temp));
                var covRes = resRSS.Transpose().Multiply(resRSS);

                //col mean

                var temp1 = new DescriptiveStatistics(x.Column(0));
                var meanVal = temp1.Mean;
                var subRes = x.Subtract(meanVal);
                var covTempVal = subRes.Transpose().Multiply(subRes);

                var r2 = 1 - covRes[0, 0] / covTempVal[0, 0];
                double statVal = r2 * (resid.RowCount - p);
                // One degree of freedom for each of the p lags.
                var dfVal = p;
                var pVal = ChiPvalue(statVal, dfVal);

                val_f[h, index++] = 0 + dfVal; // degress of freedom
                val_f[h, index++] = statVal;
                val_f[h, index++] = pVal;

            }
            return val_f;
        }

        private Matrix<double> cov(Matrix<double> matrix)
        {
            // stdization for each row
            var stdized = scale(matrix, true);
            // The input is only centred, so dividing by n-1 gives the sample covariance matrix.
            var return_cov = stdized.Transpose().Multiply(stdized) / (matrix.RowCount - 1);
            return return_cov;
        }

        // mulRes =>  matrix multiply result 
        private Vector<double> Vech(Matrix<double> mulRes)
        {
            // The length is n(n+1)/2: for a 3x3 input, 6 entries. The lower triangle is taken
            // column by column, including the diagonal.
            int c = mulRes.ColumnCount * (mulRes.ColumnCount + 1) / 2; // sum(var)
            Vector<double> res = new DenseVector(c);
            int k = 0;

            for (int i = 0; i < mulRes.ColumnCount; i++)
            {
                for (int j = 0; j < mulRes.RowCount; j++)
                {
                    if (i <= j)
                    {
                        res[k] = mulRes[j, i];
                        k++;
                    }
                }
            }
            return res;
        }


        private double ChiPvalue(double x, double df)
        {
            // The upper-tail probability for the statistic x under chi-square with df degrees of
            // freedom. The argument order for CDF is (df, x).
            var val = MathNet.Numerics.Distributions.ChiSquared.CDF(df, x);
            return 1 - val;
        }

        public void BlockGrangerAll(Matrix<double> Y, int[] vcol, int p, int starter, string type, out double Stat, out int df, out double p_value, int seasonal = 1, Matrix<double> exogen = null)
        {
            Matrix<double> Z1;
            Matrix<double> Z2;
            Matrix<double> Y_new;
            // R lines :: Z2 <- Y[ ,-vcol, drop=FALSE]  Z1 <- Y[ ,vcol, drop=FALSE] <<< removed (drop = False) because matrix as vector is defined TRUE as default
            BlockGroup(Y, vcol, out Z1, out Z2, out Y_new);

            Matrix<double> datamat;
            Matrix<double>[] Acoef;
            Matrix<double> Bcoef;
            Matrix<double> sigma_u;
            Matrix<double> residual;
            Matrix<double> fitted;

            VAR(Y_new, p, starter, out datamat, out Acoef, out Bcoef, out sigma_u, out residual, out fitted, type, seasonal, exogen);

            Matrix<double> Z1datamat;
            Matrix<double>[] Z1Acoef;
            Matrix<double> Z1Bcoef;
            Matrix<double> Z1sigma_u;
            Matrix<double> Z1residual;
            Matrix<double> Z1fitted;

            // The restricted VAR uses only the vcol block, and its residuals feed the block
            // test against the full model.
            VAR(Z1, p, starter, out Z1datamat, out Z1Acoef, out Z1Bcoef, out Z1sigma_u, out Z1residual, out Z1fitted, type, seasonal, exogen);

            Block_Granger(Y_new, Z1, Z2, datamat, Z1datamat, Z1residual, out Stat, out df, out p_value, sigma_u, p, starter, seasonal, exogen);
        }

        private void BlockGroup(Matrix<double> Y, int[] vcol, out Matrix<double> Z1, out Matrix<double> Z2, out Matrix<double> Y_new)
        {
            int T = Y.RowCount;
            int K = Y.ColumnCount;
            Z1 = new DenseMatrix(T, vcol.Length);
            Z2 = new DenseMatrix(T, K - vcol.Length);

            for (int i = 0; i < vcol.Length; i++)
            {
                Z1.SetColumn(i, Y.Column(vcol[i]));
            }

            int j = 0;
            for (int i = 0; i < K; i++)
            {
                if (!vcol.Contains(i))
                {
                    Z2.SetColumn(j, Y.Column(i));
                    j++;
                }
            }
            Y_new = Z1.Append(Z2);
        }
    }
        
}
