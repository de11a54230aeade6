/*
 * Fits y = a + b·x by least squares using closed-form sums, and returns the two coefficients,
 * their spreads and a residual error through ref parameters. It reuses GeneralMathTool's sums,
 * squares and element-wise multiply, along with StatTool.Variance.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
    public static class RegressionTool
    {
        /***************************************************************************
         * This function is to perform the regressin fit linearly
        **************************************************************************/
        public static void LinearRegress(double[] x, double[] y, ref double a, ref double b, ref double sa, ref double sb, ref double err)
        {
            int size = y.Length;
            double[] array = new double[size];
            // array receives x[i]·y[i]; x and y must be the same length.
            GeneralMathTool.multiply(x, y, array);
            a = (GeneralMathTool.sum(y) * GeneralMathTool.sum(GeneralMathTool.square(x)) - GeneralMathTool.sum(x) * GeneralMathTool.sum(array)) / ((double)size * GeneralMathTool.sum(GeneralMathTool.square(x)) - Math.Pow(GeneralMathTool.sum(x), 2));
            // For x {0,1,2} and y {1,3,5}: Σy is 9, Σx² is 5, Σx is 3 and Σxy is 13, so a =
            // (45−39)/6 = 1 and b = (39−27)/6 = 2.
            b = ((double)size * GeneralMathTool.sum(array) - GeneralMathTool.sum(x) * GeneralMathTool.sum(y)) / ((double)size * GeneralMathTool.sum(GeneralMathTool.square(x)) - Math.Pow(GeneralMathTool.sum(x), 2));
            double residual_sum = 0;
            for (int i = 0; i < size; i++)
            {
                residual_sum = residual_sum + (y[i] - b * x[i] - a) * (y[i] - b * x[i] - a);
            }
            // The spreads and err divide by size − 2 and size − 1, so at least three points are
            // needed.
            sb = (Math.Sqrt(((residual_sum / (size - 2))) / ((size - 1) * StatTool.Variance(x))));
            sa = sb * Math.Sqrt(GeneralMathTool.Dotmultiply(x, x) / size);
            err = Math.Sqrt(residual_sum / (size - 1));
        }
    }

}
