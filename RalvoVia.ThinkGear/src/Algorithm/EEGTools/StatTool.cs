/*
 * Computes descriptive statistics and information measures over double arrays, using
 * GeneralMathTool for sums, squares and dot products. ArithmeticMean feeds Variance, and both feed
 * TrimMean and pearsoncorr. entropy first bins the data with histgram, then treats the bin counts
 * as probabilities. Every method except median leaves the caller's array unchanged; median sorts
 * its input in place.
 */
using System;

namespace RalvoVia.ThinkGear.Algorithm.EEGTools
{
    public static class StatTool
    {
        /**
        * This method returns the variance of an array of doubles.
        * Formula is stated as http://en.wikipedia.org/wiki/Variance
        */
        public static double Variance(double[] data)
        {
            int i;
            double variance;
            // squaredNumbers holds (x − mean)² for each element.
            double[] squaredNumbers = new double[data.Length];
            double mean = ArithmeticMean(data);
            for (i = 0; i < data.Length; i++)
            {
                // Get the difference of each number from the mean,
                // and square them
                squaredNumbers[i] = Math.Pow(data[i] - mean, 2);
            }
            // Calculate variance (special case: variance of N-1 = population divided by (N-1))
            variance = data.Length * ArithmeticMean(squaredNumbers) / (data.Length - 1);
            // Multiplying the mean of the squared deviations by n and dividing by n − 1 gives the
            // sample variance. For {1,2,3} the mean is 2, the squared deviations are {1,0,1}, and
            // 3·(2/3)/2 = 1. A single value gives 0/0, which is NaN.
            return variance;
        }

        /**
         * This method calculates the arithmetic mean of an array of doubles
         * Formula is stated as http://en.wikipedia.org/wiki/Arithmetic_mean
         */
        public static double ArithmeticMean(double[] data)
        {
            // An empty array gives 0/0, which is NaN.
            return GeneralMathTool.sum(data) / data.Length;
        }

        /**
         * Calculates the trimmean of a dataset, based on a zscore withtin a certain threshold
         * ex: zscorethreshold = 2.5 would calculate the mean of all x, where -2.5 < zscore(x) < 2.5
         */
        public static double TrimMean(double[] data, double zscorethreshold)
        {
            // Calculate the arithmetic mean of the data
            double arithmeticMean = ArithmeticMean(data);

            // Calculate the standard deviation of the data
            double standardDeviation = Math.Sqrt(Variance(data));

            // Initailize additional parameters for TrimMean

            // First track the count of the numbers in the group
            int count = 0;

            // Then track the total sum of the numbers in the group
            double sum = 0;

            // Cycle through each piece of data, and check if they're within the boundaries of the trimmed mean zscore (will ignore outliers)
            for (int i = 0; i < data.Length; i++)
            {
                // Both bounds are strict and use the sample standard deviation. For {1,2,3} with
                // threshold 1, the mean is 2 and the deviation is 1, so only values strictly
                // between 1 and 3 are kept and the result is 2.
                if (data[i] > arithmeticMean - zscorethreshold * standardDeviation && data[i] < arithmeticMean + zscorethreshold * standardDeviation)
                {
                    sum += data[i];
                    count++;
                }
            }
            // Divide the sum by the count to get the mean of the trimmed group
            sum /= count;

            // If no value falls inside the band, count is 0 and the result is NaN. This happens,
            // for example, when all values are equal and the deviation is 0.
            return sum;
        }

        /**
         * This method calculate the distribution of array elements with given bins in given range
         * It returns an array of int with the same size of num(total number) of bins.
         * 
         * Size of bins are equal each other.
        */
        public static int[] histgram(double[] data, int number_bin, double min, double max)
        {
            int[] prob = new int[number_bin];
            int index = 0;
            foreach (double elem in data)
            {
                // The range [min, max) is split into number_bin equal bins. With 4 bins over 0 to
                // 8, a value of 5 maps to floor(20/8) = 2.
                index = (int)Math.Floor((number_bin * (elem - min)) / (max - min)); // "minus" is to make each bin range equal to each other
                if (index < 0)
                    index = 0;
                // Values below min go into bin 0 and values at or above max into the last bin, so
                // every element is counted once and the counts sum to data.Length.
                if (index >= number_bin)  // in case of stupid mistakes
                    index = number_bin - 1;
                prob[index]++;

            }
            return prob;

        }

