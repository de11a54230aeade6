/*
 * Scores one recording as a familiarity index with a fixed linear model over five selected
 * features. CalculateFamiliarity copies the first 56 seconds of raw samples into doubles and runs
 * TF_PREPROCESSING and then TF_FEATUREEXTRACTION. It flattens the extracted features into one
 * vector and returns the intercept plus five weighted features. new_CalculateFamiliarity applies
 * the same coefficients and feature positions to a vector the caller has already built, so both
 * must keep that vector layout in step. isProvisioned always returns true.
 */
namespace RalvoVia.ThinkGear.Algorithms
{
    public class Familiarity
    {
        public static bool isProvisioned()
        {
            return true;
        }

        /// <summary>
        /// Needs at least 56 * 512 samples in input_raw_adc; any samples past that are ignored.
        /// device is passed to the preprocessing step only.
        /// </summary>
        public double CalculateFamiliarity(short[] input_raw_adc, TGsensorType device)
        {
            // Sampling rate in Hz, also passed as the rate to both preprocessing and feature
            // extraction; epochl and overl are handed to feature extraction unchanged.
            int samf = 512;
            int epochl = 2;
            int overl = 1;
            double[] th_coeff = new double[] { 4395.15617934498, -26293.30025130012, 24757.94323660191, 4254936656547.5933, -40377609470097.984, -7907.6475620890135 };
            int[] featurenum = new int[] { 25, 33, 17, 8, 27 };
            // 56 * 512 = 28672 samples; a shorter input array throws IndexOutOfRangeException in
            // the copy loop below.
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
            // Vector layout, in order: every bp_row_mean entry, then Hjorth activity, mobility and
            // complexity, then every bp_activity, bp_mobility and bp_complexity entry; featurenum
            // positions refer to this order.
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
            // featurenum holds 1-based positions, so subtracting one gives array indices, for
            // example 25 becomes testin[24].
            int featureIndex1 = featurenum[0] - 1;
            int featureIndex2 = featurenum[1] - 1;
            int featureIndex3 = featurenum[2] - 1;
            int featureIndex4 = featurenum[3] - 1;
            int featureIndex5 = featurenum[4] - 1;
            // Result is th_coeff[0] as intercept plus th_coeff[k] times the k-th selected feature,
            // for k from 1 to 5.
            return th_coeff[0] + th_coeff[1] * testin[featureIndex1] + th_coeff[2] * testin[featureIndex2] + th_coeff[3] * testin[featureIndex3] + th_coeff[4] * testin[featureIndex4] + th_coeff[5] * testin[featureIndex5];
        }

        /// <summary>
        /// x must already follow the layout built in CalculateFamiliarity and have at least 33
        /// entries, the largest position in featurenum; x is only read.
        /// </summary>
        public double new_CalculateFamiliarity(double[] x)
        {
            double[] th_coeff = new double[] { 4395.15617934498, -26293.30025130012, 24757.94323660191, 4254936656547.5933, -40377609470097.984, -7907.6475620890135 };
            int[] featurenum = new int[] { 25, 33, 17, 8, 27 };
            int featureIndex1 = featurenum[0] - 1;
            int featureIndex2 = featurenum[1] - 1;
            int featureIndex3 = featurenum[2] - 1;
            int featureIndex4 = featurenum[3] - 1;
            int featureIndex5 = featurenum[4] - 1;
            return th_coeff[0] + th_coeff[1] * x[featureIndex1] + th_coeff[2] * x[featureIndex2] + th_coeff[3] * x[featureIndex3] + th_coeff[4] * x[featureIndex4] + th_coeff[5] * x[featureIndex5];
        }
    }
}
