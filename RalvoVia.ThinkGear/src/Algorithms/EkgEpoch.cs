/*
 * Holds one sampled signal as a double array plus its length, and provides the numeric steps used
 * on it: statistics (sum, mean, median, std, max), transforms that each build and return a new
 * epoch (subtract, square, diff, smooth, detrend, subEpoch, sort), JSON conversion and full
 * convolution. Higher-level routines chain these: getLineNoiseAmplitude removes the mean and
 * convolves with 13-tap cosine and sine kernels, and find_heart_beats subtracts the median, takes
 * the first difference and scores each local peak. Every constructor sizes data to
 * numberOfSamples, and most loops are bounded by numberOfSamples rather than data.Length.
 */
using System;
using Jayrock.Json;

namespace RalvoVia.ThinkGear.Algorithms
{
    public class EkgEpoch
    {
        
        public int numberOfSamples;
        public double[] data;
       

        public EkgEpoch(int numSamples)
        {
            this.numberOfSamples = numSamples;

            data = new double[numberOfSamples];

        }

        /// <summary>
        /// Copies the first numSamples values of data2, so data2 must hold at least that many or
        /// Array.Copy throws.
        /// </summary>
        public EkgEpoch(int numSamples, double[] data2)
        {
            this.numberOfSamples = numSamples;

            data = new double[numberOfSamples];

            Array.Copy(data2, 0, data, 0, numberOfSamples);

        }

        public EkgEpoch(double[] data2)
        {
            this.numberOfSamples = data2.Length;

            data = new double[numberOfSamples];

            Array.Copy(data2, 0, data, 0, numberOfSamples);

        }

        /// <summary>
        /// Deep copy: the new epoch gets its own array, unlike clone() below, which shares it.
        /// </summary>
        public EkgEpoch(EkgEpoch ekg)
        {
            this.numberOfSamples = ekg.numberOfSamples;

            data = new double[numberOfSamples];

            Array.Copy(ekg.data, 0, data, 0, numberOfSamples);

        }

        /// <summary>
        /// If GetDouble throws JsonException, the message is printed and that element and every
        /// later one stay 0; exceptions of other types propagate.
        /// </summary>
        public EkgEpoch(JsonArray array)
        {
            this.numberOfSamples = array.Length;

            this.data = new double[numberOfSamples];

            try
            {
                for (int i = 0; i < numberOfSamples; i++)
                {
                    this.data[i] = array.GetDouble(i);
                }
            }
            catch (JsonException e)
            {
                Console.WriteLine("EkgEpoch JSON exception: " + e.Message);
            }

        }

        /// <summary>
        /// A value whose Put throws JsonException is printed and left out, so the result can be
        /// shorter than data.
        /// </summary>
        public JsonArray toJSONArray()
        {
            JsonArray array = new JsonArray();

            foreach (double value in this.data)
            {
                try
                {
                    array.Put(value);
                }
                catch (JsonException e)
                {
                        Console.WriteLine("toJSONArray exception: " + e.Message);
                }
            }
            return array;

        }

        /// <summary>
        /// Full linear convolution with output length n + m - 1; e.g. {1, 2} with {1, 1} gives {1,
        /// 3, 2}.
        /// </summary>
        public static double[] convolve(double[] array1, double[] array2)
        {
            double[] array3 = new double[array1.Length + array2.Length - 1];

            for (int i = 0; i < array2.Length; i++)
            {
                for (int j = 0; j < array1.Length; j++)
                {
                    array3[i + j] = array3[i + j] + array2[i] * array1[j];
                }
            }

            return array3;
        }

        /// <summary>
        /// Tests whether any sample in a range chosen from peakIndex exceeds the value at the
        /// midpoint halfWindow = Length / 2. With Length 10, peakIndex 1 scans indices 0 to 2 and
        /// peakIndex 7 scans 6 to 9.
        /// </summary>
        public Boolean detectHighTail(int peakIndex)
        {
            Boolean detected = false;

            int distToBeg = peakIndex + 1;

            int halfWindow = this.data.Length / 2;

          
            if ((peakIndex + 1 < halfWindow))
            {
                if (this.exceedValue(this.data[halfWindow], 0, (halfWindow - distToBeg)))
                {
                    detected = true;
                }

            }
            else
            {
                // (halfWindow - (2 * halfWindow - distToBeg)) simplifies to peakIndex + 1 -
                // halfWindow, so the scan starts at Length + halfWindow - peakIndex - 2 and runs
                // to the end.
                if (this.exceedValue(this.data[halfWindow], this.data.Length - (halfWindow - (2 * halfWindow - distToBeg)) - 1, this.data.Length))
                {
                    detected = true;
                }
            }

            return detected;
        }


