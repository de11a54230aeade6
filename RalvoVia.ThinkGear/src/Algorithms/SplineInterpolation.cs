/*
 * Fits a cubic spline through integer knots and evaluates it at query points: get_model solves a
 * tridiagonal system for a slope at each knot and stores per-segment cubic coefficients in a
 * SplineCoefficients, then interpolate evaluates each query point with its segment's cubic. Slopes
 * are solved as if the knots were unit-spaced, while t is normalized by the real spacing.
 */
using System;
using System.Collections.Generic;

namespace RalvoVia.ThinkGear.Algorithms
{
    class SplineCoefficients
    {
        public List<double> A;
        public List<double> B;
        public List<double> C;
        public List<double> D;
        public SplineCoefficients()
        {
            A = new List<double>();
            B = new List<double>();
            C = new List<double>();
            D = new List<double>();
        }

        public void clearAll() {
            A.Clear();
            B.Clear();
            C.Clear();
            D.Clear();
        }
    }

    public class SplineInterpolation
    {
        SplineCoefficients Y;
        int n; // size of interval matrix/array/
        int N; // size of matrix
        double[] aa; // lower 
        double[] bb; // main 
        double[] cc; // upper
        double[] dd; // const
        double[] D; // k
        double id;
        double[] x;
        double[] y;
        double[] yy;
        double t;
        int count;
        int i;
        int j;

        public SplineInterpolation(){
            Y = new SplineCoefficients();
        }

        public double[] interpolate(int[] xIn, int[] yIn, int[] xx)
        {
            n = xIn.Length;
            x = new double[n+1];
            // The extra trailing zero slot in x and y, and in D, lets the last coefficient row
            // read index i+1 in range.
            Array.Copy(xIn, x, n);
            y = new double[n+1];
            Array.Copy(yIn, y, n);
            Y.clearAll();
            get_model();
            
                    count = 0;
                    yy = new double[xx.Length];
                for (int q = 0; q < n - 1; q++)
                {
                    // j restarts at count, the first unassigned query point; xx must be ascending,
                    // and with fewer than two knots no segment runs and yy stays all zeros.
                    j = count;
                    // a point past this segment's end belongs to a later segment; the last segment takes the rest
                    while (j < xx.Length && (xx[j] <= x[q + 1] || q == n - 2))
                    {
                        // For example, x[q]=64, x[q+1]=192 and xx[j]=128 give t=0.5.
                        t = (xx[j] - x[q]) / (x[q + 1] - x[q]);
                        yy[count] = splineInterpolate(Y, q, t);
                        count++;
                        j++;
                    }
                }

            return yy;
        }

        private double splineInterpolate(SplineCoefficients coeff, int i, double t)
        {
            // At t=0 this is y[i] and at t=1 it is y[i+1], by the coefficient formulas in
            // get_model.
            return coeff.A[i] + coeff.B[i] * t + coeff.C[i] * t * t + coeff.D[i] * t * t * t;
        }

        private void get_model()
        {
            // create necessary matrix to create k values
            aa = new double[n];
            bb = new double[n];
            cc = new double[n];
            dd = new double[n];

            // Rows of 1,4,1 with 2 at both ends, and one-sided right-hand sides at the ends, are
            // the slope equations for unit knot spacing.
            for (i = 0; i < n; i++)
            {
                cc[i] = 1;
                aa[i] = 1;
                bb[i] = 4;
            }
            bb[0] = 2;
            bb[n - 1] = 2;

            for (i = 1; i < n - 1; i++)
            {
                dd[i] = 3.0 * (y[i + 1] - y[i - 1]);
            }
            dd[0] = 3.0 * (y[1] - y[0]);
            dd[n - 1] = 3.0 * (y[n - 1] - y[n - 2]);

            tridiagonal_matrix();

            for (i = 0; i < n; i++)
            {
                Y.A.Add(y[i]);
                Y.B.Add(D[i]);
                // C and D also make the cubic match slopes D[i] and D[i+1] at its ends; row n−1
                // reads the padding and is never evaluated.
                Y.C.Add(3 * (y[i + 1] - y[i]) - 2 * D[i] - D[i + 1]);
                Y.D.Add(2 * (y[i] - y[i + 1]) + D[i] + D[i + 1]);
            }
        }


        private void tridiagonal_matrix()
        {
            // Thomas algorithm: the forward sweep rescales cc and dd in place, then back
            // substitution fills D; aa[0] is never read.
            N = aa.Length;

            cc[0] = cc[0] / bb[0];
            dd[0] = dd[0] / bb[0];

            for (i = 1; i < N; i++)
            {
                id = 1.0 / (bb[i] - cc[i - 1] * aa[i]);
                cc[i] = cc[i] * id;
                dd[i] = (dd[i] - dd[i - 1] * aa[i]) * id;
            }

            D = new double[N + 1];
            D[N - 1] = dd[N - 1];

            for (i = N - 2; i >= 0; i--)
            {
                D[i] = dd[i] - cc[i] * D[i + 1];
            }

        }

    }
}
