/*
 * Removes the least-squares straight line from a series: removeLinearTrend fits an intercept and
 * slope over sample positions 1..n, using closed-form sums built by the sum, multiply and square
 * helpers, then subtracts the line point by point.
 */
using System;
namespace RalvoVia.ThinkGear.Algorithms
{
    public class Detrend
    {
        private double summed;
        private double[] multiplied;
        private double[] squared;
        private double[] filtered;
        private double[] x;
        private double a;
        private double b;
        private int i;
        private int n;

        // This is a filter that fits a straight line to the vector x with least squares and then
        // subtracts that line from x (d = x - (a + b*[1:length(x)]))
        public double[] removeLinearTrend(double[] y)
        {
            n = y.Length;

            filtered = new double[n];
            x = new double[n];
            for (i = 0; i < n; i++)
            {
                x[i] = i + 1;
            }
            // This is the closed-form least-squares fit, and a and b share the denominator n*Σx² −
            // (Σx)². For example, y={2,4,6} gives Σx=6, Σx²=14, Σy=12, Σxy=28 and a denominator of
            // 6, so a=0, b=2 and every output is 0.
            a = (sum(y) * sum(square(x)) - sum(x) * sum(multiply(x, y)))
                / (n * sum(square(x)) - Math.Pow(sum(x), 2));
            b = (n * sum(multiply(x, y)) - sum(x) * sum(y))
                / (n * sum(square(x)) - Math.Pow(sum(x), 2));
            for (i = 0; i < n; i++)
            {
                // Uses i+1 to match the 1-based positions stored in x, so the line is evaluated at
                // the same points it was fitted on.
                filtered[i] = y[i] - (a + b * ((double)i + 1));
            }
            return filtered;
        }

        private double sum(double[] array) //only used for x and y
        {
            summed = 0;
            for (int x = 0; x < array.Length; x++)
            {
                    summed += array[x];
            }
            return summed;
        }

        private double[] multiply(double[] array1, double[] array2)
        {
            multiplied = new double[array1.Length];
            for(int x = 0; x < array1.Length; x++)
            {
                multiplied[x] = array1[x] * array2[x];
            }
            return multiplied;
        }

        private double[] square(double[] array)
        {
            squared = new double[array.Length];
            for(int x = 0; x < array.Length; x++)
            {
                squared[x] = Math.Pow(array[x], 2);
            }
            return squared;
        }


    }
}
