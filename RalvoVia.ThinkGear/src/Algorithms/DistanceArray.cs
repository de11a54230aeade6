/*
 * Wraps a rectangular grid of doubles and computes summaries over it: a copied row, a submatrix
 * chosen by lists of row and column indices, the overall mean, the mean and median of the
 * off-diagonal cells, and per-row means. The median is handed to EkgEpoch, which sorts a copy of
 * the collected values. The summary loops are bounded by numRows and numCols, not by the allocated
 * size of array.
 */
namespace RalvoVia.ThinkGear.Algorithms
{
    public class DistanceArray
    {
        public double[,] array;
        /// <summary>
        /// Logical size read by the loops in getRow, mean, meanNoDiagonal, medianNoDiagonal and
        /// colMean; it must not exceed the dimensions of array.
        /// </summary>
        public int numRows;
        public int numCols;

        /// <summary>
        /// Allocates 30 by 30 but leaves numRows and numCols at 0, so the summary methods see an
        /// empty grid until those fields are set.
        /// </summary>
        public DistanceArray()
        {
            array = new double[30, 30];
        }

        public DistanceArray(int row, int col)
        {
            array = new double[row, col];
            numRows = row;
            numCols = col;
        }

        public double[] getRow(int row)
        {
            double[] r = new double[numCols];
            for (int i = 0; i < numCols; i ++)
            {
                r[i] = array[row, i];
            }
            
            return r;
        }

        /// <summary>
        /// Cell (i, j) of the result is this[indices1[i], indices2[j]]; e.g. indices1 {2, 0} with
        /// indices2 {1} gives a 2 by 1 grid holding this[2,1] then this[0,1]. Indices may repeat.
        /// </summary>
        public DistanceArray subArray(int[] indices1, int[] indices2)
        {
            DistanceArray a = new DistanceArray(indices1.Length, indices2.Length);

            for (int i = 0; i < indices1.Length; i++)
            {
                for (int j = 0; j < indices2.Length; j++)
                {
                    a.array[i,j] = this.array[indices1[i] ,indices2[j]];
                }
            }
            return a;
        }

        public double mean()
        {
            double avg = 0;
            for (int i = 0; i < numRows; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    avg = avg + this.array[i, j];
                }
            }
            return (avg / numRows / numCols);
        }

        /// <summary>
        /// Skips cells whose row equals their column; a 1 by 1 grid leaves count at 0, and 0.0 / 0
        /// gives NaN.
        /// </summary>
        public double meanNoDiagonal()
        {
            double avg = 0;
            int count = 0;
            for (int i = 0; i < numRows; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    if (i != j)
                    {
                        avg = avg + this.array[i, j];
                        count = count + 1;
                    }
                }
            }
            return (avg / count);
        }

        public double medianNoDiagonal()
        {
            // The off-diagonal count is rows times columns minus the shorter side, e.g. 3 by 4
            // gives 12 - 3 = 9, which is exactly how many cells the loop copies.
            EkgEpoch a = new EkgEpoch(numRows * numCols - System.Math.Min(numRows, numCols));
           int index = 0;
            for (int i = 0; i < numRows; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    if (i != j)
                    {
                        a.data[index] = this.array[i, j];
                        index = index + 1;
                    }
                }
            }
            return (a.median());
            
        }


        /// <summary>
        /// Entry i is the average of row i across its numCols columns, built by adding each cell
        /// already divided by numCols.
        /// </summary>
        public double[] colMean()
        {
            double[] avg = new double[numRows];
            for (int i = 0; i < numRows; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    avg[i] = avg[i]+ this.array[i, j]/(numCols);
                }
            }
            return (avg);
        }

    }
}
