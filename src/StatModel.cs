/*
 * Statistical routines built on MathNet.Numerics types. They cover descriptive statistics,
 * least-squares regression with optional variable transforms and matching coefficient labels,
 * moving-average smoothing and additive seasonal decomposition, a regressor matrix built from a
 * series' lagged level and differences, and vector autoregression lag selection and forecasting.
 * The regression path starts in the LSreg overload that takes a submodel, which copies and
 * transforms the inputs before calling the core LSreg; the core LSreg's flat result array lines up
 * with the name lists from GetSelectedYX and GetXArray. decomposition gets its trend from
 * convolution, and VARforecast gets its interval widths from FecovFun and PointwiseSqrt. None of
 * these methods reads or writes a field, so they need no call order.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;
using System;
using System.Linq;


namespace JALDANIA
{
    public partial class StatModel
    {
        /// <summary>
        /// Fills a fixed 16-slot layout: 0 mean, 1 standard error, 2 median, 3 sample standard
        /// deviation, 4 sample variance, 5 kurtosis, 6 skewness, 7 range, 8 minimum, 9 maximum, 10
        /// total, 11 coefficient of variation, 12 and 13 the quartiles, 14 interquartile range, 15
        /// count. For {1, 2, 3, 4} it gives mean 2.5, variance 5/3 ≈ 1.667, standard deviation ≈
        /// 1.291, standard error ≈ 0.645, range 3 and total 10.
        /// </summary>
        public double[] summary(double[] data)
        {
            int size = data.Length;
            double[] summary = new double[16];
            MathNet.Numerics.Statistics.DescriptiveStatistics DS = new MathNet.Numerics.Statistics.DescriptiveStatistics(data);

            summary[8] = DS.Minimum;  //最小
            summary[9] = DS.Maximum;  //最大
            summary[7] = summary[9] - summary[8];//range
            //分位数
            summary[2] = Statistics.Median(data);//中央値
            summary[0] = DS.Mean; //平均
            // The total is rebuilt from the mean, e.g. mean 2.5 over 4 values gives 10.
            summary[10] = summary[0] * size; //累積
            summary[4] = DS.Variance;//不偏分散
            summary[3] = DS.StandardDeviation;//不偏標準偏差
            summary[1] = summary[3] / Math.Sqrt(size);//不偏標準誤差
            summary[5] = DS.Kurtosis;//尖度
            summary[6] = DS.Skewness;//歪度
            summary[12] = Statistics.LowerQuartile(data);//第一四分位
            summary[13] = Statistics.UpperQuartile(data);//第三四分位
            summary[14] = Statistics.InterquartileRange(data);//四分位範囲
            // A zero mean makes this ratio infinite or NaN, and a negative mean gives a negative
            // ratio.
            summary[11] = summary[3] / summary[0];//変動係数
            summary[15] = size;//size

            return (summary);

        }

        /// <summary>
        /// Ordinary least squares of Yinput on the Nx-by-Kx Xinput, with an intercept column when
        /// Const is 1. Nx - Ky serves as the residual degrees of freedom in every variance and test
        /// below, so Nx needs to exceed Ky.
        /// </summary>
        public double[] LSreg(double[] Yinput,double[,]Xinput, int Const, double alpha)
        {
            //size　of X arrays
            int Nx = Xinput.GetLength(0);
            int Kx = Xinput.GetLength(1);
            // Ky is the coefficient count: the regressors, plus one intercept unless Const is 0.
            int Ky = Kx + 1;
            if (Const == 0){ Ky = Kx; }
            MatrixBuilder<double> MBmulti = Matrix<double>.Build;
            VectorBuilder<double> VBmulti = Vector<double>.Build;
            Vector<double> Y = VBmulti.Dense(Nx);
            // The matrix starts filled with 1. With Const == 1, column 0 keeps those ones as the
            // intercept, and input column j - 1 is copied into column j.
            Matrix<double> X = MBmulti.Dense(Nx, Ky, 1);
            for (int i = 0; i < Nx; i++)
            {
                Y[i] = Yinput[i];
                if (Const == 0)
                {
                    for (int j = 0; j < Ky; j++) { X[i, j] = Xinput[i, j]; }
                }
                else if (Const == 1)
                {
                    for (int j = 1; j < Ky; j++) { X[i, j] = Xinput[i, (j - 1)]; }
                }
            }
            // Only the variance of Y is taken from this, to rebuild the centred total sum of
            // squares.
            DescriptiveStatistics DS = new DescriptiveStatistics(Y);
            //
            //－－－－－－－－－－－－－－－－－－－－－－－－－－－solution　of　regression－－－－－－－－－－－－－－－－－－－－
            //
            QR<double> QR = X.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);
            // The thin QR factorisation solves the least-squares problem without forming XᵀX. RegB
            // minimises the squared residuals, Rhat holds the fitted values and RegO the
            // residuals.
            var RegB = QR.Solve(Y);
            var Rhat = X * RegB;
            var RegO = Y - Rhat;
            // Vector times vector is a dot product here, so SSR is the residual sum of squares.
            double SSR = RegO * RegO;
            // Sample variance times Nx - 1 is the sum of squares about the mean of Y.
            double SST = DS.Variance * (Nx - 1);
            double SSH = SST - SSR;
            // Without an intercept the sums are taken about zero instead: SSH is the squared
            // length of the fitted values, and SST is SSH plus SSR.
            if (Const == 0)
            {
                SSH = Rhat * Rhat;
                SST = SSR + SSH;
            }
            // The plain R², the explained share of SST.
            double R2 = SSH / SST;
            //
            //－－－－－－－－－－－－－－－－－－－－－－－－－残差の計算と検定－－－－－－－－－－－－－－－－－－－－－－－
            //
            double SE = Math.Sqrt(SSR / (Nx - Ky));//Standard Error of regression
            double MSR = SSR / (Nx - Ky);
            // MSR·(XᵀX)⁻¹ is the estimated coefficient covariance. Its diagonal holds the
            // coefficient variances, whose square roots become the standard errors below.
            var SErr = (X.Transpose() * X).Inverse() * MSR;
            var VarB = SErr.Diagonal();
            // Both branches divide by Kx: that is Ky - 1 with an intercept and Ky without one.
            double MSH = SSH / (Ky - 1);
            if (Const == 0)
            {
                MSH = SSH / Ky;
            }//define MSH for no const case
            double FStat = MSH / MSR;  //F value of overall significance
            // Adjusted R² uses Kx regressors, plus the intercept when Const == 1, in its degrees
            // of freedom.
            double AdjR2 = 1 - (1 - R2) * (Nx - 1) / (Nx - Kx - 1);
            if (Const == 0)
            {
                AdjR2 = 1 - (1 - R2) * Nx / (Nx - Kx);
            }
            // Confidence bounds use a t quantile with the residual Nx - Ky degrees of freedom, as
            // the p-values below do.
            double ts = StudentT.InvCDF(0, 1, Nx - Ky, 1 - alpha / 2);//std t stat

            double[] Bse = new double[Ky];
            double[] Bt = new double[Ky];
            double[] BPval = new double[Ky];
            double[] Bll = new double[Ky];
            double[] Blu = new double[Ky];
            // The layout is 15 summary slots, then six blocks of Ky values: coefficients, standard
            // errors, t values, p-values, lower bounds and upper bounds.
            double[] res = new double[15 + Ky * 6];
            //
            //－－－－－－－－－－－－－－－－－－－－－－－－－－－－－－－－－－Result of output－－－－－－－－－－－－－－－－－－－－－－－
            //
            res[0] = SSH;
            res[1] = SSR;
            res[2] = SST;
            // These are the model, residual and total degrees of freedom. With Nx = 20, Kx = 2 and
            // Const = 1 they are 2, 17 and 19; with Const = 0 they are 2, 18 and 20.
            res[3] = Kx; res[4] = Nx - Ky; res[5] = Nx - Ky + Kx;
            // Mean squares are each sum of squares divided by its degrees of freedom, so res[7]
            // equals MSR.
            res[6] = res[0] / res[3]; res[7] = res[1] / res[4]; res[8] = res[2] / res[5];
            res[9] = Nx;
            res[10] = FStat;
            // The upper-tail probability of the F statistic on Kx and Nx - Ky degrees of freedom
            // is the p-value of the overall test.
            res[11] = 1 - FisherSnedecor.CDF(res[3], res[4], FStat);
            res[12] = R2; res[13] = AdjR2; res[14] = SE;
            //create individual element of output
            for (int i = 0; i < Ky; i++)
            {
                Bse[i] = Math.Sqrt(VarB[i]);//Standard Error of  parameteres
                Bt[i] = RegB[i] / Bse[i];//t-stat of  parameteres
                // The two-sided p-value is twice the upper tail of the t distribution beyond |t|.
                BPval[i] = 2.0 * ((1.0 - StudentT.CDF(0, 1, (Nx - Ky), Math.Abs(Bt[i]))));//p-value
                Bll[i] = RegB[i] - ts * Bse[i];
                Blu[i] = RegB[i] + ts * Bse[i];

                // Block b of coefficient i sits at 15 + i + b·Ky; with Ky = 3, the t value (b = 2)
                // of coefficient 1 is at index 22.
                res[15 + i] = RegB[i];
                res[15 + i + Ky] = Bse[i];
                res[15 + i + 2 * Ky] = Bt[i];
                res[15 + i + 3 * Ky] = BPval[i];
                res[15 + i + 4 * Ky] = Bll[i];
                res[15 + i + 5 * Ky] = Blu[i];

            }

            return (res);
        }

        //linear regression model
        //transforemd by typeOfModel

        private double[] TransformYinput(string submodel,double[] Yinput)
        {
            //multiple with for loop
            for(int i=0;i<Yinput.Count();i++)
            {
                // Rewrites Yinput in place and returns the same array. "exp" takes the natural
                // log, "quadratic" the square root and "reciprocal" 1/y. Any other submodel,
                // including "standard" and "power", leaves the values unchanged. A zero gives
                // infinity under "reciprocal", and a negative gives NaN under "quadratic".
                switch(submodel)
                {
                    case "standard":
                        break;
                    case "exp":
                        // This overwrites the array in place (LSreg passes a copy), and the
                        // non-positive values give NaN or infinity.
                        Yinput[i] = Math.Log(Yinput[i],Math.E);
                        break;
                    case "quadratic":
                        Yinput[i] = Math.Sqrt(Yinput[i]);
                        break;
                    case "reciprocal":
                        Yinput[i] = 1/Yinput[i];
                        break;
                    default:
                        break;
                }
            }
            return Yinput;
        }

        /// <summary>
        /// Takes the natural log of every cell in place only for "logarithmic"; every other
        /// submodel returns the array unchanged.
        /// </summary>
        private double[,] TransformXinput(string submodel,double[,] Xinput)
        {
            //multiple with for loop
            for(int i=0;i<Xinput.GetLength(0);i++)
            {
                for(int j=0;j<Xinput.GetLength(1);j++)
                {
                    switch(submodel)
                    {
                        case "logarithmic":
                            Xinput[i,j] = Math.Log(Xinput[i,j],Math.E);
                            break;
                        default:
                            break;
                    }
                }
            }
            return Xinput;
        }

        private void TransformXinputYinput(string submodel,ref double[,] Xinput,ref double[] Yinput)
        {
            // "power" falls to the defaults of both single-side transforms, so only this step acts
            // on it, taking logs of both sides so the fit is linear in ln x and ln y.
            if(submodel== "power")
            {
                Xinput = TransformXinput("logarithmic",Xinput);
                Yinput = TransformYinput("exp",Yinput);
            }
        }

        //different function refers to model
        public double[] LSreg(double[] Yinput, double[,] Xinput, int Const, double alpha, string submodel="standard")
        {
            Yinput = TransformYinput(submodel,(double[])Yinput.Clone());
            Xinput = TransformXinput(submodel,(double[,])Xinput.Clone());
            // Each submodel acts in only one of the three transforms, so running the single-side
            // ones first does not change the result.
            TransformXinputYinput(submodel,ref Xinput,ref Yinput);

            // With four arguments C# prefers the overload that needs no default parameter, so this
            // calls the core LSreg rather than itself.
            double[] res = LSreg(Yinput, Xinput, Const, alpha);
            return res;
        }

        private double[] GetRegressionOutputToArray(InputParam param, double[] Yinput, double[,] Xinput)
        {
            // The result has the layout built by the core LSreg.
            return LSreg(Yinput, Xinput, param.Const, param.Alpha, param.Submodel);
        }

        private string[] Initialise(InputParam param)
        {
            int sizeOfXArrary = GetSizeOfXArrary(param);
            string[] selectedYXSet = new string[sizeOfXArrary + 1];
            // The result comes from GetSelectedYX: SelectedY "y", SelectedX {"a", "b"} and Const 1
            // give {"y", "cons", "a", "b"}.
            selectedYXSet =  GetSelectedYX(param);
            return selectedYXSet;
        }

        private int GetSizeOfXArrary(InputParam param)
        {
            // Counts the coefficient columns, which matches Ky in LSreg when Const is 0 or 1.
            return (param.Const == 1)? GetNumberOfSelectedX(param) + 1 : GetNumberOfSelectedX(param);
        }

        private int GetNumberOfSelectedX(InputParam param)
        {
            return param.SelectedX.Count();
        }

        private string[] GetSelectedYX(InputParam param)
        {
            int sizeOfXArrary = GetSizeOfXArrary(param);
            string[] selectedYXSet = new string[sizeOfXArrary + 1];

            selectedYXSet[0] = param.SelectedY;

            if (param.Const == 1)
            {
                selectedYXSet[1] = "cons";
            }

            // X names start after the Y name and, when an intercept is used, after the "cons"
            // label.
            var index = 1;
            if (param.Const == 1)
            {
                index++;
            }

            foreach (var selectedItem in param.SelectedX)
            {
                selectedYXSet[index] = selectedItem;
                index++;
            }
            return selectedYXSet;
        }

        /// <summary>
        /// Labels come in coefficient order, so entry i names res[15 + i] and the matching entries
        /// of the other LSreg result blocks. Const 1 with SelectedX {"a", "b"} gives {"cons", "a",
        /// "b"}.
        /// </summary>
        public string[] GetXArray(InputParam param)
        {
            int sizeOfXArrary = GetSizeOfXArrary(param);
            string[] selectedXSet = new string[sizeOfXArrary];

            var index = 0;


            if (param.Const == 1)
            {
                selectedXSet[0] = "cons";
                index++;
            }

            foreach (var selectedItem in param.SelectedX)
            {
                selectedXSet[index] = selectedItem;
                index++;
            }
            return selectedXSet;
        }

        /// <summary>
        /// Centred simple moving average of odd width. An even n is raised by one, y[i] is the mean
        /// of x[i .. i + n - 1], and starter is the one-based position in x of the first window's
        /// centre. With 12 values and n = 4, the width becomes 5, y has 8 values and starter is 3.
        /// </summary>
        public void ma_filter(
            Vector<double> x,
            int n, 
            out Vector<double> y, 
            out int starter)
        {
            if (n%2==0)
            {
                n++;
            }
            int N = x.Count - 2 * (n / 2);
            starter = n / 2 + 1;

            Vector<double> h = new DenseVector(n);
            y = new DenseVector(N);
            // Adding 1 to the zero vector and dividing by n gives n equal weights that sum to 1.
            h = (h + 1) / n;
            for (int i = 0; i < N; i++)
            {
                y[i] = x.SubVector(i, n) * h;
            }
        }
        /// <summary>
        /// Additive decomposition of yt into a trend, a seasonal figure and a remainder. starter
        /// decides which figure entry each value takes: seasonal[j] uses figure[(starter - 1 + j)
        /// mod period]. starter_trend plays the same role for trend[0], which lines up with
        /// yt[filter_Length / 2].
        /// </summary>
        public void decomposition(
            Vector<double> yt, int starter, int frequency, 
            out int starter_trend, out Vector<double> trend, out Vector<double> seasonal, 
            out Vector<double> random, out Vector<double> figure)
        {
            int period = frequency;
            int yt_length = yt.Count;
            // At least two full periods plus one value are required.
            if (period < 2 || yt_length <= 2 * period)
            {
                throw new System.ApplicationException(String.Format("series is not periodic or has less than two periods"));
            }

            int filter_Length;
            // The window is kept odd so it can be centred: period 7 gives 7 taps and period 12
            // gives 13.
            if (period % 2 != 0)
            {
                filter_Length = period;
            }
            else
            {
                filter_Length = period+1;
            }
            VectorBuilder<double> vb = Vector<double>.Build;

            // The weights are 1/period, so an odd period gives equal weights that sum to 1.
            Vector<double> filter = vb.Dense(
                filter_Length, 
                i => 1.0 / period);

            if (period % 2 == 0)
            {
                filter[0] = 1.0 / (2.0 * (filter_Length - 1.0));
                // For an even period both end taps get half weight: with period 4, filter_Length
                // is 5 and the taps are 1/8, 1/4, 1/4, 1/4, 1/8, summing to 1, so each season
                // position counts equally in the centred moving average.
                filter[filter_Length - 1] = 1.0 / (2.0 * (filter_Length - 1.0));
            }

            // The "same" convolution keeps yt's length, but its first and last filter_Length / 2
            // values sum over the zero padding beyond the data, so only the middle part is kept as
            // trend.
            Vector<double> trends = convolution(yt, filter, "same");
            starter_trend = starter + filter_Length / 2;
            trend = trends.SubVector(filter_Length / 2, yt_length - 2 * (filter_Length / 2));
            // noise is the detrended series, aligned with trend and still holding the seasonal
            // part.
            Vector<double> noise = yt.SubVector(filter_Length / 2, yt_length - 2 * (filter_Length / 2)) - trend;
            Vector<double> season_avg = vb.Dense(period);
            // season_avg[i] averages every period-th detrended value from index i. noise always
            // has more than period values, so counter is at least 1.
            for (int i = 0; i < period; i++)
            {
                int counter = 0;
                for (int j = i; j < noise.Count; j = j + period)
                {
                    season_avg[i] = season_avg[i] + noise[j];
                    counter++;
                }
                season_avg[i] = season_avg[i] / counter;
            }
            DescriptiveStatistics DS = new DescriptiveStatistics(season_avg);
            // Subtracting the mean makes the seasonal effects sum to zero over one period.
            season_avg =season_avg- DS.Mean;
            figure = vb.Dense(period);
            // Rotates the averages from trend-relative order into season positions: figure[k] =
            // season_avg[(k - starter_trend + 1) mod period], and the double modulo keeps the
            // index non-negative. With period 4 and starter 1, starter_trend is 3 and base_mod is
            // 2. figure[0] then takes season_avg[2], which comes from noise[2], i.e. yt[4], the
            // same season position as yt[0].
            int base_mod = ((period - starter_trend + 1) % period + period) % period;
            int offset = 0;
            for (int i = 0; i < period; i++)
            {
                figure[i] = season_avg[(base_mod + offset) % period];
                offset++;
            }
            seasonal = vb.Dense(yt.Count);
            int starter_int = starter - 1;
            if (starter_int < 0)
            {
                // Only reached when starter is below 1; the index is raised by one period so that
                // the modulo below stays non-negative and congruent.
                starter_int = period + starter_int;
            }
            // Repeats the figure along the full series, with yt[0] taking figure[starter - 1].
            for (int j = 0; j < yt_length; j++)
            {
                int remainder = starter_int % period;
                seasonal[j] = figure[remainder];
                starter_int++;
            }
            Vector<double> yt_noseas= vb.Dense(yt_length);
            random = vb.Dense(trend.Count);
            yt_noseas = yt - seasonal;
            // random removes both the seasonal part and the trend, over the same trimmed span as
            // trend.
            random = yt_noseas.SubVector(
                filter_Length / 2, 
                yt_length - 2 * (filter_Length / 2)) - trend;
        }
        /// <summary>
        /// Discrete convolution of u with v in three shapes. "same" returns n values starting m / 2
        /// into the full result. "valid" returns n - m + 1 values where v lies wholly inside u. Any
        /// other type returns all n + m - 1 values. With n = 5 and m = 3 the full result has 7
        /// values; "same" takes indices 1–5 and "valid" takes 2–4.
        /// </summary>
        public Vector<double> convolution( Vector<double> u,  Vector<double> v,string type)
        {
            int n = u.Count;
            int m = v.Count;
            int N = n + m - 1;
            Vector<double> full_con = new DenseVector(N);
            if (type.Equals("same"))
            {
                N = n;
            }
            else
            {
                if (type.Equals("valid"))
                {
                    if(m==0)
                    {
                        N = n;
                    }
                    else
                    {
                        N = Math.Max(n - m + 1, 0);
                    }
                }
            }
            // This is reached for "valid" when v is longer than u, or for "same" with an empty u.
            if (N == 0)
            {
                throw new System.ApplicationException(String.Format("data input length should be greater than or equal to the length of filter"));
            }
            Vector<double> con_sub;
            for (int k = 0; k < n + m - 1; k++)
            {
                full_con[k] = 0;
                // The limits keep both u[j] and v[k - j] in range, so full_con[k] sums u[j]·v[k -
                // j] over the overlap only.
                int lower_end = k >= m - 1 ? k - (m - 1) : 0;
                int upper_end = k < n - 1 ? k : n - 1;
                for (int j = lower_end; j <= upper_end; j++)
                {
                    full_con[k] = full_con[k] + u[j] * v[k - j];
                }
            }
            if (type.Equals("same"))
            {
                int start_point = m / 2;
                con_sub = full_con.SubVector(start_point, N);
            }
            else
            {
                if (type.Equals("valid"))
                {
                    int start_point;
                    if (m == 0)
                    {
                        start_point = m / 2;
                    }
                    else
                    {
                        start_point = Math.Max(m - 1, 0);
                    }
                    con_sub = full_con.SubVector(start_point, N);
                }
                else
                {
                    con_sub = full_con;
                }
            }
            return con_sub;

        }

        
        /// <summary>
        /// Drops the first l - 1 values, or returns null when Y has fewer than l; Y of length 6
        /// with l = 2 gives Y[1..5].
        /// </summary>
        private double[] TransformYArray(double[] Y, int l)
        {
            int T = Y.Count();
            if (T < l)
            {
                return null;
            }
            else
            {
                double[] YArray = new double[T - l + 1];
                for (int i = 0; i < T - l + 1; i++)
                {
                    YArray[i] = Y[i + l - 1];
                }
                return YArray;
            }
        }

        /// <summary>
        /// First differences dyt[i] = yt[i + 1] - yt[i], so {3, 5, 4} gives {2, -1}.
        /// </summary>
        private double[] CreateYDiffArray(Vector<double> yt)
        {
            if(yt == null || yt.Count<=1)
            {
                throw new System.ApplicationException(
                    String.Format("series has less than two time series"));
            }
            int Nyt = yt.Count;
            double[] dyt = new double[Nyt - 1];
            for (int i = 1; i < Nyt; i++)
            {
                dyt[i - 1] = yt[i] - yt[i - 1];
            }
            return dyt;
        }


        /// <summary>
        /// Row i4 holds, in order: a constant 1 when Const is 1, the trend value i4 + l when t is
        /// 1, the level yt[i4 + l - 1], then the l - 1 differences dyt[i4 + l - 2] back to dyt[i4].
        /// With Const 1, t 1 and l 3, row i4 is [1, i4 + 3, yt[i4 + 2], dyt[i4 + 1], dyt[i4]].
        /// </summary>
        private double[,] CreateXArray(Vector<double> yt,double Const, int t, int l)
        {
            try
            {
                if (l < 1)
                {
                    throw new System.ApplicationException(String.Format("l must be an integer not less than 1"));
                }

                double[] dyt = CreateYDiffArray(yt);

                int nTotalRow = yt.Count - l;
                int nTotalCol = Const == 1 ?
                    t == 1 ? 2 + l : 1 + l :
                    t == 1 ? 1 + l : l;
                // st is the column of the level term, placed after whatever constant and trend
                // columns come first.
                int st = Const == 1 ? t == 1 ? 2 : 1 : t == 1 ? 1 : 0;

                var Xarray = new double[nTotalRow, nTotalCol];

                // The row count has to reach at least l - 1 + nTotalCol, or an exception is
                // raised.
                if (yt == null || nTotalRow < (l - 1 + nTotalCol))
                {
                    throw new System.ApplicationException(
                        String.Format(
                            "The number of time series must not be less than "
                            + Convert.ToString(l + nTotalCol)
                            + " for the given variables"));
                }
                else
                {
                    for (int i4 = 0; i4 < nTotalRow; i4++)
                    {
                        for (int i2 = 0; i2 < nTotalCol; i2++)
                        {
                            //constant part
                            if (i2 == 0 && Const == 1) { Xarray[i4, i2] = 1; }
                            //trend part
                            else if (i2 == st - 1 && t == 1) { Xarray[i4, i2] = i4 + l; }
                            //yt part
                            else
                            {
                                if (i2 == st)
                                {
                                    Xarray[i4, i2] = yt[i4 + l - 1];
                                }
                                //dyt part
                                if (i2 > st)
                                {
                                    Xarray[i4, i2] = dyt[i4 + l - 1 - i2 + st];
                                }
                            }
                        }
                    }
                    return Xarray;
                }
            }
            catch (System.ApplicationException e)
            {
                // Any ApplicationException from these checks or from CreateYDiffArray is rethrown
                // as a new one with the same message.
                throw new System.ApplicationException(e.Message);
            }

        }

		/// <summary>
		/// Fits vector autoregressions with 1 to lagmax lags by least squares, all on rows lagmax
		/// .. origT - 1 so the criteria compare equal samples. It records AIC, SC, HQ and FPE for
		/// each lag count. selection holds the lag that minimises each criterion, in that order.
		/// criteria ends as lagmax rows of lag, AIC, SC, HQ and FPE.
		/// </summary>
		public void VARselect(
            Matrix<double> Y, 
            int lagmax, 
			out int[] selection, 
            out Matrix<double> criteria, 
            string type = null,
			Matrix<double> season = null, 
            Matrix<double> exogen = null)
		{
			MatrixBuilder<double> mb = Matrix<double>.Build;
			selection = new int[4];
			criteria = mb.Dense(4, lagmax);
			int M = Y.ColumnCount;
			int origT = Y.RowCount;
			int nc = 0;
			// "constant" keeps one column of ones, "trend" one column 1, 2, … and "both" ones
			// followed by the trend. Any other type leaves nc at 0, so this matrix is never
			// appended.
			Matrix<double> Yconst = mb.Dense(origT - lagmax, 2,1);
			if(type=="constant")
			{
				nc = 1;
				Yconst = Yconst.RemoveColumn(1);						
			}
			else if(type =="trend")
			{
				nc = 1;
				Yconst = Yconst.RemoveColumn(1);						
				Yconst.SetSubMatrix(0, origT - lagmax, 0, 1, mb.Dense(origT - lagmax, 1, (i, j) => 1.0 + i));
			}
			else if(type =="both")
			{
				nc = 2;
				Yconst.SetSubMatrix(0, origT - lagmax, 1, 1, mb.Dense(origT - lagmax, 1, (i, j) => 1.0 + i));
			}

			int ne = 0;
			if (exogen != null) { ne = exogen.ColumnCount; }

			int nse = 0;
			if (season != null) { nse = season.ColumnCount; }

			Matrix<double> Ydep = Y.SubMatrix(lagmax, origT - lagmax, 0, M);
			Matrix<double> Yin = new DenseMatrix(origT - lagmax, M * lagmax);
			for (int i = 0; i < lagmax; i++)
			{
				// Block i holds Y shifted by i + 1 rows: Yin row r carries Y[lagmax - 1 - i + r]
				// against Ydep row r, which is Y[lagmax + r].
				Yin.SetSubMatrix(0, origT - lagmax, i * M, M, Y.SubMatrix(lagmax - 1 - i, origT - lagmax, 0, M));
			}
			for (int j = 0; j < lagmax; j++)
			{
				// The first (j + 1)·M columns are lags 1 to j + 1.
				Matrix<double> Xmatrix = Yin.SubMatrix(0, origT - lagmax, 0, (j + 1) * M);
				if (nc != 0) {Xmatrix = Xmatrix.Append(Yconst); }
				if (ne != 0) { Xmatrix = Xmatrix.Append(exogen.SubMatrix(lagmax, origT - lagmax, 0, ne)); }
				if (nse != 0) { Xmatrix = Xmatrix.Append(season.SubMatrix(lagmax, origT - lagmax, 0, nse)); }
				int ncol = Xmatrix.ColumnCount;
				// B solves the normal equations through an explicit inverse of XᵀX.
				Matrix<double> B = Xmatrix.Transpose().Multiply(Xmatrix).Inverse().Multiply(Xmatrix.Transpose()).Multiply(Ydep);
				Matrix<double> U = Ydep.Subtract(Xmatrix.Multiply(B));
				// The residual cross-product is divided by the effective sample size, with no
				// degrees-of-freedom correction.
				Matrix<double> Sigma = U.TransposeThisAndMultiply(U).Divide(origT - lagmax);
				// A zero determinant becomes 1e-12 so the logarithm stays finite.
				double detSigma = (Sigma.Determinant() == 0) ? 1e-12: Sigma.Determinant();
				// The penalty counts M²·lags plus M parameters for each deterministic, exogenous
				// and season column, as FPE does through ncol.
				double AIC = Math.Log(detSigma) + 2.0 / (origT - lagmax) * (M * M * (j + 1) + M * (nc + ne + nse));
				// With origT 100, lagmax 4, M 2 and a constant, lag 1 counts 4 + 2 = 6 parameters,
				// so AIC adds 2/96 · 6 = 0.125 to log det Σ.
				criteria[0, j] = AIC;
				double SC = Math.Log(detSigma) + Math.Log(origT - lagmax) / (origT - lagmax) * (M * M * (j + 1) + M * (nc + ne + nse));
				criteria[1, j] = SC;
				double HQ = Math.Log(detSigma) + 2 * Math.Log(Math.Log(origT - lagmax)) / (origT - lagmax) * (M * M * (j + 1) + M * (nc + ne + nse));
				criteria[2, j] = HQ;
				// With the same numbers, lag 1 has ncol 3, so det Σ is scaled by (99/93)² ≈ 1.133.
				double FPE = detSigma * Math.Pow(((double)origT - lagmax + ncol) / ((double)origT - lagmax - ncol), M);
				criteria[3, j] = FPE;
			}
			Vector<double> min;
			min = criteria.Row(0);
			// MinimumIndex is zero-based, so adding 1 turns it into a lag count.
			int AICoptimLag = min.MinimumIndex() + 1;
			selection[0] = AICoptimLag;
			
			min = criteria.Row(1);
			int SCoptimLag = min.MinimumIndex() + 1;
			selection[1] = SCoptimLag;
				
			min = criteria.Row(2);
			int HQoptimLag = min.MinimumIndex() + 1;
			selection[2] = HQoptimLag;

			min = criteria.Row(3);
			int FPEoptimlLag = min.MinimumIndex() + 1;
			selection[3] = FPEoptimlLag;

			criteria = criteria.Transpose();
			Matrix<double> J = mb.Dense(lagmax, 1, (i, j) => 1.0 + i);// create a colume vector J (1 2 3 4 ... lagmax last digit)
			// Prepending J gives each row its lag number.
			criteria = J.Append(criteria);
		}

        /// <summary>
        /// Fits a VAR with p lags by least squares on rows p .. T - 1, then forecasts nForecast
        /// steps by feeding each forecast back in as the newest lag. fcast holds the point
        /// forecasts, yse the interval half-widths, VAR_Res the residuals and ACoef the stacked lag
        /// coefficient blocks. When exogen or season is given, exogenFcast or seasonFcast needs at
        /// least nForecast rows with the same columns.
        /// </summary>
        public void VARforecast(Matrix<double> Yt, 
			int p, 
            int nForecast,
			out Matrix<double> fcast,
			out Matrix<double> yse,
			out Matrix<double> VAR_Res,
			out Matrix<double> ACoef,
			double ci = 0.95,
			string type = null,
			Matrix<double> season = null,
			Matrix<double> exogen = null,
			Matrix<double> exogenFcast = null,
			Matrix<double> seasonFcast = null)

		{
			int T = Yt.RowCount;		
			int K = Yt.ColumnCount;
			int ne = 0;//ncol exogenous;
			if (exogen != null) { ne = exogen.ColumnCount; }
			int nse = 0;//ncol seasons;
			if (season != null) { nse = season.ColumnCount; }
			
			int nConst = 0;
			MatrixBuilder<double> mb = Matrix<double>.Build;
			Matrix<double> YforcastHelper = mb.Dense(nForecast, 2, 1);
			Matrix<double> YconstHelper = mb.Dense(T - p, 2, 1);
			if (type == "constant")
			{
				nConst = 1;
				YconstHelper = YconstHelper.RemoveColumn(1);
				YforcastHelper = YforcastHelper.RemoveColumn(1);
			}
			else if (type == "trend")
			{
				nConst = 1;
				YconstHelper = YconstHelper.RemoveColumn(1);
				// The sample trend runs p + 1 ... T and the forecast rows continue with T + 1.
				YconstHelper.SetSubMatrix(0, T - p, 0, 1, mb.Dense(T - p, 1, (i, j) => p + 1 + i));
				YforcastHelper = mb.Dense(nForecast, 1, (i, j) => T + 1 + i);
			}
			else if (type == "both")
			{
				nConst = 2;
				YconstHelper.SetSubMatrix(0, T - p, 1, 1, mb.Dense(T - p, 1, (i, j) => p + 1 + i));
				YforcastHelper.SetSubMatrix(0, nForecast, 1, 1, mb.Dense(nForecast, 1, (i, j) => T + 1 + i));
			}


			// nCol counts every regressor column and enters the divisor of VARSigma; ncol below
			// counts only the K·p lag columns.
			int nCol = p * K + nConst + ne + nse;
			Matrix<double> Ydep = Yt.SubMatrix(p, T - p, 0, K);
			Matrix<double> Yindep = new DenseMatrix(T - p, K * p);
			for (int i = 0; i < p; i++)
			{
				Yindep.SetSubMatrix(0, T - p, i * K, K, Yt.SubMatrix(p - 1 - i, T - p, 0, K));
			}

			// The seed row is Y[T-1] followed by Y[T-2] … Y[T-1-p]. Its first K·p columns are the
			// lags for the first forecast.
			Matrix<double> forcastYin = Yindep.Clone();
			int ncol = forcastYin.ColumnCount;
			forcastYin = forcastYin.SubMatrix(forcastYin.RowCount-1, 1, 0, ncol);
			Matrix<double> forcastYdep = Ydep.SubMatrix(Ydep.RowCount - 1, 1, 0, K);
			forcastYdep = forcastYdep.Append(forcastYin);

			if (nConst != 0) { Yindep = Yindep.Append(YconstHelper); }
			if (ne != 0)
			{
				Matrix<double> exogenSample = exogen.SubMatrix(p, T - p, 0, ne);
				Yindep = Yindep.Append(exogenSample);
			}
			if (nse != 0)
			{
				Matrix<double> seasonSample = season.SubMatrix(p, T - p, 0, nse);
				Yindep = Yindep.Append(seasonSample);
			}

			// VARcoef rows follow Yindep's column order: p blocks of K lag rows, then the
			// deterministic, exogenous and season rows.
			Matrix<double> VARcoef = Yindep.Transpose().Multiply(Yindep).Inverse().Multiply(Yindep.Transpose()).Multiply(Ydep);
			VAR_Res = Ydep.Subtract(Yindep.Multiply(VARcoef));
			// Unlike in VARselect, the residual cross-product here is divided by T - p - nCol.
			Matrix<double> VARSigma = VAR_Res.TransposeThisAndMultiply(VAR_Res)/(T-p-nCol);
			Matrix<double> VARThetaHat = VARcoef.SubMatrix(0, p * K, 0, K);//coefmatrix B1 B2 Bp only by T*k
			ACoef = VARThetaHat;//out for check;
			// FecovFun returns nForecast K×K covariance blocks stacked vertically, one per
			// horizon.
			Matrix<double> forcastCov = FecovFun(VARThetaHat, VARSigma, nForecast);
			yse = mb.Dense(nForecast, K);
			for (int i = 0; i < nForecast; i++)
			{
				Vector<double> temp = forcastCov.SubMatrix(i * K, K, 0, K).Diagonal();
				Vector<double> temp2 = PointwiseSqrt(temp);
				yse.SetRow(i, temp2);
			}

			// ci 0.95 gives (1 - 0.95)/2 = 0.025 and wvalue ≈ 1.96, so after scaling yse holds
			// interval half-widths rather than standard errors.
			double wvalue = -1.0 * Normal.InvCDF(0, 1, (1 - ci) / 2);
			yse = wvalue * yse;
			fcast = mb.Dense(nForecast, K);

			for (int j = 0; j < nForecast; j++)
			{
				// Keeps only the newest p observations. Each forecast is prepended after its step,
				// so the next step uses it as lag 1 and the oldest lag drops off.
				forcastYdep = forcastYdep.SubMatrix(0, 1, 0, ncol);
				Matrix<double> forcast_X = forcastYdep.Clone();
				if (nConst != 0)
				{
					// Row j of the helper supplies the deterministic terms, e.g. trend value T + 1
					// + j.
					forcast_X = forcast_X.Append(YforcastHelper.SubMatrix(j, 1, 0, nConst));
				}
				if (ne != 0)
				{
					Matrix<double> exogenHelper = exogenFcast.SubMatrix(j, 1, 0, ne);
					forcast_X = forcast_X.Append(exogenHelper);
				}
				if (nse != 0)
				{
					Matrix<double> seasonHelpler = seasonFcast.SubMatrix(j, 1, 0, nse);
					forcast_X = forcast_X.Append(seasonHelpler);
				}
				Matrix<double> temp = forcast_X * VARcoef;//1 * Kdim
				fcast.SetSubMatrix(j, 1, 0, K, temp);
				forcastYdep = temp.Append(forcastYdep);
			}
        }

		/// <summary>
		/// Element-wise square root; a negative entry gives NaN.
		/// </summary>
		private Vector<double> PointwiseSqrt(Vector<double> x)
		{
			int whole_Length = x.Count;
			Vector<double> f = new DenseVector(whole_Length);
			for (int i = 0; i < whole_Length; i++)
			{
				f[i] = Math.Sqrt(x[i]);
			}
			return f;
		}

		/// <summary>
		/// Builds the covariance blocks recursively: block 0 is sigma_u, and block i + 1 adds
		/// Pᵀ·sigma_u·P to block i, with P the (i + 1)-th square block of the PhiFun result. phi
		/// therefore needs at least nstep such blocks.
		/// </summary>
		private Matrix<double> FecovFun( Matrix<double> acoef, Matrix<double> sigma_u, int nstep)
		{
			Matrix<double> phi = PhiFun(acoef, nstep);
			int nPhiRow = phi.RowCount;
			int nPhiCol = phi.ColumnCount;
			// phi has to be a whole number of square blocks stacked vertically.
			if (nPhiRow % nPhiCol != 0)
			{
				throw new System.ApplicationException(String.Format("parameter p should be integer"));
			}
			
			Matrix<double> temp = sigma_u;
			if (nstep > 1)
			{
				Matrix<double> cov_now;
				for (int i = 0; i < nstep - 1; i++)
				{
					cov_now = temp.SubMatrix(i * nPhiCol, nPhiCol, 0, nPhiCol)
						+ phi.SubMatrix((i+1) * nPhiCol, nPhiCol, 0, nPhiCol).Transpose() * sigma_u * phi.SubMatrix((i + 1) * nPhiCol, nPhiCol, 0, nPhiCol);//(HXK) XHXK XK'XHXK 計算可能		
					temp = temp.Stack(cov_now);

				}
			}
			return temp;
		}
	}
}
