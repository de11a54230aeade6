/*
 * Removes linear trends and constant offsets from sample arrays, returning new arrays except in
 * zerotrimMean, which shifts its input in place. The LinearTrendFilter overloads fit a
 * least-squares line against 1-based sample positions and subtract it. One overload hands back the
 * fitted intercept and slope, and another subtracts caller-supplied coefficients, so a fit from
 * one block can be applied to another. TrimTrendFilter fits the slope only to samples inside a
 * z-score band around the mean, then subtracts a trimmed mean instead of a fitted intercept.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
    /// <summary>
    /// This class way too contain miscellaneous algorithm related codes.
    /// It is set static for easier code readablity and future flexibility. for example,
    /// maybe not everything in the class will require static modifier
    /// </summary>
    public static class DetrendTool
    {
        /// <summary>
        /// filter data with linear trend filter 
        /// http://www.itl.nist.gov/div898/handbook/eda/section4/eda4442.htm
        /// </summary>
        static public double[] LinearTrendFilter(double[] y)
        {
            // Fits y = b0 + b1*x in closed form with x = 1..n and returns the residuals. For
            // example, y = {1, 3, 5} gives Σx = 6, Σx² = 14, Σy = 9, Σxy = 22 and a denominator of
            // 3*14 - 36 = 6, so b0 = (126 - 132)/6 = -1 and b1 = (66 - 54)/6 = 2, and every
            // residual is 0.
            int n = y.Length;
            double[] newy = new double[n];
            double[] ty = new double[n];
            double[] tx = new double[n];
            int i;
            double  b0, b1;

            for (i = 0; i < n; i++) {
                tx[i] = i + 1;
            }

            // ty receives the products x[i]*y[i]; its sum is the Σxy term in both formulas below.
            GeneralMathTool.multiply(tx, y, ty);
                                                                         
            // The shared denominator n*Σx² - (Σx)² is 0 for a single sample, so the coefficients
            // become non-finite there. An empty input still returns an empty array because the
            // subtraction loop does not run.
            b0 = (GeneralMathTool.sum(y) * GeneralMathTool.sum(GeneralMathTool.square(tx)) - GeneralMathTool.sum(tx) * GeneralMathTool.sum(ty)) / (n * GeneralMathTool.sum(GeneralMathTool.square(tx)) - Math.Pow(GeneralMathTool.sum(tx), 2));                               //y intercept

                                                                                        //Formula for slope/// y=b1x+b0//////
            b1 = (n * GeneralMathTool.sum(ty) - GeneralMathTool.sum(tx) * GeneralMathTool.sum(y)) / (n * GeneralMathTool.sum(GeneralMathTool.square(tx)) - Math.Pow(GeneralMathTool.sum(tx), 2));
            for (int N = 0; N < n; N++)
            {
                // The fitted value is taken at N + 1 to match the 1-based positions used in the
                // fit.
                newy[N] = y[N] - (b0 + b1 * (N + 1));
            }
            return newy;
        }

        /// <summary>
        /// Performs the same fit as the overload above, but also writes the intercept and slope to
        /// b0 and b1 so the caller can pass them to the overload that takes them by value.
        /// </summary>
        static public double[] LinearTrendFilter(double[] y, ref double b0, ref double b1)
        {
            int n = y.Length;
            double[] newy = new double[n];
            double[] ty = new double[n];
            double[] tx = new double[n];

            for (int i = 0; i < n; i++)
            {
                tx[i] = i + 1;
            }

            GeneralMathTool.multiply(tx, y, ty);

            b0 = (GeneralMathTool.sum(y) * GeneralMathTool.sum(GeneralMathTool.square(tx)) - GeneralMathTool.sum(tx) * GeneralMathTool.sum(ty)) / (n * GeneralMathTool.sum(GeneralMathTool.square(tx)) - Math.Pow(GeneralMathTool.sum(tx), 2));                               //y intercept

            //Formula for slope/// y=b1x+b0//////
            b1 = (n * GeneralMathTool.sum(ty) - GeneralMathTool.sum(tx) * GeneralMathTool.sum(y)) / (n * GeneralMathTool.sum(GeneralMathTool.square(tx)) - Math.Pow(GeneralMathTool.sum(tx), 2));
            for (int N = 0; N < n; N++)
            {
                newy[N] = y[N] - (b0 + b1 * (N + 1));
            }
            return newy;
        }

        /// <summary>
        /// Subtracts a given line without fitting. Positions restart at 1 on each call, so
        /// coefficients describe the same line only relative to each block's first sample.
        /// </summary>
        static public double[] LinearTrendFilter(double[] y, double b0, double b1)
        {
            int n = y.Length;
            double[] newy = new double[n];

            for (int N = 0; N < n; N++)
            {
                newy[N] = y[N] - (b0 + b1 * (N + 1));
            }
            return newy;
        }



        /// <summary>
        /// make data mean to zero
        /// </summary>
        static public double[] zeroMean(double[] array)
        {
            double[] modarray = new double[array.Length];
            double mean = 0;

            // An empty array gives a NaN mean, but the returned array is then empty too. The input
            // array itself is not modified.
            mean = GeneralMathTool.sum(array)/array.Length;
            for (int i = 0; i < array.Length; i++)
            {
                modarray[i] = array[i] - mean;
            }
            return modarray;
        }

        static public double[] zerotrimMean(double[] data, double zscorethreshold)
        {
            // Unlike zeroMean, this subtracts in place: the returned array is the same instance as
            // data, so the caller's array changes.
            double trimmean = StatTool.TrimMean(data, zscorethreshold);

            for (int i = 0; i < data.Length; i++)
            {
                data[i] = data[i] - trimmean;
            }
            return data;
        }
        static public double[] TrimTrendFilter(double[] data, double zscorethreshold)
        {

            // Samples outside mean ± zscorethreshold*sd get zero rows in the design matrix and add
            // nothing to the fit. The slope line through the origin is removed, and the trimmed
            // mean of the remainder then serves as the offset.
            double[] newy = new double[data.Length];
            double mean = StatTool.ArithmeticMean(data);
            double sd = Math.Sqrt(StatTool.Variance(data));
            double[,] x = new double[2, data.Length];

            for (int i = 0; i < data.Length; i++)
            {
                // The comparisons are strict, so a sample exactly on the band edge is dropped.
                // With constant data sd is 0, no sample passes, A stays zero, and the divisions
                // below give non-finite values.
                if ((data[i] > mean - zscorethreshold * sd) && (data[i] < mean + zscorethreshold * sd))
                {
                    x[0, i] = i + 1;
                    x[1, i] = 1;
                }
                else
                {
                    x[0, i] = 0;
                    x[1, i] = 0;
                }
            }

            double[,] A = new double[2, 2];
            double[,] inv_A = new double[2, 2];

            A[0, 0] = 0;
            A[1, 0] = 0;
            A[0, 1] = 0;
            A[1, 1] = 0;

            for (int i = 0; i < data.Length; i++)
            {
                // Accumulates X·Xᵀ, where t is the 1-based position: A[0,0] = Σt², A[1,0] = Σt,
                // and A[1,1] = the number of kept samples.
                A[0, 0] = A[0, 0] + x[0, i] * x[0, i];
                A[1, 0] = A[1, 0] + x[1, i] * x[0, i];
                A[1, 1] = A[1, 1] + x[1, i] * x[1, i];
            }

            A[0, 1] = A[1, 0];
            // This is the closed-form 2x2 inverse. Each denominator is ±det(A), with signs
            // arranged so every entry equals the adjugate over the determinant.
            inv_A[0, 0] = (-A[1, 1]) / (-A[1, 1] * A[0, 0] + A[0, 1] * A[1, 0]);
            inv_A[0, 1] = A[0, 1] / (-A[1, 1] * A[0, 0] + A[0, 1] * A[1, 0]);
            inv_A[1, 0] = (-A[1, 0]) / (-A[1, 0] * A[0, 1] + A[0, 0] * A[1, 1]);
            inv_A[1, 1] = A[0, 0] / (-A[1, 0] * A[0, 1] + A[0, 0] * A[1, 1]);

            double B = 0;
            double Bb = 0;

            for (int i = 0; i < data.Length; i++)
            {
                B += x[0, i] * data[i];
                Bb += x[1, i] * data[i];
            }
            // Only the first row of the inverse is applied, which yields the slope. The fitted
            // intercept is never formed because the offset comes from the trimmed mean below.
            B = inv_A[0, 0] * B + inv_A[0, 1] * Bb;

            for (int i = 0; i < data.Length; i++)
            {
                newy[i] = data[i] - B * (i + 1);
            }

            // The trimmed mean of the slope-free residuals replaces the intercept, so outliers do
            // not pull the offset.
            double trimmean = StatTool.TrimMean(newy, zscorethreshold);

            for (int i = 0; i < data.Length; i++)
            {
                newy[i] = newy[i] - trimmean;
            }
            return newy;
        }

        static public double[] TrimTrendFilter(double[] data, double zscorethreshold, ref double b0, ref double b1)
        {

            double[] newy = new double[data.Length];
            double mean = StatTool.ArithmeticMean(data);
            double sd = Math.Sqrt(StatTool.Variance(data));
            double[,] x = new double[2, data.Length];

            for (int i = 0; i < data.Length; i++)
            {
                if ((data[i] > mean - zscorethreshold * sd) && (data[i] < mean + zscorethreshold * sd))
                {
                    x[0, i] = i + 1;
                    x[1, i] = 1;
                }
                else
                {
                    x[0, i] = 0;
                    x[1, i] = 0;
                }
            }

            double[,] A = new double[2, 2];
            double[,] inv_A = new double[2, 2];

            A[0, 0] = 0;
            A[1, 0] = 0;
            A[0, 1] = 0;
            A[1, 1] = 0;

            for (int i = 0; i < data.Length; i++)
            {
                A[0, 0] = A[0, 0] + x[0, i] * x[0, i];
                A[1, 0] = A[1, 0] + x[1, i] * x[0, i];
                A[1, 1] = A[1, 1] + x[1, i] * x[1, i];
            }

            A[0, 1] = A[1, 0];
            inv_A[0, 0] = (-A[1, 1]) / (-A[1, 1] * A[0, 0] + A[0, 1] * A[1, 0]);
            inv_A[0, 1] = A[0, 1] / (-A[1, 1] * A[0, 0] + A[0, 1] * A[1, 0]);
            inv_A[1, 0] = (-A[1, 0]) / (-A[1, 0] * A[0, 1] + A[0, 0] * A[1, 1]);
            inv_A[1, 1] = A[0, 0] / (-A[1, 0] * A[0, 1] + A[0, 0] * A[1, 1]);

            double B = 0;
            double Bb = 0;

            for (int i = 0; i < data.Length; i++)
            {
                B += x[0, i] * data[i];
                Bb += x[1, i] * data[i];
            }
            B = inv_A[0, 0] * B + inv_A[0, 1] * Bb;

            for (int i = 0; i < data.Length; i++)
            {
                newy[i] = data[i] - B * (i + 1);
            }

            double trimmean = StatTool.TrimMean(newy, zscorethreshold);

            for (int i = 0; i < data.Length; i++)
            {
                newy[i] = newy[i] - trimmean;
            }

            // Since newy = data - (trimmean + B*(i+1)), passing these b0 and b1 to
            // LinearTrendFilter(y, b0, b1) repeats the same subtraction.
            b1 = B;
            b0 = trimmean;
            
            return newy;
        }
    }
}
