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

        public double CalculateMentalEffort(short[] input_raw_adc, TGsensorType device)
        {
            int samf = 512;
            int epochl = 2;
            int overl = 1;
            double[] th_coeff = new double[] { 11.845260043490633, -0.38135758180496701, 0.84948987436688797, 0.20420272229533401 };
            int[] featurenum = new int[] { 0x1d, 15, 20 };
            int siglen = 0x38 * samf;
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
            int num8 = (((bp_row_mean.Length + 1) + 1) + 1) + bp_activity.Length;
            int num9 = num8 + bp_mobility.Length;
            int num10 = num9 + bp_complexity.Length;
            double[] testin = new double[num10];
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
            for (int y = 0; y < testin.Length; y++)
            {
                testin[y] = Math.Log10(testin[y]);
            }
            int num16 = featurenum[0] - 1;
            int num17 = featurenum[1] - 1;
            int num18 = featurenum[2] - 1;
            double num19 = ((th_coeff[0] + (th_coeff[1] * testin[num16])) + (th_coeff[2] * testin[num17])) + (th_coeff[3] * testin[num18]);
            return num19;
        }

        public double new_CalculateMentalEffort(double[] x)
        {
            double[] th_coeff = new double[] { 11.845260043490633, -0.38135758180496701, 0.84948987436688797, 0.20420272229533401 };
            int[] featurenum = new int[] { 0x1d, 15, 20 };
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = Math.Log10(x[i]);
            }
            int num = featurenum[0] - 1;
            int num2 = featurenum[1] - 1;
            int num3 = featurenum[2] - 1;
            double num4 = ((th_coeff[0] + (th_coeff[1] * x[num])) + (th_coeff[2] * x[num2])) + (th_coeff[3] * x[num3]);
            return num4;
        }

        public static double GetTotalEffort(double[] indexes, double intervalInSeconds)
        {
            double num = 0.0;
            for (int i = 0; i < (indexes.Length - 1); i++)
            {
                num += ((indexes[i] + indexes[i + 1]) * intervalInSeconds) / 2.0;
            }
            return num;
        }

        public static double GetVariability(double[] indexes)
        {
            double num = 0.0;
            for (int i = 0; i < indexes.Length; i++)
            {
                num += indexes[i];
            }
            double num2 = num / ((double)indexes.Length);
            double num3 = 0.0;
            for (int j = 0; j < indexes.Length; j++)
            {
                num3 += Math.Pow(indexes[j] - num2, 2.0);
            }
            double d = num3 / ((double)(indexes.Length - 1));
            d = Math.Sqrt(d);
            return (d / num2);
        }

        public static double[] GetPerformanceEfficiencyValues(double[] mentalEffortIndexes, double[] familiarityIndexes)
        {
            if (familiarityIndexes.Length != mentalEffortIndexes.Length)
            {
                throw new Exception("Error running the method \"getPerformanceEfficiencyValues\": mental effort and familiarity indices should be the same length");
            }
            double[] numArray = new double[familiarityIndexes.Length];
            double[] numArray2 = new double[mentalEffortIndexes.Length];
            double num = familiarityIndexes[0];
            for (int j = 0; j < familiarityIndexes.Length; j++)
            {
                if (familiarityIndexes[j] < num)
                {
                    num = familiarityIndexes[j];
                }
            }
            double num3 = familiarityIndexes[0];
            for (int k = 0; k < familiarityIndexes.Length; k++)
            {
                if (familiarityIndexes[k] > num3)
                {
                    num3 = familiarityIndexes[k];
                }
            }
            double num5 = mentalEffortIndexes[0];
            for (int m = 0; m < mentalEffortIndexes.Length; m++)
            {
                if (mentalEffortIndexes[m] < num5)
                {
                    num5 = mentalEffortIndexes[m];
                }
            }
            double num7 = mentalEffortIndexes[0];
            for (int n = 0; n < mentalEffortIndexes.Length; n++)
            {
                if (mentalEffortIndexes[n] > num7)
                {
                    num7 = mentalEffortIndexes[n];
                }
            }
            for (int num9 = 0; num9 < numArray.Length; num9++)
            {
                numArray[num9] = (familiarityIndexes[num9] - num) / (num3 - num);
            }
            for (int num10 = 0; num10 < numArray2.Length; num10++)
            {
                numArray2[num10] = (mentalEffortIndexes[num10] - num5) / (num7 - num5);
            }
            double[] numArray3 = new double[numArray.Length];
            int num12 = 1;
            for (int i = 0; i < numArray3.Length; i++)
            {
                if (numArray[i] == 0.0 && numArray2[i] == 1.0)
                {
                    numArray3[i] = 0.0;
                }
                else
                {
                    numArray3[i] = (((1 + num12) * numArray[i]) * (1.0 - numArray2[i])) / ((((double)num12) * numArray[i]) + (1.0 - numArray2[i]));
                }
            }
            return numArray3;
        }

        public static double GetTotalEffort(List<double> indexes, double intervalInSeconds)
        {
            return GetTotalEffort(indexes.ToArray(), intervalInSeconds);
        }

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
