/*
 * Provides static numeric routines over plain double and int arrays and rectangular double[,]
 * matrices, in the style of MATLAB vector functions. The element-wise helpers return a new array
 * and leave their inputs unchanged. The matrix and vector products write into a result the caller
 * allocates, and return 1 on success or 0 when dimensions do not match; on a mismatch the result
 * is not written. MatrixInversion builds on CalcDeterminant, and both use GetMinor to copy a
 * submatrix into a reusable buffer. The statistics and regression helpers call sum, square,
 * multiply and Dotmultiply from here.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
    public class GeneralMathTool
    {
        /************************** PUBLIC AND PRIVATE METHODS *********************************/
        public static int[] sortIndices(double[] oriArray, double[] sortedArray)
        {
            // For each position in sortedArray, records the index in oriArray that the value came
            // from. It scans sortedArray for the first value equal to each original element that
            // no earlier element has taken, so repeated values fill their slots in order, and the
            // cost is quadratic in the length. Example: oriArray {3,1,2} with sortedArray
            // {1,2,3} gives j=0 → indices[2]=0, j=1 → indices[0]=1 and j=2 → indices[1]=2, so the
            // result is {1,2,0}. sortedArray must be at least as long as oriArray.
            int[] indices = new int[oriArray.Length];
            bool[] taken = new bool[oriArray.Length];
            for (int j = 0; j < oriArray.Length; j++)
            {
                for (int i = 0; i < oriArray.Length; i++)
                {
                    if (oriArray[j] == sortedArray[i] && !taken[i])
                    {
                        indices[i] = j;
                        taken[i] = true;
                        break;
                    }
                }
            }

            return indices;

        }//end of sortIndices

        /**
         * Returns a double[] array with
         * the same values as MATLAB's
         * linspace() method.  Includes the
         * argument values in the range.
         */
        public static double[] linspace(double a, double b, int len)
        {
            // A len of 0 returns an empty array.
            double[] outArray = new double[len];
            for (int p = 0; p < len; p++)
            {
                // The step is (b - a) / (len - 1), so the last element lands on b. For linspace(0,
                // 1, 5) the step is 0.25, giving 0, 0.25, 0.5, 0.75, 1. A finite step needs len of
                // at least 2.
                outArray[p] = a + (((b - a) / (len - 1)) * p);
            }
            return outArray;

        }//end of linspace

        /**
        * Returns an int[] array with
        * the same values as MATLAB's
        * linspace() method.  Includes the
        * argument values in the range.
        */
        public static int[] linspace(int a, int b, int len)
        {
            // Reuses the double version and rounds each value, so the gaps between the integers
            // can be uneven.
            double[] outArray = linspace((double)a, (double)b, len);
            int[] outIntArray = new int[outArray.Length];
            for (int i = 0; i < len; i++)
            {
                // Math.Round rounds halves to the nearest even number by default. So linspace(0,
                // 5, 3) gives 0, 2.5, 5 before rounding and 0, 2, 5 after.
                outIntArray[i] = (int)Math.Round(outArray[i]);
            }

            return outIntArray;

        } //end of linspace

        /***************************************************************************
        * Returns an array of those items in a that are not included in b.
        **************************************************************************/
        public static T[] setdiff<T>(T[] a, T[] b)
        {
            // For every element of a, flag_array holds its position in the sorted copy of b, or -1
            // when it is absent; only the sign is used later.
            int[] flag_array = new int[a.Length];

            T[] b_copy = new T[b.Length];

            // Sorting acts on a copy, so the caller's b keeps its order. Array.Sort needs T to be
            // comparable and throws otherwise.
            Array.Copy(b, b_copy, b.Length);

            int cnt = 0;
            Array.Sort(b_copy);
            for (int i = 0; i < a.Length; ++i)
            {
                // Array.IndexOf does a linear search using Equals, so each repeated item of a is
                // tested, and kept or dropped, on its own.
                flag_array[i] = Array.IndexOf(b_copy, a[i]);
                if (flag_array[i] > -1)
                    cnt++;
            }
            // The result is sized to exactly the surviving items. For a {1,2,3,2} and b {2}, cnt
            // is 2 and c is {1,3}, in a's original order.
            T[] c = new T[a.Length - cnt];
            int p = 0;
            for (int j = 0; j < a.Length; j++)
            {
                if (flag_array[j] < 0)
                    c[p++] = a[j];
            }
            return c;
        }
        /***********************************************************************
         * Calculation of Determinants using Recursion
         **********************************************************************/

        public static double CalcDeterminant(double[,] mat, int order)
        {
            // Recursion ends at a 1×1 matrix. order must be at least 1 and no larger than the
            // matrix, and only the top-left order×order block of mat is read.
            if (order == 1)
            {
                return mat[0, 0];
            }

            double determinant = 0;

            // One minor buffer serves every column at this level: GetMinor overwrites it
            // completely before each recursive call, and deeper calls allocate their own buffers.
            double[,] minor = new double[order - 1, order - 1];

            for (int i = 0; i < order; i++)
            {
                GetMinor(mat, minor, 0, i, order);
                // Laplace expansion along row 0 with alternating signs; for [[a,b],[c,d]] this
                // adds +a·d and then −b·c. The number of recursive calls grows factorially with
                // order.
                determinant += (i % 2 == 1 ? -1.0 : 1.0) * mat[0, i] * CalcDeterminant(minor, order - 1);
            }

            return determinant;
        }

        /******************************************************************************
         * Matrix Inversion
         *****************************************************************************/
        public static int MatrixInversion(double[,] A, double[,] A_inverse, int order)
        {
            // Both matrices must be exactly order×order; otherwise 0 is returned and A_inverse is
            // left as it was.
            if (A.GetLength(0) != order || A.GetLength(1) != order || A_inverse.GetLength(0) != order || A_inverse.GetLength(1) != order)
                return 0;

            // get the determinant of a
            double det = CalcDeterminant(A, order);

            // A determinant within 1e-21 of zero counts as singular and is reported with 0 before
            // anything is written.
            if (Math.Abs(det) <= 1e-21)
                return 0;

            // Keeping the reciprocal lets each cofactor be scaled with a single multiplication.
            det = 1.0 / det;

            // memory allocation
            double[,] minor = new double[order - 1, order - 1];

            for (int j = 0; j < order; j++)
            {
                for (int i = 0; i < order; i++)
                {
                    // get the co-factor (matrix) of A(j,i)
                    GetMinor(A, minor, j, i, order);

                    // Writing the cofactor of A(j,i) into A_inverse[i,j] transposes the cofactor
                    // matrix, giving the adjugate scaled by 1/det. For [[a,b],[c,d]] this yields
                    // [[d,−b],[−c,a]]/(ad−bc); a 1×1 matrix's minor is empty, with determinant 1.
                    A_inverse[i, j] = det * (order == 1 ? 1 : CalcDeterminant(minor, order - 1));

                    // The checkerboard sign (−1)^(i+j) turns a minor's determinant into a
                    // cofactor.
                    if ((i + j) % 2 == 1)
                    {
                        A_inverse[i, j] = -A_inverse[i, j];
                    }

                }
            }
            return 1;
        }

        /// <summary>
        /// Copies src without the given row and column into the top-left of dest, packing the
        /// remaining rows and columns together. dest needs at least order−1 rows and columns, and
        /// the return value is always 1.
        /// </summary>
        private static int GetMinor(double[,] src, double[,] dest, int row, int col, int order)
        {
            // indicate which col and row is being copied to dest
            int colCount = 0, rowCount = 0;

            for (int i = 0; i < order; i++)
            {
                if (i != row)
                {
                    // The column counter restarts for every kept row, while rowCount advances only
                    // when a row is actually copied.
                    colCount = 0;
                    for (int j = 0; j < order; j++)
                    {
                        // when j is not the element
                        if (j != col)
                        {
                            dest[rowCount, colCount] = src[i, j];
                            colCount++;
                        }
                    }
                    rowCount++;
                }
            }

            return 1;
        }

        /*********************************************************************
        * Return the norm of an array
        ****************************************************************************************/
        public static double norm_array(double[] w, int p)
        {
            // Raises each element's magnitude to the power p, sums the results, then takes the p-th
            // root; for w {3,4} and p 2 this is sqrt(25) = 5.
            double tmp_sum = 0;
            for (int i = 0; i < w.Length; i++)
            {
                tmp_sum = tmp_sum + Math.Pow(Math.Abs(w[i]), p);
            }
            return Math.Pow(tmp_sum, 1.0 / p);
        }

        /**********************************************************************
         * return the sum of the elements of an array
        *********************************************************************/
        public static double sum(double[] array)
        {
            // An empty array sums to 0.
            double total = 0;
            for (int i = 0; i < array.Length; i++)
            {
                total = total + array[i];
            }
            return total;

        }

        /**********************************************************************
         * return the sum of the elements of an array
        *********************************************************************/
        public static int sum(int[] array)
        {
            // Uses int arithmetic, so in the default unchecked context a total beyond int.MaxValue
            // wraps around.
            int total = 0;
            for (int i = 0; i < array.Length; i++)
            {
                total = total + array[i];
            }
            return total;

        }

        /************************************************************************
         * return the square of an array
        **************************************************************************/
        public static double[] square(double[] array)
        {
            double[] tmp = new double[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                // Returns a new array; the input is not modified.
                tmp[i] = Math.Pow(array[i], 2);
            }

            return tmp;
        }

        /************************************************************************
         * return the log with base e of an array
        **************************************************************************/
        public static double[] log(double[] array)
        {
            double[] tmp = new double[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                // Math.Log gives negative infinity for 0 and NaN for negative entries, and these
                // values pass through into the result.
                tmp[i] = Math.Log(array[i]);
            }

            return tmp;
        }

        /************************************************************************
         * return the log of an array with certain base
        **************************************************************************/
        public static double[] log(double[] array, double b)
        {
            double[] tmp = new double[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                // Math.Log(x, b) takes the base-b logarithm of each element; for example, base 2
                // turns 8 into 3.
                tmp[i] = Math.Log(array[i], b);
            }

            return tmp;
        }

        /**************************************************************************
         * This function is to implement convolve method for computing filter response
        ****************************************************************************/
        public static double[] convolve(double[] coeff1, double[] coeff2)
        {
            // Full linear convolution: there is one output entry per possible overlap, so the
            // length is coeff1.Length + coeff2.Length − 1.
            double[] conv = new double[coeff1.Length + coeff2.Length - 1];
            for (int m = 0; m < (coeff1.Length + coeff2.Length - 1); m++)
            {
                conv[m] = 0;
                // The bounds keep both coeff1[j] and coeff2[m − j] inside their arrays, so j runs
                // from max(0, m − (coeff2.Length − 1)) to min(m, coeff1.Length − 1). For {1,2}
                // convolved with {1,1,1} the sums are 1, 3, 3, 2.
                int lower_constraint = (m >= coeff2.Length - 1) ? m - (coeff2.Length - 1) : 0;
                int upper_constraint = (m > coeff1.Length - 1) ? coeff1.Length - 1 : m;
                for (int j = lower_constraint; j <= upper_constraint; j++)
                {
                    conv[m] = conv[m] + coeff1[j] * coeff2[m - j];

                }

            }
            return conv;
        }

        /**************************************************************************************************************************
         * This function implements the multiplication of a matrix of size m*n by a matrix of size n*p
         *************************************************************************************************************************/
        public static int multiply(double[,] array1, double[,] array2, double[,] result_array)
        {
            int m = array1.GetLength(0);
            int n = array1.GetLength(1);
            double tmp = 0;

            // array2 must have as many rows as array1 has columns, and result_array must be m×p.
            // Any mismatch returns 0 before anything is written.
            if (array2.GetLength(0) != n)
                return 0;
            int p = array2.GetLength(1);
            if (result_array.GetLength(0) != m || result_array.GetLength(1) != p)
                return 0;
            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    for (int k = 0; k < n; k++)
                    {
                        tmp = tmp + array1[i, k] * array2[k, j];
                    }
                    // tmp is reset after each cell, so the next dot product starts from zero.
                    result_array[i, j] = tmp;
                    tmp = 0;
                }
            }
            return 1;
        }

        /**************************************************************************************************************************
         * This function implements multiply two arrays a (double[n][p]) by b(double[p](In fact, it's double[p][1])). Result is a column vector (double[n][1])
         * Return 1. If successed. Return 0, if size not match
         *************************************************************************************************************************/
        public static int multiply(double[,] array2, double[] array1, double[] result_array)
        {
            // Here array2 is the n×p matrix and array1 is the length-p column vector.
            // result_array[i] is row i of array2 dotted with array1, so result_array must have n
            // entries.
            int m = array1.Length;
            int n = array2.GetLength(0);
            int p = array2.GetLength(1);
            double tmp = 0;
            if (p != m)
                return 0;
            else
            {
                if (n != result_array.Length)
                    return 0;
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < m; j++)
                    {
                        tmp = tmp + array1[j] * array2[i, j];
                    }
                    result_array[i] = tmp;
                    tmp = 0;
                }

                return 1;
            }

        }

        /**
         * Basic Matrix Multiply Function between a 1D array and a 2D array (1 x m) * (m x n) = (1 x n).
         */
        public static int multiply(double[] array1, double[,] array2, double[] result_array)
        {
            // Treats array1 as a 1×m row vector. array2 must have m rows and result_array one
            // entry per column of array2, with result_array[i] = Σ array1[j]·array2[j,i].
            int m = array1.Length;
            int n = array2.GetLength(0);
            int p = array2.GetLength(1);
            double tmp = 0;
            if (n != m)
                return 0;
            else
            {
                if (p != result_array.Length)
                    return 0;
                for (int i = 0; i < p; i++)
                {
                    for (int j = 0; j < m; j++)
                    {
                        tmp = tmp + array1[j] * array2[j, i];
                    }
                    result_array[i] = tmp;
                    tmp = 0;
                }

                return 1;
            }

        }

        /*****************************************************************************************************
         * This function to implement element-by-element multiply operator.
         * Requirements : the number of element should be the same.
        *****************************************************************************************************/
        public static int multiply(double[] array1, double[] array2, double[] multiplied)
        {
            // All three arrays must have the same length; otherwise 0 is returned and multiplied
            // is not written.
            if (array1.Length != array2.Length)
                return 0;
            else
            {
                if (multiplied.Length != array1.Length)
                    return 0;
                for (int i = 0; i < array1.Length; i++)
                {
                    multiplied[i] = array1[i] * array2[i];
                }

                return 1;

            }


        }

        /************************************************************************************************************************
         * This function calculates the matrix multiplication between a array1 (),also called as row vector here and array2 (row vector)(Requires 1d array)
         * P.S. if multiply(array1, array2), then array1' x array2
        ***********************************************************************************************************************/
        public static int multiply(double[] array1, double[] array2, double[,] result_array)
        {
            // Outer product: result_array[i,j] = array1[i]·array2[j], so the result must have
            // array1.Length rows and array2.Length columns. For {1,2} and {3,4,5} the rows are
            // 3,4,5 and 6,8,10.
            int m = array1.Length;
            int n = array2.Length;
            if (result_array.GetLength(0) != m || result_array.GetLength(1) != n)
                return 0;

            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    result_array[i, j] = array1[i] * array2[j];
                }
            }

            return 1;


        }

        /***************************************************************************************************************************
         * This function calculates the dot multiplication between two array(1D)
        *************************************************************************************************************************/
        public static double Dotmultiply(double[] array1, double[] array2)
        {
            // The loop runs over array1's length, so array2 must be at least that long; any extra
            // entries of array2 are ignored.
            double multiplied = 0;
            for (int i = 0; i < array1.Length; i++)
            {
                multiplied = multiplied + array1[i] * array2[i];
            }

            return multiplied;
        }
    }
}