        /// <summary>
        /// Sums, over every output position of two convolutions, the magnitude sqrt(c^2 + s^2) of
        /// the mean-removed signal filtered by a cosine and a sine kernel; the total grows with
        /// both the epoch length and the strength of the component matching the kernels.
        /// </summary>
        public double getLineNoiseAmplitude()
        {
            EkgEpoch e = this.subtract(this.mean());

            int NLN = 13;  // number of coefficients to use in line noise removal

            double[] ampCos = new double[NLN];
            double[] ampSin = new double[NLN];

            for (int index = 0; index < NLN; index++)
            {
                // The argument 2 * fcoeff equals 4 * pi * index / 13, so across the 13 taps each
                // kernel completes two full cycles.
                double fcoeff = (2 * index * Math.PI / NLN);
                ampCos[index] = Math.Cos(2 * fcoeff);
                ampSin[index] = Math.Sin(2 * fcoeff);
            }

            // Each output has Length + 12 entries, including the partial overlaps at both ends.
            double[] ampCosPow = convolve(e.data, ampCos);
            double[] ampSinPow = convolve(e.data, ampSin);

            double totalAmplitude = 0;

            for (int k = 0; k < ampCosPow.Length; k++)
            {
                totalAmplitude += Math.Sqrt((ampCosPow[k] * ampCosPow[k] + ampSinPow[k] * ampSinPow[k]));
            }

            return totalAmplitude;
        }



        /// <summary>
        /// Element-wise difference over this epoch's length; ekg must have at least as many
        /// samples.
        /// </summary>
        public EkgEpoch subtract(EkgEpoch ekg)
        {
            EkgEpoch newEpoch = new EkgEpoch(this.numberOfSamples);

            for (int i = 0; i < this.numberOfSamples; i++)
            {
                newEpoch.data[i] = this.data[i] - ekg.data[i];
            }

            return newEpoch;
        }

        /// <summary>
        /// Half-open range: copies indices beg to end - 1, so subEpoch(2, 5) has 3 samples.
        /// </summary>
        public EkgEpoch subEpoch(int beg, int end)
        {
            EkgEpoch epoch = new EkgEpoch(end - beg); 

            for (int i = beg; i < end; i++)
            {
                epoch.data[i - beg] = this.data[i];
            }
            return epoch;
        }

        /// <summary>
        /// Both ranges are half-open as in subEpoch, e.g. (0, 2, 5, 7) gives data[0], data[1],
        /// data[5], data[6].
        /// </summary>
        public EkgEpoch subEpoch2(int beg1, int end1, int beg2, int end2)
        // take [beg1 end1] ++ [beg2 end2] (where ++ is concatenation)
        {
            EkgEpoch epoch = new EkgEpoch(end1-beg1 + end2-beg2);

            int index = 0;
            for (int i = beg1; i < end1; i++)
            {
                epoch.data[index] = this.data[i];
                index = index + 1;
            }
                for (int i = beg2; i < end2; i++)
                {
                    epoch.data[index] = this.data[i];
                    index = index + 1;
                }
            return epoch;
        }
    
        public EkgEpoch square()
        {
            EkgEpoch newEpoch = new EkgEpoch(this.numberOfSamples);

            for (int i = 0; i < this.numberOfSamples; i++)
            {
                newEpoch.data[i] = this.data[i]*this.data[i];
            }

            return newEpoch;
        }

        public EkgEpoch subtract(double val)
        {
            EkgEpoch newEpoch = new EkgEpoch(this.numberOfSamples);

            for (int i = 0; i < this.numberOfSamples; i++)
            {
                newEpoch.data[i] = this.data[i] - val;
            }

            return newEpoch;
        }

        /// <summary>
        /// The result is one sample shorter, element i being data[i + 1] - data[i]; e.g. {1, 4, 6}
        /// gives {3, 2}.
        /// </summary>
        public EkgEpoch diff()
        {
            EkgEpoch newEpoch = new EkgEpoch(this.numberOfSamples - 1);

            for (int i = 0; i < newEpoch.numberOfSamples; i++)
            {
                newEpoch.data[i] = this.data[i + 1] - this.data[i];
            }

            return newEpoch;
        }

