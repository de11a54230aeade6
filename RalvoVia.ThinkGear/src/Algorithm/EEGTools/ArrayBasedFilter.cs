/*
 * Smooths a sample array with a Savitzky-Golay filter: a polynomial of degree order is fitted by
 * least squares over a window of winLen samples, and each output is the fitted value.
 * applyingSGFilter builds a fresh SGFilterNew per call. Its filterData stores the window sizes in
 * fields that generateCoeffs then reads, so those fields must be set first. The coefficient matrix
 * is the projection B(BᵀB)⁻¹Bᵀ. Row r of it weights a window to give the fitted value at position
 * r: the centre row smooths the interior, and the outer rows handle the first and last
 * half-windows.
 */
namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
    public class ArrayBasedFilter
    {
        public static double[] applyingSGFilter(double[] data, int winLen, int order)
        {
            SGFilterNew filter = new SGFilterNew();
            return filter.filterData(data, winLen, order);
        }

        private class SGFilterNew
        {
            private int d;
            private int N;
            private int M;
            private int L;

            private double[,] sgcoeffs;

            private double[] result;
            public double[] filterData(double[] data, int winLen, int order)
            {
                //Filter params
                d = order;
                N = winLen;
                // M is the half-width, and the windows line up with the data only when winLen is
                // odd, N = 2M+1; for example, winLen 5 gives M = 2.
                M = (N - 1) / 2;
                sgcoeffs = new double[N, N];
                // generateCoeffs adds into the matrix it is given, so it relies on the zeros that
                // matrix was just allocated with.
                sgcoeffs = generateCoeffs(sgcoeffs);

                //Result 
                L = data.Length;
                result = new double[L];

                // The first M+1 outputs use rows 0..M against the first N samples, because no
                // window can be centred there; the data must hold at least N samples.
                for (int i = 0; i <= M; i++)
                {
                    for (int j = 0; j < N; j++)
                    {
                        result[i] = result[i] + sgcoeffs[i, j] * data[j];
                    }
                }

                // Interior outputs apply the centre row M to the window centred at i; with L 10
                // and M 2 this loop covers indices 3 to 6.
                for (int i = M + 1; i <= L - M - 2; i++)
                {
                    for (int j = 0; j < N; j++)
                    {
                        result[i] = result[i] + sgcoeffs[M, j] * data[i - M + j];
                    }
                }

                // The last M+1 outputs, indices L-M-1 to L-1, use rows M..N-1 against the final N
                // samples; when L is N the head has already written index M, so the tail starts at
                // row M+1 and every index is written exactly once.
                for (int m = (L == N) ? 1 : 0; m <= M; m++)
                {
                    for (int n = 0; n < N; n++)
                    {
                        result[L - M + m - 1] = result[L - M + m - 1] + sgcoeffs[M + m, n] * data[L - N + n];
                    }
                }


                return result;

            }

            private double[,] generateCoeffs(double[,] coeffs)
            {
                double[,] A = new double[d + 1, d + 1];
                double[,] B = new double[N, d + 1];
                double[,] C = new double[N, d + 1];

                int i, j, k;


                //generating B
                for (i = -(M); i <= (M); i++)
                {
                    for (j = 0; j <= d; j++)
                    {
                        // Dividing by M keeps every power within -1..1; the projection matrix, and
                        // so the smoothed values, do not change under this column scaling.
                        B[i + M, j] = System.Math.Pow(((double)i / M), j);
                    }
                }
                //generating A

                for (i = 0; i <= d; i++)
                {
                    // Builds A = BᵀB, a (d+1)×(d+1) matrix.
                    for (j = 0; j <= d; j++)
                    {
                        for (k = 0; k < N; k++)
                            A[i, j] += B[k, j] * B[k, i];
                    }
                }
                double[,] AInv = new double[d + 1, d + 1];
                //Calculating A^-1
                int inversionResult = GeneralMathTool.MatrixInversion(A, AInv, d + 1);

                // When the inversion call returns 1, coeffs becomes C·Bᵀ with C = B·A⁻¹; any other
                // result leaves the identity matrix, which makes filterData return an unchanged
                // copy of the data.
                if (inversionResult == 1)
                {


                    //calculating C
                    for (int col = 0; col <= d; col++)
                    {
                        for (int row = 0; row < N; row++)
                        {
                            for (int term = 0; term <= d; term++)
                            {
                                C[row, col] = C[row, col] + B[row, term] * AInv[term, col];
                            }
                        }
                    }

                    //Calculating SG coefficients 
                    for (int row = 0; row < N; row++)
                    {
                        for (int col = 0; col < N; col++)
                        {
                            for (int term = 0; term <= d; term++)
                            {
                                coeffs[row, col] = coeffs[row, col] + C[row, term] * B[col, term];
                            }
                        }
                    }


                }
                else
                {
                    for (int row = 0; row < N; row++)
                        coeffs[row, row] = 1;

                }

                return coeffs;
            }

        }
    }
}
