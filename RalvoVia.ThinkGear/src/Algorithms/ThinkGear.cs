/*
 * Turns streams of raw EEG samples into scores. MindWanderingMeter turns one channel into a level
 * from 1 to 10. PositivityMeter turns two channels into a valence from -100 to 100.
 * TaskFamiliarity applies a fixed linear model to features taken from a long recording. The two
 * meters keep sliding sample windows between calls: each accepted sample shifts its window by one,
 * and a spectrum is computed only when a counter fills. Too poor a signal clears the window and
 * restarts the count. Filtering, spectra, detrending and feature extraction are handed to the PSD,
 * MeanRemove, BlinkFilter, DetrendTool, StatTool and TF_* helpers.
 */
using System;
using RalvoVia.ThinkGear.Algorithms;

namespace RalvoVia.ThinkGear.Algorithms
{
    /// <summary>
    /// Call detect once per raw sample, in order. The first result needs 2048 accepted samples in a
    /// row, and then a new one follows every 256 accepted samples.
    /// </summary>
    public class MindWanderingMeter
    {
        PSD psd;
        MeanRemove meanRemove;
        BlinkFilter blinkFilter;
        PSDResult psdResult;

        /// <summary>
        /// Sliding window of the newest BUFFER_SIZE accepted samples, oldest first. tempEEGBuffer
        /// is only scratch space for the shift.
        /// </summary>
        double[] EEGBuffer;
        double[] tempEEGBuffer;
        double[] filteredEEG;
        double[] pWelch;
        double[] logPower;
        double[] logPower_normalized;
        /// <summary>
        /// Eight columns of per-bin cumulative means of log power, oldest in column 0 and newest in
        /// column 7. The array starts at zero, so the first eight computations are normalized
        /// against zero.
        /// </summary>
        double[,] logPower_mean;

        /// <summary>
        /// Samples are accepted only while poorSignal is below this value; 51 or more resets the
        /// window.
        /// </summary>
        byte poorSignalThreshold = 51;
        short BUFFER_SIZE = 2048;
        short POWER_BUFFER_SIZE = 54;
        /// <summary>
        /// Number of accepted samples counted toward the next computation. It is set back to 1792
        /// after each one, so the next result needs 2048 - 1792 = 256 more samples.
        /// </summary>
        short buffer_counter;
        /// <summary>
        /// Count of spectra computed so far, used as the weight of the old mean in the running
        /// average.
        /// </summary>
        short mindwandering_counter;
        short refreshRate = 256;
        short samplingRate = 512;
        double MindWanderingLevel;
        double[] pwr;
        int i;
        double[] theta;
        double[] alpha1;
        double[] alpha2;
        double[] beta1;
        double[] beta2;
        double[] gamma;
        byte index;
        /// <summary>
        /// Descending cut points that map the mind-wandering ratio to a level; see detect.
        /// </summary>
        double[] thresholds;

        /**
         * Constructor for MindWanderingMeter class
         */
        public MindWanderingMeter()
        {
            meanRemove = new MeanRemove();
            psd = new PSD(512, 512, 512);
            blinkFilter = new BlinkFilter(512);
            EEGBuffer = new double[BUFFER_SIZE];
            tempEEGBuffer = new double[BUFFER_SIZE];
            pWelch = new double[514 / 2];
            logPower = new double[POWER_BUFFER_SIZE];
            logPower_normalized = new double[POWER_BUFFER_SIZE];
            logPower_mean = new double[POWER_BUFFER_SIZE, 8];
            pwr = new double[512];
            thresholds = new double[] { 2.5, 1.7, 1.5, 1.2, 0.3, -0.2, -1.5, -5, -10, -10 };
            theta = new double[4];
            alpha1 = new double[3];
            alpha2 = new double[3];
            beta1 = new double[5];
            beta2 = new double[13];
            gamma = new double[24];
        }

