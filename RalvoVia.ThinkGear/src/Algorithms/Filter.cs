/*
 * Removes eye-blink artifacts from a block of headset samples and provides a radix-2 FFT.
 * BlinkFilter passes every sample to a BlinkDetector and turns each reported blink into a pair of
 * first and last indices. For each pair it takes the blink's samples, smooths them with SGFilter,
 * subtracts that smooth shape, and adds a straight line drawn between the neighbouring samples;
 * all other samples are left unchanged. SGFilter builds a least-squares polynomial projection
 * matrix on every call and applies its rows across the block. FFT works independently: it
 * zero-pads or truncates two arrays and transforms them. All three classes keep their working data
 * in fields that each call overwrites.
 */
using System;
using System.Collections.Generic;
using RalvoVia.ThinkGear.Algorithms;
namespace RalvoVia.ThinkGear.Algorithms
{
    /// <summary>
    /// Smooths by fitting a polynomial of degree d to each window of N samples; every filterData
    /// call recomputes all fields from its arguments.
    /// </summary>
    public class SGFilter
    {
        //required size for smoothing window
        private int d;

        //filter order
        private int N;

        //first half of window size
        private int M;

        //length of input vector
        private int L;

        /// <summary>
        /// The N by N matrix A(AᵀA)⁻¹Aᵀ; row r holds the weights that give the fitted polynomial's
        /// value at window position r, and row M is the centre.
        /// </summary>
        private double[,] sgcoeffs;

        private double[] result;

        //This function smooths the input data using Savitzky-Golay Filter
        public double[] filterData(double[] data, int winLen, int order)
        {
            // Needs data.Length >= winLen, an odd winLen and order < winLen; a shorter block
            // indexes past the end, and order >= winLen makes AᵀA singular.
            d = order;
            N = winLen;
            M = (N - 1) / 2;

            // generateCoeffs adds into this zero-filled array and returns it.
            sgcoeffs = new double[N, N];
            //generates the coefficients for filtering
            sgcoeffs = generateCoeffs(sgcoeffs);

            L = data.Length;//L: data to be filtered
            result = new double[L];

            //for the first M+1 elements
            for (int i = 0; i <= M; i++)
            {
                // Outputs 0..M cannot be centred, so each uses its own row over the first N
                // samples, which is the fit evaluated at that position.
                for (int j = 0; j < N; j++)
                {
                    result[i] += sgcoeffs[i, j] * data[j];
                }
            }

            //for the mid elements 
            for (int i = M + 1; i <= (L - M - 2); i++)
            {
                // Interior outputs slide the centre row over data[i-M..i+M]; with N=5 and L=10
                // this covers i=3..6, after the head has covered 0..2.
                for (int j = 0; j < N; j++)
                {
                    result[i] += sgcoeffs[M, j] * data[i - M + j];
                }
            }

            //for the last M+1 elements
            for (int i = (L == N) ? 1 : 0; i <= M; i++)
            {
                for (int j = 0; j < N; j++)
                {
                    // The tail fills indices L-M-1..L-1 with rows M..N-1 over the last N samples;
                    // with N=5 and L=10 that is 7..9 from data[5..9]. When L=N the head has
                    // already written index M, so the tail starts at row M+1.
                    result[L - M + i - 1] += sgcoeffs[M + i, j] * data[L - N + j];
                }
            }

            //returns the smoothed data vector
            return result;
        }

