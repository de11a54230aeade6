/*
 * Resamples a series onto new time points, using either piecewise linear interpolation or a cubic
 * spline. linearinterpolate walks the sample times once, in step with the requested times. The
 * spline path copies the input, solves a tridiagonal system for the slope at each knot, stores
 * per-segment cubic coefficients and evaluates them at each requested time. Both paths expect
 * ascending sample and requested times, because their segment index only moves forward.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
    static public class Resampling
    {
        static public double[] linearinterpolate(double[] sampleT, double[] sample, double[] resampleT)
        {    
            int i=1;
            // Starts on the first segment, so at least two samples are required; times before
            // sampleT[1] are extrapolated along that segment.
            double slope= (sample[1]-sample[0])/(sampleT[1]-sampleT[0]);
            double[] interpdata=new double[resampleT.Length];
            for(int j=0;j<resampleT.Length;j++)
            {
                // i never moves back and stops at the last index, so requested times past the
                // final sample are extrapolated along the last segment.
                while(resampleT[j]>sampleT[i]&&i<sampleT.Length-1)
                {
                    i++;
                    slope=(sample[i]-sample[i-1])/(sampleT[i]-sampleT[i-1]);
                }

                // For example, sampleT = {0, 1, 2}, sample = {0, 10, 30} and resampleT = {1.5}
                // advance i to 2 with slope 20, giving 10 + 20*0.5 = 20.
                interpdata[j]=sample[i-1]+slope*(resampleT[j]-sampleT[i-1]);
            }
            return interpdata;
        }

        static public double[] Splineinterpolatoin(double[] sampleT, double[] sample, double[] resampleT)
        {
           
            SplineInterpolation SI = new SplineInterpolation();
            return SI.interpolate(sampleT, sample, resampleT);
        }

        #region SplineInterpolation

        /// <summary>
        /// Computes the coefficients for cubic splines.
        /// </summary>
        public class SplineInterpolation
        {
            /// <summary>
            /// Class for storing cubic spline coefficients.
            /// </summary>
            class SplineCoefficients
            {
                /// <summary>
                /// Holds the coefficients of segment i, evaluated as A + B*t + C*t² + D*t³ with t
                /// running from 0 to 1 across the segment.
                /// </summary>
                public System.Collections.Generic.List<double> A;
                public System.Collections.Generic.List<double> B;
                public System.Collections.Generic.List<double> C;
                public System.Collections.Generic.List<double> D;

                public SplineCoefficients()
                {
                    A = new System.Collections.Generic.List<double>();
                    B = new System.Collections.Generic.List<double>();
                    C = new System.Collections.Generic.List<double>();
                    D = new System.Collections.Generic.List<double>();
                }

                public void clearAll()
                {
                    A.Clear();
                    B.Clear();
                    C.Clear();
                    D.Clear();
                    

                }
                
            }
            #region member variables
            private SplineCoefficients Y;
            private int n, N;
            /// <summary>
            /// These fields carry the model from get_model through tridiagonal_matrix to
            /// interpolate within one call, and each interpolate call overwrites them.
            /// </summary>
            private double[] aa, bb, cc, dd, D; //Variables for Thomas algorithm	
            double id;
            private double[] x, y;
            double[] yy;
             double t;
             int count;
            #endregion
         
            #region ctor
            public SplineInterpolation()
            {
                Y = new SplineCoefficients();
            }
            #endregion

            #region public methods
            public double[] interpolate(double[] xIn, double[] yIn, double[] xx)
            {
                n = xIn.Length;
                // The arrays are one slot longer than the input so that get_model can read y[i +
                // 1] for the last index; the extra slot stays 0.
                x = new double[n + 1];
                y = new double[n + 1];
                Array.Copy(xIn, x, n);
                Array.Copy(yIn, y, n);
                // get_model appends to the coefficient lists, so clearing them first keeps segment
                // i at list index i when an instance is reused.
                Y.clearAll();
                get_model();
                count = 0;
                yy = new double[xx.Length];
                for (int j = 0; j < xx.Length; j++)
                {
                    // Scans from the last matched segment without stopping, so a time equal to a
                    // knot can match both neighbouring segments and the later one wins. A time
                    // that matches no segment stays 0.
                    for (int i = count; i < x.Length - 1; i++)
                    {
                        if ((xx[j] <= x[i + 1]) && (xx[j] >= x[i]))
                        {
                            // t is the fraction of the way through segment i. Slopes are solved
                            // per unit of t, so knot spacing enters only through t.
                            t = (xx[j] - x[i]) / (x[i + 1] - x[i]);
                            yy[j] = splineInterpolate(Y, i, t);
                            count = i;
                        }
                    }
                }
                return yy;
            }

            /// <summary>
            /// Behaves the same as the double overload; Array.Copy widens the int values into the
            /// double array.
            /// </summary>
            public double[] interpolate(double[] xIn, int[] yIn, double[] xx)
            {
                n = xIn.Length;
                x = new double[n + 1];
                y = new double[n + 1];
                Array.Copy(xIn, x, n);
                Array.Copy(yIn, y, n);

                Y.clearAll();
                get_model();
                count = 0;
                yy = new double[xx.Length];
                for (int j = 0; j < xx.Length; j++)
                {
                    for (int i = count; i < x.Length - 1; i++)
                    {
                        if ((xx[j] <= x[i + 1]) && (xx[j] >= x[i]))
                        {
                            t = (xx[j] - x[i]) / (x[i + 1] - x[i]);
                            yy[j] = splineInterpolate(Y, i, t);
                            count = i;
                        }
                    }
                }
                return yy;
            }
            #endregion

            #region helper       
            private double splineInterpolate(SplineCoefficients coeff, int i, double t) //Return the interpolation value at time point
            {
                //return the cubic value 

                return coeff.A[i] + coeff.B[i] * t
                                 + coeff.C[i] * t * t
                                 + coeff.D[i] * t * t * t;

            }

            /// <summary>
            /// Get the coefficients of cubic spline.
            /// </summary>
            private void get_model() //Get the first derivatives
            {
              // Builds a tridiagonal system with rows 2,1 at the ends and 1,4,1 inside, with right
              // side 3*(y[i+1] - y[i-1]). Its solution D gives the derivative at each knot with
              // respect to t.
              int i; //Counter
              aa = new double[n];
              bb = new double[n];
              cc = new double[n];
              dd = new double[n];
            
                for (i = 0; i < n;i++)
                {
                    cc[i]=1;
                    aa[i]=1;
                    bb[i]=4;
                }

                bb[0] = 2;
                bb[n - 1] = 2;
                
                for (i = 1; i < n - 1; i++)
                {
                    dd[i] = 3 * (y[i + 1] - y[i - 1]);
                }
                dd[0] = 3 * (y[1] - y[0]);
                dd[n - 1] = 3 * (y[n - 1] - y[n - 2]);
                tridiagonal_matrix();

                for (i = 0; i < n; i++)
                {
                    Y.A.Add(y[i]);
                    Y.B.Add(D[i]);
                    // These values make segment i pass through y[i] at t = 0 and y[i + 1] at t =
                    // 1, with slopes D[i] and D[i + 1]. For example, y from 0 to 1 with both
                    // slopes 0 gives C = 3 and D = -2.
                    Y.C.Add(3 * (y[i + 1] - y[i]) - 2 * D[i] - D[i + 1]);
                    Y.D.Add(2 * (y[i] - y[i + 1]) + D[i] + D[i + 1]);
                }
            }

            /// <summary>
            /// Diagnoalize the matrix and get the first derivatives of cubic splines.
            /// </summary>
            private void tridiagonal_matrix() //Triagonal matrix solver
            {
                // Applies the Thomas algorithm: the forward sweep scales each row to a unit
                // diagonal, storing the new super-diagonal in cc and the new right side in dd, and
                // back substitution then fills D from the end.
                N = aa.Length;
                 
                cc[0] = cc[0] / bb[0];
                dd[0] = dd[0] / bb[0];
                for (int j = 1; j < N; j++)
                {
                    id = 1 / (bb[j] - cc[j - 1] * aa[j]);
                    cc[j] = cc[j] * id;
                    dd[j] = (dd[j] - dd[j - 1] * aa[j]) * id;
                }

                // D is one longer than the system so that D[i + 1] exists for get_model's last
                // segment; that extra entry stays 0.
                D = new double[N + 1];
                D[N - 1] = dd[N - 1];

                for (int j = N - 2; j >= 0; j--)
                {
                    D[j] = dd[j] - cc[j] * D[j + 1];
                }
            }
            #endregion
        }

        #endregion
    }
}
