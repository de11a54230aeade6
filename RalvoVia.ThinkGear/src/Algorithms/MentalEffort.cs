/*
 * Estimates mental effort from raw samples with a linear model on log-scaled features, then
 * summarises series of effort and familiarity indexes. CalculateMentalEffort uses the same
 * preprocessing, feature extraction and vector layout as the familiarity calculation. It takes
 * log10 of every feature before weighting three of them, and new_CalculateMentalEffort does the
 * same to a ready-made vector. The static helpers work on sequences of index values: total effort
 * by the trapezoid rule, variability as a coefficient of variation, and a per-point efficiency
 * from min-max normalised effort and familiarity. The List overloads convert to arrays and
 * delegate.
 */
namespace RalvoVia.ThinkGear.Algorithms
{
    using System;
    using System.Collections.Generic;

    public class MentalEffort
    {
        public static bool isProvisioned()
        {
            return true;
        }

        /// <summary>
        /// Requires at least 28672 samples, as in CalculateFamiliarity; the difference is the log10
        /// step and the three-feature model.
        /// </summary>
        public double CalculateMentalEffort(short[] input_raw_adc, TGsensorType device)
        {
            int samf = 512;
            int epochl = 2;
            int overl = 1;
            double[] th_coeff = new double[] { 11.845260043490633, -0.38135758180496701, 0.84948987436688797, 0.20420272229533401 };
            int[] featurenum = new int[] { 29, 15, 20 };
            int siglen = 56 * samf;
            double[] newsignal = new double[siglen];
            for (int t = 0; t < siglen; t++)
            {
                newsignal[t] = input_raw_adc[t];
            }
            TF_PREPROCESSING TF_preprocessing = new TF_PREPROCESSING();
            double[] sigrefree = TF_preprocessing.TF_preprocessing(newsignal, samf, device);
            TF_FEATUREEXTRACTION tf_featureextraction = new TF_FEATUREEXTRACTION();
            TF_FEATUREEXTRACTION.FeatureExtrationReturn featureExtrationReturn = tf_featureextraction.TF_featureextraction(sigrefree, samf, epochl, overl);
            double hjorth_activity = featureExtrationReturn.hjorth_activity;
            double hjorth_mobility = featureExtrationReturn.hjorth_mobility;
            double hjorth_complexity = featureExtrationReturn.hjorth_complexity;
            double[] bp_row_mean = featureExtrationReturn.bp_row_mean;
            double[] rbp_row_mean = featureExtrationReturn.rbp_row_mean;
            double[] bp_activity = featureExtrationReturn.bp_activity;
            double[] bp_mobility = featureExtrationReturn.bp_mobility;
            double[] bp_complexity = featureExtrationReturn.bp_complexity;
            int featureCount = bp_row_mean.Length + 1 + 1 + 1 + bp_activity.Length + bp_mobility.Length + bp_complexity.Length;
            double[] testin = new double[featureCount];
            int index = 0;
            for (int u = 0; u < bp_row_mean.Length; u++)
            {
                testin[index] = bp_row_mean[u];
                index++;
            }
            testin[index] = hjorth_activity;
            index++;
            testin[index] = hjorth_mobility;
            index++;
            testin[index] = hjorth_complexity;
            index++;
            for (int v = 0; v < bp_activity.Length; v++)
            {
                testin[index] = bp_activity[v];
                index++;
            }
            for (int w = 0; w < bp_mobility.Length; w++)
            {
                testin[index] = bp_mobility[w];
                index++;
            }
            for (int x = 0; x < bp_complexity.Length; x++)
            {
                testin[index] = bp_complexity[x];
                index++;
            }
            // Every entry is replaced by its base-10 logarithm before selection, so the
            // coefficients apply to log-scaled features, for example a band power of 100 becomes
            // 2.
            for (int y = 0; y < testin.Length; y++)
            {
                testin[y] = Math.Log10(testin[y]);
            }
            int featureIndex1 = featurenum[0] - 1;
            int featureIndex2 = featurenum[1] - 1;
            int featureIndex3 = featurenum[2] - 1;
            return th_coeff[0] + th_coeff[1] * testin[featureIndex1] + th_coeff[2] * testin[featureIndex2] + th_coeff[3] * testin[featureIndex3];
        }

        /// <summary>
        /// Overwrites the caller's x in place with log10 values, so the same array passed twice is
        /// logged twice. It needs at least 29 entries in the shared layout.
        /// </summary>
        public double new_CalculateMentalEffort(double[] x)
        {
            double[] th_coeff = new double[] { 11.845260043490633, -0.38135758180496701, 0.84948987436688797, 0.20420272229533401 };
            int[] featurenum = new int[] { 29, 15, 20 };
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = Math.Log10(x[i]);
            }
            int featureIndex1 = featurenum[0] - 1;
            int featureIndex2 = featurenum[1] - 1;
            int featureIndex3 = featurenum[2] - 1;
            return th_coeff[0] + th_coeff[1] * x[featureIndex1] + th_coeff[2] * x[featureIndex2] + th_coeff[3] * x[featureIndex3];
        }

        /// <summary>
        /// Integrates the index series with the trapezoid rule, using one sample every
        /// intervalInSeconds. For [2, 4, 6] at 10 s the result is (2+4)*10/2 + (4+6)*10/2 = 30 + 50
        /// = 80. Zero or one value gives 0.
        /// </summary>
        public static double GetTotalEffort(double[] indexes, double intervalInSeconds)
        {
            double total = 0.0;
            for (int i = 0; i < (indexes.Length - 1); i++)
            {
                total += ((indexes[i] + indexes[i + 1]) * intervalInSeconds) / 2.0;
            }
            return total;
        }