        //calculates the filter coefficients
        private double[,] generateCoeffs(double[,] coeffs)
        {
            // mat is AᵀA, A is the Vandermonde matrix, and matA is A(AᵀA)⁻¹.
            double[,] mat = new double[d + 1, d + 1];
            double[,] A = new double[N, d + 1];
            double[,] matA = new double[N, d + 1];

            for (int i = -M; i <= M; i++)
            {
                for (int j = 0; j <= d; j++)
                {
                    // Rows are offsets -M..M and columns are powers 0..d; with M=2 and d=2 the row
                    // for offset -2 is 1, -2, 4. Math.Pow(0,0) returns 1.
                    A[i + M, j] = Math.Pow(i, j);
                }
            }
            //calculates the pseudo inverse of A
            //first multiplies the transpose of A with A
            //then calculates the inverse of the result
            //last multiplies the result and transpose of A
            for (int i = 0; i <= d; i++)
            {
                for (int j = 0; j <= d; j++)
                {
                    for (int k = 0; k < N; k++)
                    {
                        // Builds AᵀA, which is (d+1) square and invertible only when N > d, since
                        // the offsets are distinct.
                        mat[i, j] = mat[i, j] + A[k, j] * A[k, i];
                    }
                }
            }

            double[,] tmp = MatrixInversion(mat, d + 1);

            for (int i = 0; i <= d; i++)
            {
                for (int j = 0; j < N; j++)
                {
                    for (int k = 0; k <= d; k++)
                    {
                        matA[j, i] = matA[j, i] + A[j, k] * tmp[k, i];
                    }
                }
            }

            //postmultiply the transpose of A
            for (int i = 0; i < N; i++)
            {
                for (int j = 0; j < N; j++)
                {
                    for (int k = 0; k <= d; k++)
                    {
                        // Multiplying by Aᵀ gives the projection onto polynomials of degree d;
                        // applied to a window, it returns the least-squares fit at every position.
                        coeffs[i, j] = coeffs[i, j] + matA[i, k] * A[j, k];
                    }
                }
            }

            return coeffs;
        }

        private double[,] MatrixInversion(double[,] A, int order)
        {
            double[,] temp = new double[order, order];

            // Holds the reciprocal of the determinant, so a singular matrix yields infinite or NaN
            // entries rather than an exception.
            double det = 1 / CalcDeterminant(A, order);
            double[,] matrixA = new double[order - 1, order - 1];

            for (int i = 0; i < order; i++)
            {
                for (int j = 0; j < order; j++)
                {
                    GetMinor(A, matrixA, i, j, order);
                    // Adjugate method: the cofactor of (i,j) is stored transposed at (j,i) and
                    // scaled by the reciprocal determinant; a 1×1 matrix's minor is empty, with
                    // determinant 1.
                    temp[j, i] = det * (order == 1 ? 1 : CalcDeterminant(matrixA, order - 1));
                    if ((i + j) % 2 == 1)
                    {
                        temp[j, i] = -temp[j, i];
                    }
                }
            }
            return temp;
        }

        //extracts the specified minor from src to dest
        //row specifies the row to be excluded from the minor
        //col specifies the column to be excluded from the minor
        //order specifies the order of the square matrix src
        private int GetMinor(double[,] src, double[,] dest, int row,
   int col, int order)
        {
            //indicate which col and row is being copied to dest
            int colCount = 0;
            int rowCount = 0;

            for (int i = 0; i < order; i++)
            {
                if (i != row)
                {
                    colCount = 0;
                    for (int j = 0; j < order; j++)
                    {
                        //when j is not the element
                        if (j != col)
                        {
                            // dest must be at least (order-1) square; rowCount and colCount
                            // advance only for kept rows and columns.
                            dest[rowCount, colCount] = src[i, j];
                            colCount++;
                        }
                    }
                    rowCount++;
                }
            }
            return 1;
        }

        //calculates the determinat of given matrix
        private double CalcDeterminant(double[,] mat, int order)
        {
            //order must be >= 0
            //stop the recursion when matrix is a single element
            if (order == 1)
            {
                // Recursion stops at a single element.
                return mat[0, 0];
            }

            //the determinant value
            double det = 0;

            //allocate the cofactor matrix
            double[,] matrixA = new double[order - 1, order - 1];

            // Laplace expansion along row 0, recursing on each minor, so the cost grows
            // factorially with order.
            for (int i = 0; i < order; i++)
            {
                //get minor of element (0,i)
                GetMinor(mat, matrixA, 0, i, order);
                //the recusion is here!

                det += (i % 2 == 1 ? -1.0 : 1.0) * mat[0, i] * CalcDeterminant(matrixA, order - 1);
            }

            return det;
        }
    }