        public Boolean exceedValue(double highVal, int beg, int end)
        {
            // return true if any value between indices beg and end of this EkgEpoch exceeds highVal
            for (int i = beg; i < end; i++)
            {
                // Strictly greater: a sample equal to highVal does not count, and index end itself
                // is not checked.
                if (this.data[i] > highVal)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Centered moving average: each output averages data[i - dist] to data[i + dist], where
        /// dist shrinks near the ends so the window stays inside the array.
        /// </summary>
        public EkgEpoch smooth(int len)
        {
            // smooth all entries of input vector
            // matlab code is smooth(::,[],'moving') with default setting of 
            // window length of 5. possible window lengths centered at current data
            // sample are 1,3,5,7,... and are truncated at the ends of the array

            EkgEpoch newEpoch = new EkgEpoch(this.numberOfSamples);

            // Even lengths drop by one, e.g. 4 becomes 3; the floor test holds exactly when len /
            // 2.0 is a whole number.
            if (Math.Floor(len / 2.0 + 0.5) == len / 2.0) len--; //  force "len" to be odd
            for (int i = 0; i < newEpoch.numberOfSamples; i++)
            {
                // E.g. len 5 on 10 samples: i = 0 gives dist 0 (the sample itself), i = 1 gives
                // dist 1 (3 points), i = 5 gives dist 2 (5 points) and i = 9 gives dist 0.
                int dist = Math.Min(Math.Min(i, len / 2), newEpoch.numberOfSamples - i - 1);
                int nPoints = 2 * dist + 1;
                for (int j = -dist; j < dist + 1; j++)
                {
                    newEpoch.data[i] = newEpoch.data[i] + this.data[i + j];
                }
                newEpoch.data[i] = newEpoch.data[i] / nPoints;
            }
            return newEpoch;
        }

        /// <summary>
        /// An empty epoch gives 0.0 / 0, which is NaN.
        /// </summary>
        public double mean()
        {
            return (this.sum() / this.numberOfSamples);
        }

        public double sum()
        {
            double sum = 0;
            for (int i = 0; i < this.numberOfSamples; i++)
            {
                sum = sum + this.data[i];
            }
            return sum;
        }

        /// <summary>
        /// Reads data[0] before looping, so the epoch needs at least one sample.
        /// </summary>
        public double max()
        {
            double maxVal = this.data[0];

            for (int i = 0; i < this.numberOfSamples; i++)
            {
                if (this.data[i] > maxVal)
                {
                    maxVal = this.data[i];
                }
            }

            return maxVal;
        }

        /// <summary>
        /// Sorts a copy, leaving data untouched. An odd count takes the middle element (5 samples:
        /// index 2); an even count averages the two middle ones (4 samples: indices 1 and 2).
        /// </summary>
        public double median()
        {
            double[] copy = new double[numberOfSamples];
            
            for (int i = 0; i < numberOfSamples; i++)
            {
                copy[i] = data[i];
            }
           
            Array.Sort(copy);

            if (Math.Floor(numberOfSamples / 2.0) * 2.0 == numberOfSamples)
           {
                return ((copy[(int)Math.Ceiling(numberOfSamples / 2.0) - 1] + copy[(int)Math.Ceiling(numberOfSamples / 2.0)]) / 2.0);
            }
           else
           {
                return ((copy[(int)Math.Floor(numberOfSamples / 2.0)]));
           }
        }

        /// <summary>
        /// MemberwiseClone copies the field references, so the clone and this epoch share one data
        /// array and writes through either show in both.
        /// </summary>
        public EkgEpoch clone() // shallow copy only
        {
            try
            {
                return (EkgEpoch)this.MemberwiseClone();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception at clone(): " + e.Message);
                return null; // should never be here
            }


        }

        public EkgEpoch sort() // returns a sorted EkgEpoch (sorts the copy, doesn't affect this EkgEpoch)
        {
            EkgEpoch copy = new EkgEpoch(this);

            Array.Sort(copy.data);

            return copy;
        }

 
        /// <summary>
        /// sorted[j] becomes the original index of the j-th value of sortedArray: data {3, 1, 2}
        /// with sortedArray {1, 2, 3} gives {1, 2, 0}. Takes n squared comparisons, and a slot that
        /// no value matches keeps 0.
        /// </summary>
        public int[] sortIndices(EkgEpoch sortedArray) // returns int array of sorted indices.  Two equal x
        // values take the two equal sorted slots in order.
        {
            int[] sorted = new int[this.numberOfSamples];
            bool[] taken = new bool[this.numberOfSamples];
            
            for (int i = 0; i < this.numberOfSamples; i++)
            {
                for (int j = 0; j < this.numberOfSamples; j++)
                {
                    if (this.data[i]== sortedArray.data[j] && !taken[j])
                    {
                        sorted[j] = i;
                        taken[j] = true;
                        break; // unneeded extra checks of array
                    }
                }
            }

            return sorted;
        }

        /// <summary>
        /// Sample standard deviation with divisor n - 1; a single sample gives 0.0 / 0, which is
        /// NaN.
        /// </summary>
        public double std()
        {
            double diffSum = 0;

            double mean = this.mean();

            for (int i = 0; i < numberOfSamples; i++)
            {
                diffSum = diffSum + (data[i] - mean) * (data[i] - mean);
            }

            return (Math.Sqrt(diffSum / (numberOfSamples - 1)));
        }

        /// <summary>
        /// Returns the index, within this epoch, of the most prominent local peak after median
        /// removal, or -1 when none passes the threshold tests. The magnitude of peakRange[0] is
        /// the look-back distance and peakRange[1] is the look-ahead distance.
        /// </summary>
        public int find_heart_beats(int[] peakRange, double peakThreshold)
                //    peakRange[1] and peakThreshold must be positive
        {
            int cDLeft = Math.Abs(peakRange[0]);
            int cDRight = peakRange[1];

            EkgEpoch de = this.subtract(this.median());

            EkgEpoch d = de.diff();

            int index = 0;
            double max = 0;

            // Starting at cDLeft keeps i - cDLeft in range, and stopping before d.numberOfSamples
            // - cDRight keeps i + 1 + cDRight below the sample count; cDLeft must be at least 1
            // because d[i - 1] is read.
            for (int i = cDLeft; i < d.numberOfSamples - cDRight; i++)
            {
                // d[i - 1] > 0 and d[i] < 0 mean de[i] is higher than both neighbours, a strict
                // local maximum.
                if (d.data[i - 1] > 0 & d.data[i] < 0)
                {
                    // Score is the rise from cDLeft samples earlier plus the drop to cDRight
                    // samples later; sample i + 1 is scored the same way, and whichever beats the
                    // running max becomes the candidate.
                    double potentialMax1 = (de.data[i] - de.data[i - cDLeft]) + (de.data[i] - de.data[i + cDRight]);
                    double potentialMax2 = (de.data[i + 1] - de.data[(i + 1) - cDLeft]) + (de.data[i + 1] - de.data[(i + 1) + cDRight]);
                    
                    if (potentialMax1 > max)
                    {
                        max = potentialMax1;
                        index = i;
                    }

                    if (potentialMax2 > max)
                    {
                        max = potentialMax2;
                        index = i + 1;
                    }
                }
            }

            // max starts at 0, so with a positive threshold an epoch without any local peak
            // returns -1.
            if (max < peakThreshold)
            {
                return -1;
            }
            else
            {
                // Each side must also clear its own share: a left rise of at least peakThreshold /
                // 2.8 and a right drop of at least peakThreshold / 2. E.g. threshold 100 needs a
                // total score of 100, a left rise of about 35.7 and a right drop of 50.
                if ((de.data[index] - de.data[index - cDLeft] < (peakThreshold / 2.8)) || (de.data[index] - de.data[index + cDRight] < (peakThreshold / 2)))
                {
                    return -1;
                }


                return index;
            }
        }


        /// <summary>
        /// Fits the least-squares line a + b * x to the samples against x = 0 to n - 1 and returns
        /// the residuals. E.g. {1, 3, 5} fits slope 2 and intercept 1, giving {0, 0, 0}; a single
        /// sample has zero x spread, which makes the slope NaN.
        /// </summary>
        public EkgEpoch detrend()
        {
            
            double[] arrayIn = data;
            
            double[] xInput = new double[numberOfSamples];
            // Find regression constants   a + bx
            
            //  0 1 2 3 4 5 6 7 8 ... numberOfSamples
            
            int L = numberOfSamples;
            double sdx = 0;
            double sdy = 0;
            double sdxx = 0;
                      
            for (int i = 0; i < L; i++)
            {
                xInput[i] = i;
                sdx = sdx + xInput[i];
                sdxx = sdxx + xInput[i]*xInput[i];
                sdy = sdy + arrayIn[i];
            }
            
            double meanX = sdx/(double)L;
            double meanY = sdy/(double)L;
            
            double sdxxTemp = 0;
            double sdyyTemp = 0;
            double sdxyTemp = 0;
            
            for (int i = 0; i < L; i++)
            {
                sdxxTemp = sdxxTemp + (xInput[i] - meanX)*(xInput[i] - meanX);
                sdyyTemp = sdyyTemp + (arrayIn[i] - meanY)*(arrayIn[i] - meanY);
                sdxyTemp = sdxyTemp + (xInput[i] - meanX)*(arrayIn[i] - meanY);
            }
            
            double slope = sdxyTemp/sdxxTemp;
            
            double intercept = meanY - slope*meanX;

            EkgEpoch epoch = new EkgEpoch(numberOfSamples);

            for (int j = 0; j < epoch.numberOfSamples; j++)
            {
                epoch.data[j] = data[j] - intercept - slope*j;
            }

            return epoch;

        }      

    }
}
