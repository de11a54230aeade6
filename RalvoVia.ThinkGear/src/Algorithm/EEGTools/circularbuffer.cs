/*
 * Keeps the last buffer_length integers in a fixed ring and overwrites the oldest on each add.
 * buffer_insert is the next write slot. Once the ring has filled, that slot also holds the oldest
 * value, so logical index 0 means oldest. The getters map a logical index to slot i +
 * buffer_insert, wrapping once. Before the ring fills, the unwritten zero slots read as the oldest
 * values.
 */
namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
    public class circularbuffer
    {
        public int buffer_length;
        public int[] buffer;
        private int buffer_insert;
        public circularbuffer(int n)
        {
            this.buffer_length = n;
            this.buffer = new int[n];
            this.buffer_insert = 0;
        }
        public void addvalue(int data)
        {
            this.buffer[this.buffer_insert] = data;
            this.buffer_insert++;
            if (this.buffer_insert == this.buffer_length)
            {
                this.buffer_insert = 0;
            }
        }
        public double[] getunfold()
        {
            double[] returnvals = new double[this.buffer_length];
            for (int i = this.buffer_insert; i < this.buffer_length; i++)
            {
                // Copies oldest to newest: with length 4 and buffer_insert 3, slots 3, 0, 1, 2 are
                // returned in that order.
                returnvals[i - this.buffer_insert] = this.buffer[i];
            }
            for (int j = 0; j < this.buffer_insert; j++)
            {
                returnvals[j + this.buffer_length - this.buffer_insert] = this.buffer[j];
            }
            return returnvals;
        }
        public int getindexdata(int i)
        {
            int stackindex;
            // Only one wrap is applied, so i must lie in 0..buffer_length-1.
            if (i + this.buffer_insert < this.buffer_length)
            {
                stackindex = i + this.buffer_insert;
            }
            else
            {
                stackindex = i - this.buffer_length + this.buffer_insert;
            }
            return this.buffer[stackindex];
        }
        /// <summary>
        /// Takes the value first and the logical index second.
        /// </summary>
        public void setindexdata(int x, int i)
        {
            int stackindex;
            if (i + this.buffer_insert < this.buffer_length)
            {
                stackindex = i + this.buffer_insert;
            }
            else
            {
                stackindex = i - this.buffer_length + this.buffer_insert;
            }

            this.buffer[stackindex] = x;
        }

        public double[] getunfold(int start_index, int end_index)
        {
            // Both ends are inclusive: start 2 and end 5 return 4 values.
            double[] retdat = new double[end_index - start_index + 1];
            for (int i = start_index; i <= end_index; i++)
            {
                retdat[i - start_index] = this.getindexdata(i);
            }
            return retdat;
        }
    }
}