    /// <summary>
    /// The BlinkDetector created in the constructor persists across filter calls, while the blink
    /// indices are rebuilt for each block.
    /// </summary>
    public class BlinkFilter
    {
        //required variables for blink filtering
        private BlinkDetector blinkDetector;
        private SGFilter sgFilter;
        /// <summary>
        /// Flat list of pairs: even positions hold a blink's first index and odd positions its
        /// last, both in block coordinates.
        /// </summary>
        private List<int> blinkIndices;
        /// <summary>
        /// Sampling rate in Hz; it is used only to scale the smoothing window.
        /// </summary>
        private int fs;
        private int lower;
        private int upper;
        private int windowLength;
        private int degree;
        private double[] slopeVector;
        private double temp;
        private int blinkLength;
        private double[] filteredData;
        private double[] sgFilteredData;
        private int blinkCounter;

        public BlinkFilter(int samplingRate)
        {
            blinkDetector = new BlinkDetector();
            sgFilter = new SGFilter();
            blinkIndices = new List<int>();
            fs = samplingRate; 
        }
        //filters the blinks
        //poorSignal is the current signal quality value of the sensor
        //data is the ADC value from the EEG electrode
        public double[] filter(byte poorSignal, double[] data)
        {
            //preset the filteredData with the original values
            //this way all of the non-blink data is passed without any change
            filteredData = new double[data.Length];
            // Copying first means samples outside any blink pass through unchanged.
            Array.Copy(data, filteredData, data.Length);
            blinkCounter = 0;
            blinkIndices.Clear();

            // Called once per block with fixed arguments before the real samples; its return value
            // is discarded.
            blinkDetector.Detect(0, 200, 1);

            //blinkDetector.Detect requires an input between -32768 and 32767
            for (int i = 0; i < data.Length; i++)
            {
                // The code treats a nonzero result as marking sample i as the last sample of a
                // blink, whose extent is read from blinkStart and blinkEnd.
                if (blinkDetector.Detect(poorSignal, (short)data[i], 1) != 0)
                {
                    if (blinkDetector.blinkStart < blinkDetector.blinkEnd)
                    {
                        // The span holds blinkEnd-blinkStart samples ending at the current index,
                        // e.g. counter 100, start 40, end 70 gives lower 71 and upper 100; a span
                        // reaching back before this block is clamped to 0.
                        if (blinkCounter - (blinkDetector.blinkEnd - blinkDetector.blinkStart - 1) < 0)
                        {
                            blinkIndices.Add(0);
                        }
                        else
                        {
                            blinkIndices.Add(blinkCounter - (blinkDetector.blinkEnd - blinkDetector.blinkStart - 1));
                        }

                        blinkIndices.Add(blinkCounter);
                    }
                    else
                    {
                        // When blinkStart is not below blinkEnd, the span wraps the 512-sample
                        // history and holds blinkEnd + 512 - blinkStart samples, clamped as above.
                        blinkIndices.Add(Math.Max(0, blinkCounter - (blinkDetector.blinkEnd + 512 - blinkDetector.blinkStart - 1)));
                        blinkIndices.Add(blinkCounter);
                    }
                }
                blinkCounter++;
            }
            
            //SG filtering begins here
            for (int i = 0; i < (blinkIndices.Count / 2); i++)
            {
                lower = blinkIndices[i * 2];
                upper = blinkIndices[i * 2 + 1];

                degree = 5;
                // Integer division: fs 512 gives 122, which becomes 123 after the odd bump; fs 256
                // gives 61; any rate below 256 gives 0, which is bumped to 1.
                windowLength = 61 * (fs / 256);
               
                //WindowLength should be odd number!
                if (windowLength % 2 == 0)
                {
                    windowLength++;
                }

                //if the blink is too short
                if ((upper - lower) < windowLength)
                {
                    // Integer division already floors, so for a non-negative span the branches
                    // below leave temp as it is; a span of 30 or 31 gives 15 and a window of 31.
                    temp = (upper - lower) / 2;
                    //round down if temp is a float,
                    if ((int)temp > temp)
                    {
                        temp = (int)temp - 1;
                    }
                    else if ((int)temp < temp)
                    {
                        temp = (int)temp;
                    }
                    //assign new window length to be the blink length
                    windowLength = (int)temp * 2 + 1;
                }
                //for filter order should be less than window length
                if (windowLength <= degree)
                {
                    // Keeps the degree below the window length so that AᵀA stays invertible; a
                    // window of 3 gives degree 2.
                    degree = windowLength - 1;
                }

                if (((lower == 0) || (upper == 0)) && (upper < (data.Length - 1)))
                {
                    // An edge at index 0 adds the sample after the blink, when the block has one,
                    // so copying from lower takes upper+2 samples.
                    blinkLength = (upper - lower) + 2;
                }
                else
                {
                    blinkLength = (upper - lower) + 1;
                }

                // Replaced below: the bridge runs from the sample just before the blink to the one
                // just after when those exist, otherwise from the blink's own edge sample, over
                // blinkLength points.
                slopeVector = new double[blinkLength];
                //fit straight line
                if (((lower > 0)) && (upper < (data.Length - 1)))
                {
                    //slope vector starts at x[lower-1]
                    //and ends at x[upper +1]
                    slopeVector = linspace(data[lower - 1], data[upper + 1], blinkLength);
                    
                }
                else if ((lower == 0) && (upper < (data.Length - 1)))
                {
                    //slope vector starts at x[lower]
                    //and ends at x[upper +1]
                    slopeVector = linspace(data[lower], data[upper + 1], blinkLength);

                }
                else if ((lower > 0) && (upper == (data.Length - 1)))
                {
                    //slope vector starts at x[lower-1]
                    //and ends at x[upper]
                    slopeVector = linspace(data[lower - 1], data[upper], blinkLength);
                }
                else
                {
                    //slope vector starts at x[lower]
                    //and ends at x[upper]
                    slopeVector = linspace(data[lower], data[upper], blinkLength);
                }

                //window length must be odd
                if (windowLength % 2 == 0)
                {
                    windowLength++;
                }
                
                sgFilteredData = new double[blinkLength];
                // Array.Copy throws if lower + blinkLength exceeds data.Length; the shortening
                // above keeps blinkLength at least windowLength, which SGFilter needs.
                Array.Copy(data, lower, sgFilteredData, 0, blinkLength);
                //filter the given region
                sgFilteredData = sgFilter.filterData(sgFilteredData, windowLength, degree);

                for (int j = 0; j < sgFilteredData.Length; j++)
                {
                    //restore the original signal
                    filteredData[lower + j] = data[lower + j] - sgFilteredData[j] + slopeVector[j];
                }
            }
            
            // Pairs are processed in list order and each reads the original data, so an
            // overlapping later pair overwrites an earlier one's output.
            return filteredData;
        }