        /**
         * Overload with output W
         * 
         * W here is an array with size of input array data, NOT with size of number_bin
        */
        public static int[] histgram(double[] data, int number_bin, double min, double max, int[] W)
        {
            // Uses the same binning as the four-argument version and also records each element's
            // bin index in W.
            int[] prob = new int[number_bin];
            int index = 0;
            int loop_num = 0;
            foreach (double elem in data)
            {
                index = (int)Math.Floor((number_bin * (elem - min)) / (max - min)); // "minus" is to make each bin range equal to each other
                if (index < 0)
                    index = 0;
                if (index >= number_bin)  // in case of stupid mistakes
                    index = number_bin - 1;
                prob[index]++;
                // W needs room for at least data.Length entries; W[k] is the bin of the k-th
                // element.
                W[loop_num] = index;
                loop_num++;
            }
            return prob;
        }

        /**
        * This method is to calculate the information entropy
        * It calls StatTool.histgram() and GeneralMathTool.sum()
        * 
        * Size of bins are equal each other
        */
        public static double entropy(double[] data, int number_bin, double min, double max)
        {
            int[] prob = histgram(data, number_bin, min, max);
            // total equals data.Length, since every element lands in some bin.
            int total = GeneralMathTool.sum(prob);
            double entropyResult = 0;
            foreach (int count in prob)
            {
                // Empty bins are skipped because p·log2(p) tends to 0 as p tends to 0, whereas
                // Math.Log(0) is negative infinity. The result is in bits: 0 when one bin holds
                // everything, up to log2(number_bin) for equal counts. Counts {2,2} give 1.
                if (count > 0)
                    entropyResult += (double)count / (double)total * Math.Log((double)count / (double)total, 2);
            }
            entropyResult *= -1;
            return entropyResult;
        }

        /**
         * This method is to compute the entropy power
         * 
         * Normalized according to the method from MATLAB^TM
         * Note that it will use point when log_2(0)
         * 
         * Different from 'entropy'
        */
        public static double entropypower(double[] data)
        {
            // Each squared value divided by the total of the squares acts as a probability, so the
            // result is the base-2 entropy of each sample's share of the energy. {1,−1} gives
            // shares 0.5 and 0.5 and a result of 1.
            double[] square = GeneralMathTool.square(data);
            double sum = GeneralMathTool.sum(square);

            double entropyResult = 0;
            foreach (double elem in square)
            {
                // Zero samples are skipped for the same reason as empty bins in entropy.
                if (elem > 0)
                    entropyResult += elem / sum * Math.Log(elem / sum, 2);
            }
            entropyResult *= -1;
            return entropyResult;

        }


        /**
        * This method is to calculate the Pearson correlation coefficient between two aaray
        * Require: size shoult be the same.
        */
        public static double pearsoncorr(double[] x, double[] y)
        {
            // Subtracts n times the product of the two means from the sum of x·y, divides by the
            // square root of the product of the two sample variances, and then divides by n − 1. Both
            // arrays must be the same length, since Dotmultiply walks x.
            double pearsonCoef = ((GeneralMathTool.Dotmultiply(x, y) - x.Length * ArithmeticMean(x) * ArithmeticMean(y)) / (Math.Pow(Variance(x) * Variance(y), 0.5)));
            return pearsonCoef / (x.Length - 1);

        }

        public static double median(double[] data)
        {
            // Array.Sort reorders the caller's array in place, so callers see their data sorted
            // afterwards.
            Array.Sort(data);
            // Integer division happens before the conversion to double, so mid is already a whole
            // number. For {5,1,3,2}, sorted to {1,2,3,5}, mid is 2 and the median is (2+3)/2 =
            // 2.5. An empty array throws IndexOutOfRangeException.
            double mid = data.Length / 2;

            if (data.Length % 2 == 0)
                return (data[(int)mid - 1] + data[(int)mid]) / 2;
            else
                return data[(int)Math.Floor(mid)];
        }

    }
}