        /// <summary>
        /// Returns the sample standard deviation, with an n - 1 divisor, divided by the mean, that
        /// is a coefficient of variation. For [1, 2, 3] the mean is 2, the squared deviations sum
        /// to 2, and 2 / 2 = 1, so sqrt 1 / 2 = 0.5.
        /// </summary>
        public static double GetVariability(double[] indexes)
        {
            double sum = 0.0;
            for (int i = 0; i < indexes.Length; i++)
            {
                sum += indexes[i];
            }
            double mean = sum / indexes.Length;
            double squaredDeviationSum = 0.0;
            for (int j = 0; j < indexes.Length; j++)
            {
                squaredDeviationSum += Math.Pow(indexes[j] - mean, 2.0);
            }
            double d = squaredDeviationSum / (indexes.Length - 1);
            d = Math.Sqrt(d);
            return (d / mean);
        }

        /// <summary>
        /// Both arrays must have equal length, otherwise an Exception is thrown, and must be
        /// non-empty, because element 0 seeds each min and max.
        /// </summary>
        public static double[] GetPerformanceEfficiencyValues(double[] mentalEffortIndexes, double[] familiarityIndexes)
        {
            if (familiarityIndexes.Length != mentalEffortIndexes.Length)
            {
                throw new Exception("Error running the method \"getPerformanceEfficiencyValues\": mental effort and familiarity indices should be the same length");
            }
            double[] normalizedFamiliarity = new double[familiarityIndexes.Length];
            double[] normalizedEffort = new double[mentalEffortIndexes.Length];
            double minFamiliarity = familiarityIndexes[0];
            for (int j = 0; j < familiarityIndexes.Length; j++)
            {
                if (familiarityIndexes[j] < minFamiliarity)
                {
                    minFamiliarity = familiarityIndexes[j];
                }
            }
            double maxFamiliarity = familiarityIndexes[0];
            for (int k = 0; k < familiarityIndexes.Length; k++)
            {
                if (familiarityIndexes[k] > maxFamiliarity)
                {
                    maxFamiliarity = familiarityIndexes[k];
                }
            }
            double minEffort = mentalEffortIndexes[0];
            for (int m = 0; m < mentalEffortIndexes.Length; m++)
            {
                if (mentalEffortIndexes[m] < minEffort)
                {
                    minEffort = mentalEffortIndexes[m];
                }
            }
            double maxEffort = mentalEffortIndexes[0];
            for (int n = 0; n < mentalEffortIndexes.Length; n++)
            {
                if (mentalEffortIndexes[n] > maxEffort)
                {
                    maxEffort = mentalEffortIndexes[n];
                }
            }
            // Min-max scaling maps each series onto 0..1, where the lowest value becomes 0 and the
            // highest becomes 1.
            for (int i = 0; i < normalizedFamiliarity.Length; i++)
            {
                normalizedFamiliarity[i] = (familiarityIndexes[i] - minFamiliarity) / (maxFamiliarity - minFamiliarity);
            }
            for (int i = 0; i < normalizedEffort.Length; i++)
            {
                normalizedEffort[i] = (mentalEffortIndexes[i] - minEffort) / (maxEffort - minEffort);
            }
            double[] efficiency = new double[normalizedFamiliarity.Length];
            int weight = 1;
            for (int i = 0; i < efficiency.Length; i++)
            {
                // Low familiarity (0) with top effort (1) makes both the numerator and denominator
                // of the formula zero, so this pair is set to 0 explicitly instead of producing
                // NaN.
                if (normalizedFamiliarity[i] == 0.0 && normalizedEffort[i] == 1.0)
                {
                    efficiency[i] = 0.0;
                }
                else
                {
                    // With weight 1 this is 2F(1-E) / (F + (1-E)), a harmonic mean of familiarity
                    // and inverted effort. For F = 0.5 and E = 0.5 it gives 0.5; for F = 1 and E =
                    // 0 it gives 1.
                    efficiency[i] = (((1 + weight) * normalizedFamiliarity[i]) * (1.0 - normalizedEffort[i])) / ((weight * normalizedFamiliarity[i]) + (1.0 - normalizedEffort[i]));
                }
            }
            return efficiency;
        }

        public static double GetTotalEffort(List<double> indexes, double intervalInSeconds)
        {
            return GetTotalEffort(indexes.ToArray(), intervalInSeconds);
        }

        /// <summary>
        /// Without an interval, samples are taken to be 10 seconds apart.
        /// </summary>
        public static double GetTotalEffort(double[] indexes)
        {
            return GetTotalEffort(indexes, 10.0);
        }

        public static double GetTotalEffort(List<double> indexes)
        {
            return GetTotalEffort(indexes.ToArray());
        }

        public static double GetVariability(List<double> indexes)
        {
            return GetVariability(indexes.ToArray());
        }

        public static List<double> GetPerformanceEfficiencyValues(List<double> mentalEffortIndexes, List<double> familiarityIndexes)
        {
            return new List<double>(GetPerformanceEfficiencyValues(mentalEffortIndexes.ToArray(), familiarityIndexes.ToArray()));
        }
    }
}