        //generates a vector which connects two points with a straight line
        private double[] linspace(double first, double last, int vectorLength)
        {
            double[] res = new double[vectorLength];

            // With vectorLength 1 the loop never runs, so delta is unused. For example, 10 to 40
            // over 4 points gives 10, 20, 30, 40; because the values are built by repeated
            // addition, the last one can differ slightly from last.
            double delta = (last - first) / (vectorLength - 1);

            res[0] = first;
            for (int i = 1; i < vectorLength; i++)
            {
                res[i] = res[i - 1] + delta;
            }

            return res;
        }
    }

    //basic FFT algorithm
    //double[] input1: real input
    //double[] input2: imaginary input
    //int dir: specifies direction
    //output:
    //the returned FFTResult contains the real and imaginary results of FFT
    public class FFT
    {
        /// <summary>
        /// Real and imaginary working arrays, allocated anew on every call and passed to FFTResult.
        /// </summary>
        private double[] x;
        private double[] y;

        public FFTResult calculateFFT(double[] input1, double[] input2, int dir, int fftLength)
        {
            //copy to "main" arrays with predefined FFT length
            x = new double[fftLength];
            y = new double[fftLength];

            // Longer inputs are truncated and shorter ones are zero-padded to fftLength.
            Array.Copy(input1, 0, x, 0, Math.Min(input1.Length, fftLength));
            Array.Copy(input2, 0, y, 0, Math.Min(input2.Length, fftLength));


            int m;
            int n, i, i1, j, k, i2, l, l1, l2;
            double c1, c2, tx, ty, t1, t2, u1, u2, z;
            // m is log2 of the length, floored via floating point; a length that is not a power of
            // two uses only its first 2^m entries, e.g. 1000 gives n 512.
            m = (int)(Math.Log(x.Length) / Math.Log(2));
            n = 1;
            for (i = 0; i < m; i++)
            {
                n *= 2;
            }
            /* * Do the bit reversal * */
            l2 = n >> 1;
            // i2 tracks the bit-reversed value of i; swapping only when i < i2 exchanges each pair
            // once.
            i2 = 0;
            for (i = 0; i < n - 1; i++)
            {
                if (i < i2)
                {
                    tx = x[i];
                    ty = y[i];
                    x[i] = x[i2];
                    y[i] = y[i2];
                    x[i2] = tx;
                    y[i2] = ty;
                }
                k = l2;
                // Reversed increment: clears leading ones from the top bit down, then sets the
                // next zero; for n=8, i2 runs 0, 4, 2, 6, 1.
                for (; k <= i2; i2 -= k, k >>= 1) ;
                i2 += k;
            }

            /** Do the FFT itself **/
            c1 = -1.0;
            // (c1,c2) are the cosine and sine of the twiddle step, starting at angle pi for the
            // first stage of 2-point butterflies.
            c2 = 0.0;
            l2 = 1;
            for (l = 0; l < m; l++)
            {
                l1 = l2;
                l2 <<= 1;

                u1 = 1.0;
                u2 = 0.0;
                for (j = 0; j < l1; j++)
                {
                    for (i = j; i < n; i += l2)
                    {
                        // Butterfly: t is the odd element times the twiddle u, and the pair
                        // becomes even + t and even - t.
                        i1 = i + l1;
                        t1 = u1 * x[i1] - u2 * y[i1];
                        t2 = u1 * y[i1] + u2 * x[i1];
                        x[i1] = x[i] - t1;
                        y[i1] = y[i] - t2;
                        x[i] += t1;
                        y[i] += t2;
                    }
                    // Rotates u by the stage's step angle for the next offset j.
                    z = u1 * c1 - u2 * c2;
                    u2 = u1 * c2 + u2 * c1;
                    u1 = z;
                }
                // Half-angle formulas halve the step for the next, twice-as-wide stage; dir 1
                // negates the sine, giving the negative-exponent forward transform, while any
                // other dir keeps the positive sign.
                c2 = Math.Sqrt((1.0 - c1) / 2.0);
                if (dir == 1)
                    c2 = -c2;
                c1 = Math.Sqrt((1.0 + c1) / 2.0);
            }
            /** Scaling for inverse transform * */
            if (dir == -1)
            {
                // Only dir -1 divides by n, so an inverse applied after a forward transform
                // recovers the input.
                for (i = 0; i < n; i++)
                {
                    x[i] /= n;
                    y[i] /= n;
                }
            }

            return new FFTResult(x, y);
        }
    }
}