        /**
         * MindWandering Detect
         * @param poorSignal poorSignal level 
         * @param eegValue single EEG value
         */
        public byte detect(byte poorSignal, short eegValue)
        {
            // A sample counts only under the threshold. Otherwise the else branch at the end
            // clears the whole window.
            if (poorSignal < poorSignalThreshold)
            {
                // Shifts the window left by one and appends the new sample, so EEGBuffer keeps the
                // latest 2048 samples in arrival order.
                Array.Copy(EEGBuffer, 1, tempEEGBuffer, 0, BUFFER_SIZE - 1);
                tempEEGBuffer[BUFFER_SIZE - 1] = eegValue;
                Array.Copy(tempEEGBuffer, EEGBuffer, BUFFER_SIZE);

                buffer_counter++;

                if (buffer_counter == BUFFER_SIZE)
                {
                    // 512 * 3.5 = 1792, so the window then slides by 256 samples between results
                    // and each spectrum overlaps the previous one by 1792 samples.
                    buffer_counter = (short)(samplingRate * 3.5);
                    filteredEEG = meanRemove.removeMean(EEGBuffer);
                    filteredEEG = blinkFilter.filter(poorSignal, filteredEEG);
                    psdResult = psd.pWelch(filteredEEG);

                    pWelch = psdResult.getPower();

                    // Takes the log of bins 1 through 54 and skips bin 0, so logPower[k] belongs
                    // to bin k+1.
                    for (i = 1; i <= POWER_BUFFER_SIZE; i++)
                    {
                        logPower[i - 1] = Math.Log(pWelch[i]);
                    }
                    for (i = 0; i < POWER_BUFFER_SIZE; i++)
                    {
                        // Subtracts column 0 before the columns shift, that is the cumulative mean
                        // as it stood eight computations ago, not the current one.
                        logPower_normalized[i] = logPower[i] - logPower_mean[i, 0];
                    }
                    // Moves columns 1..7 into 0..6 for every bin, which frees column 7 for the new
                    // mean.
                    for (i = 0; i < 7; i++)
                    {
                        for (int j = 0; j < POWER_BUFFER_SIZE; j++)
                        {
                            logPower_mean[j, i] = logPower_mean[j, i + 1];
                        }
                    }
                    for (i = 0; i < POWER_BUFFER_SIZE; i++)
                    {
                        // Incremental mean: with mindwandering_counter = n earlier spectra, new =
                        // (old * n + x) / (n + 1). For example old 2.0, n = 3, x = 6.0 gives (6 +
                        // 6) / 4 = 3.0.
                        logPower_mean[i, 7] = (logPower_mean[i, 6] * mindwandering_counter + logPower[i]) / (mindwandering_counter + 1);
                    }
                    mindwandering_counter++;
                    // Splits the 54 normalized values into six contiguous groups of 4, 3, 3, 5, 13
                    // and 24 entries (indices 2–5, 6–8, 9–11, 12–16, 17–29 and 30–53). Indices 0
                    // and 1 go into no group.
                    for (i = 2; i <= 5; i++)
                    {
                        theta[i - 2] = logPower_normalized[i];
                    }
                    for (i = 6; i <= 8; i++)
                    {
                        alpha1[i - 6] = logPower_normalized[i];
                    }
                    for (i = 9; i <= 11; i++)
                    {
                        alpha2[i - 9] = logPower_normalized[i];
                    }
                    for (i = 12; i <= 16; i++)
                    {
                        beta1[i - 12] = logPower_normalized[i];
                    }
                    for (i = 17; i <= 29; i++)
                    {
                        beta2[i - 17] = logPower_normalized[i];
                    }
                    for (i = 30; i <= 53; i++)
                    {
                        gamma[i - 30] = logPower_normalized[i];
                    }
                    // Ratio of the peak values of three groups to the peaks of the other three. A
                    // zero denominator gives infinity or NaN, not an exception.
                    MindWanderingLevel = (findMax(alpha1) + findMax(alpha2) + findMax(gamma)) / (findMax(beta1) + findMax(beta2) + findMax(theta));
                    index = 1;
                    // Steps through the thresholds while the ratio is below each one and stops at
                    // 10. For example, 1.0 passes 2.5, 1.7, 1.5 and 1.2 but not 0.3, so it returns
                    // 5. A ratio of 2.5 or more returns 1, and anything below -10 returns 10. NaN
                    // compares false and returns 1.
                    while (MindWanderingLevel < thresholds[index - 1] && index < 10)
                    {
                        index += 1;
                    }
                    // A return of 0 only ever means "no new result", because real levels start at
                    // 1.
                    return index;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                // Poor signal throws the window away, so 2048 fresh good samples are needed again
                // before the next result.
                Array.Clear(EEGBuffer, 0, EEGBuffer.Length);
                buffer_counter = 0;
                return 0;
            }
        }

        /**
         * Find Maximum
         * @param data Array of data
         */
        private double findMax(double[] data)
        {
            // Starts from the first element, so an empty array throws IndexOutOfRangeException.
            double max = data[0];
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] > max) max = data[i];
            }
            return (max);
        }
    }

    /// <summary>
    /// Valence from two EEG channels, taken from mean power in bins 8–13 of each channel over 10
    /// one-second segments. detect works sample by sample with a sliding window. new_detect takes
    /// whole buffers at once.
    /// </summary>
    public class PositivityMeter
    {
        PSD psd;
        MeanRemove meanRemove;
        BlinkFilter blinkFilter;
        PSDResult psdResult;
        double[] EEGBuffer1;
        double[] EEGBuffer2;
        double[] tempEEGBuffer;
        double[] FEEG1;
        double[] FEEG2;
        double[] filteredEEG1;
        double[] filteredEEG2;
        double[] pWelch1;
        double[] pWelch2;
        /// <summary>
        /// detect accepts a sample only when poorSignal equals this value exactly. Any other value
        /// resets both windows.
        /// </summary>
        byte poorSignalThreshold = 200;
        /// <summary>
        /// 10 * 512 = 5120 samples per channel, split later into ten 512-sample segments.
        /// </summary>
        int BUFFER_SIZE = 10 * 512;
        short samplingRate = 512;
        int buffer_counter;
        double valence;
        double[] alpha1, malpha1, alpha2, malpha2;
        double mean_alpha1, mean_alpha2;

        /**
         * Constructor for PositivityMeter class
         */
        public PositivityMeter()
        {
            meanRemove = new MeanRemove();
            psd = new PSD(512, 512, 512);
            blinkFilter = new BlinkFilter(512);
            EEGBuffer1 = new double[BUFFER_SIZE];
            EEGBuffer2 = new double[BUFFER_SIZE];
            tempEEGBuffer = new double[BUFFER_SIZE];
            FEEG1 = new double[samplingRate];
            FEEG2 = new double[samplingRate];
            filteredEEG1 = new double[BUFFER_SIZE];
            filteredEEG2 = new double[BUFFER_SIZE];
            pWelch1 = new double[257];
            pWelch2 = new double[257];
            alpha1 = new double[6];
            malpha1 = new double[10];
            mean_alpha1 = 0;
            alpha2 = new double[6];
            malpha2 = new double[10];
            mean_alpha2 = 0;
        }

        /// <summary>
        /// Valence calculation algo provisioned for device or note
        /// </summary>
        /// <returns>Unit proivisioned for Valence calculation</returns>
        public static bool isProvisioned()
        {
            // Returns true unconditionally.
            return true;
        }

        /**
         * Detect and calculate the positivity level
         * @param poorSignal poorSignal level 
         * @param eegValue1 single EEG value
         * @param eegValue2 single EEG value
         */
        public double detect(byte poorSignal, Int16 eegValue1, Int16 eegValue2)
        {
            // Both channels are shifted together, so EEGBuffer1 and EEGBuffer2 always hold samples
            // from the same instants.
            if (poorSignal == poorSignalThreshold)
            {
                Array.Copy(EEGBuffer1, 1, tempEEGBuffer, 0, BUFFER_SIZE - 1);
                tempEEGBuffer[BUFFER_SIZE - 1] = eegValue1;
                Array.Copy(tempEEGBuffer, EEGBuffer1, BUFFER_SIZE);

                Array.Copy(EEGBuffer2, 1, tempEEGBuffer, 0, BUFFER_SIZE - 1);
                tempEEGBuffer[BUFFER_SIZE - 1] = eegValue2;
                Array.Copy(tempEEGBuffer, EEGBuffer2, BUFFER_SIZE);
                
                buffer_counter += 1;
                if (buffer_counter == BUFFER_SIZE)
                {
                    // 512 * 9 = 4608, so after the first full window each new valence needs 512
                    // more accepted samples.
                    buffer_counter = samplingRate * 9;

                    filteredEEG1 = blinkFilter.filter(poorSignal, EEGBuffer1);
                    filteredEEG2 = blinkFilter.filter(poorSignal, EEGBuffer2);
                    filteredEEG1 = RalvoVia.ThinkGear.Algorithm.EEGTools.DetrendTool.LinearTrendFilter(filteredEEG1);
                    filteredEEG2 = RalvoVia.ThinkGear.Algorithm.EEGTools.DetrendTool.LinearTrendFilter(filteredEEG2);
                    
                    // Runs 5120 / 512 = 10 times. Segment i covers samples i*512 through i*512+511
                    // of each filtered channel.
                    for (int i = 0; i < BUFFER_SIZE / samplingRate; i++)
                    {
                        for (int j = 0; j < samplingRate; j++)
                        {
                            FEEG1[j] = filteredEEG1[j + samplingRate * i];
                            FEEG2[j] = filteredEEG2[j + samplingRate * i];
                        }
                        psdResult = psd.pWelch(FEEG1);
                        pWelch1 = psdResult.getPower();

                        psdResult = psd.pWelch(FEEG2);
                        pWelch2 = psdResult.getPower();

                        // Copies power bins 8 through 13 (six values) from each channel's
                        // spectrum. Their mean becomes that segment's entry in malpha1 or malpha2.
                        for (int j = 8; j <= 13; j++)
                        {
                            alpha1[j - 8] = pWelch1[j];
                            alpha2[j - 8] = pWelch2[j];
                        }

                        malpha1[i] = RalvoVia.ThinkGear.Algorithm.EEGTools.StatTool.ArithmeticMean(alpha1);
                        malpha2[i] = RalvoVia.ThinkGear.Algorithm.EEGTools.StatTool.ArithmeticMean(alpha2);

                    }
                    mean_alpha1 = RalvoVia.ThinkGear.Algorithm.EEGTools.StatTool.ArithmeticMean(malpha1);
                    mean_alpha2 = RalvoVia.ThinkGear.Algorithm.EEGTools.StatTool.ArithmeticMean(malpha2);
                    // Normalized difference in percent. For example, means 1.2 and 1.0 give 0.2 /
                    // 2.2 * 100 ≈ 9.09, and after clamping and scaling by 4 the result is ≈ 36.4.
                    // If both means are zero the division gives NaN, which passes both clamps
                    // unchanged.
                    valence = (mean_alpha1 - mean_alpha2) / (mean_alpha2 + mean_alpha1) * 100;

                    if (valence > 25)
                        valence = 25;
                    else if (valence < -25)
                        valence = -25;

                    // Clamping to ±25 and then multiplying by 4 maps the result onto -100..100.
                    // For example, means 3 and 1 give 50, which is clamped to 25 and returned as
                    // 100.
                    valence *= 4;
                    return (valence);
                }
                else
                {
                    // 200 lies outside the -100..100 valence range, so it marks "no value yet" or
                    // "signal rejected".
                    return (200);
                }
            }
            else
            {
                Array.Clear(EEGBuffer1, 0, EEGBuffer1.Length);
                Array.Clear(EEGBuffer2, 0, EEGBuffer2.Length);
                buffer_counter = 0;
                return (200);
            }
        }

        /**
         * Detect and calculate the positivity level
         * @param poorSignal poorSignal level 
         * @param eegValue1 Array of EEG signal 1
         * @param eegValue2 Array of EEG signal 2
         */
        public double new_detect(byte poorSignal, Int16[] shrt_EEGBuffer1, Int16[] shrt_EEGBuffer2)
        {
            // Each input must hold at least 5120 samples or Array.Copy throws. This overwrites the
            // same EEGBuffer1 and EEGBuffer2 that detect slides, but buffer_counter is left as it
            // is, so mixing the two methods changes detect's window contents.
            Array.Copy(shrt_EEGBuffer1, EEGBuffer1, BUFFER_SIZE);
            Array.Copy(shrt_EEGBuffer2, EEGBuffer2, BUFFER_SIZE);

            // poorSignal here is only passed on to the blink filter, and there is no acceptance
            // check like the one in detect.
            filteredEEG1 = blinkFilter.filter(poorSignal, EEGBuffer1);
            filteredEEG2 = blinkFilter.filter(poorSignal, EEGBuffer2);
            filteredEEG1 = RalvoVia.ThinkGear.Algorithm.EEGTools.DetrendTool.LinearTrendFilter(filteredEEG1);
            filteredEEG2 = RalvoVia.ThinkGear.Algorithm.EEGTools.DetrendTool.LinearTrendFilter(filteredEEG2);
            
            for (int i = 0; i < BUFFER_SIZE / samplingRate; i++)
            {
                for (int j = 0; j < samplingRate; j++)
                {
                    FEEG1[j] = filteredEEG1[j + samplingRate * i];
                    FEEG2[j] = filteredEEG2[j + samplingRate * i];                    
                }
                psdResult = psd.pWelch(FEEG1);
                pWelch1 = psdResult.getPower();

                psdResult = psd.pWelch(FEEG2);
                pWelch2 = psdResult.getPower();

                for (int j = 8; j <= 13; j++)
                {
                    alpha1[j - 8] = pWelch1[j];
                    alpha2[j - 8] = pWelch2[j];
                }

                malpha1[i] = RalvoVia.ThinkGear.Algorithm.EEGTools.StatTool.ArithmeticMean(alpha1);
                malpha2[i] = RalvoVia.ThinkGear.Algorithm.EEGTools.StatTool.ArithmeticMean(alpha2);

            }
            mean_alpha1 = RalvoVia.ThinkGear.Algorithm.EEGTools.StatTool.ArithmeticMean(malpha1);
            mean_alpha2 = RalvoVia.ThinkGear.Algorithm.EEGTools.StatTool.ArithmeticMean(malpha2);
            valence = (mean_alpha1 - mean_alpha2) / (mean_alpha2 + mean_alpha1) * 100;

            if (valence > 25)
                valence = 25;
            else if (valence < -25)
                valence = -25;

            valence *= 4;
            return (valence);
        }
    }

    /// <summary>
    /// Linear task-familiarity score with fixed coefficients, computed either from raw samples or
    /// from a ready feature vector.
    /// </summary>
    public class TaskFamiliarity
    {
        /// <summary>
        /// Taskfamiliarity autoindentify and algo provisioned
        /// </summary>
        /// <returns>Unit provisioning algo</returns>
        public static bool isProvisioned()
        {
            // Returns true unconditionally.
            return true;
        }

        public double CalculateTaskFamiliarity(Int16[] input_raw_adc, TGsensorType device)
        {
            int samplingrate = 512;
            int overlap = 1;
            int epoch = 2;
            int columns = 56;
            // 56 * 512 = 28672 samples are read, so input_raw_adc must hold at least that many.
            // Any extra samples are ignored.
            int length = columns * samplingrate;

            double[] input = new double[length];
            int idx;

            for (idx = 0; idx < length; idx++)
            {
                input[idx] = input_raw_adc[idx];
            }
            
            //pre-Preprocess
            TF_PREPROCESSING tf_pre = new TF_PREPROCESSING();
            // Preprocessing depends on the sensor type passed in, so the same samples from
            // different devices can give different features.
            double[] input_nd = tf_pre.TF_preprocessing(input, samplingrate, device);
          
            //Feature Extract for familiarity 
            TF_FEATUREEXTRACTION tf_f = new TF_FEATUREEXTRACTION();

            // Features are computed over 2-unit epochs with an overlap of 1, at the 512 sampling
            // rate.
            var dataReturn = tf_f.TF_featureextraction(input_nd, samplingrate, epoch, overlap);
            
            double hjorth_activity = dataReturn.hjorth_activity;
            double hjorth_mobility = dataReturn.hjorth_mobility;
            double hjorth_complexity = dataReturn.hjorth_complexity;
            double[] bp_row_mean = dataReturn.bp_row_mean;
            double[] rbp_row_mean = dataReturn.rbp_row_mean;
            double[] bp_activity = dataReturn.bp_activity;
            double[] bp_mobility = dataReturn.bp_mobility;
            double[] bp_complexity = dataReturn.bp_complexity;
            
            // Feature vector layout: bp_row_mean, then the three scalar Hjorth values, then
            // bp_activity, bp_mobility and bp_complexity. Which feature lands at which position
            // depends on the lengths of these arrays.
            int collen = bp_row_mean.Length + 1 + 1 + 1 + bp_activity.Length + bp_mobility.Length + bp_complexity.Length;
            double[] fea = new double[collen];

            int sumlen=0;
            for (idx = 0; idx < bp_row_mean.Length; idx++)
            {
                fea[sumlen] = bp_row_mean[idx];
                sumlen++;
            }
            fea[sumlen] = hjorth_activity;
            sumlen++;
            fea[sumlen] = hjorth_mobility;
            sumlen++;
            fea[sumlen] = hjorth_complexity;
            sumlen++;
            for (idx = 0; idx < bp_activity.Length; idx++)
            {
                fea[sumlen] = bp_activity[idx];
                sumlen++;
            }
            for (idx = 0; idx < bp_mobility.Length; idx++)
            {
                fea[sumlen] = bp_mobility[idx];
                sumlen++;
            }
            for (idx = 0; idx < bp_complexity.Length; idx++)
            {
                fea[sumlen] = bp_complexity[idx];
                sumlen++;
            }

            // quad[0] is the intercept and quad[1..5] weight the five selected features.
            // indices_var is 1-based, so the features read are fea[24], fea[32], fea[16], fea[7]
            // and fea[26], and fea needs at least 33 entries.
            double[] quad = new double[] { 4395.15617934498, -26293.30025130012, 24757.94323660191, 4.254936656547593e+12, -4.037760947009798e+13, -7907.647562089014 };

            int[] indices_var = new int[] { 25, 33, 17, 8, 27 };
            
            // Subtract 1 from each element
            int in_1 = indices_var[0] - 1;
            int in_2 = indices_var[1] - 1;
            int in_3 = indices_var[2] - 1;
            int in_4 = indices_var[3] - 1;
            int in_5 = indices_var[4] - 1;
            
            // Calculate the result based on the initialized coefficients and elements of X
            return quad[0] + quad[1] * fea[in_1] + quad[2] * fea[in_2] + quad[3] * fea[in_3] + quad[4] * fea[in_4] + quad[5] * fea[in_5];

        }

        /// <summary>
        /// Same model as CalculateTaskFamiliarity applied to a caller-built feature vector. x must
        /// hold at least 33 values in the same layout, or an index throws.
        /// </summary>
        public double new_CalculateTaskFamiliarity(double[] x)
        {
            double[] quad = new double[] { 4395.15617934498, -26293.30025130012, 24757.94323660191, 4.254936656547593e+12, -4.037760947009798e+13, -7907.647562089014 };

            int[] indices_var = new int[] { 25, 33, 17, 8, 27 };
            
            // Subtract 1 from each element
            int in_1 = indices_var[0] - 1;
            int in_2 = indices_var[1] - 1;
            int in_3 = indices_var[2] - 1;
            int in_4 = indices_var[3] - 1;
            int in_5 = indices_var[4] - 1;
            
            // Calculate the result based on the initialized coefficients and elements of x
            return quad[0] + quad[1] * x[in_1] + quad[2] * x[in_2] + quad[3] * x[in_3] + quad[4] * x[in_4] + quad[5] * x[in_5];
        }

    }
}
