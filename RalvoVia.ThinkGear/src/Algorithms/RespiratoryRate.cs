using System;
using RalvoVia.ThinkGear.Algorithms;
using System.Collections.Generic;

namespace RalvoVia.ThinkGear.Algorithms
{
    public class RespiratoryRate
    {
        /* Initialize the object used to calc RR */
        private TGHrv tghrv;
        private SplineInterpolation splineInterpolation;
        private Detrend detrend;
        private PSD psd;
        private PSDResult psdResult;
        /* Initialize ECG buffers */
        private int ECGBufferSize = 32768;
        private int POOR_SIG_THRESHOLD = 200;
        private double[] ECGbuffer; //size 32768
        private double[] tempECGbuffer; //size 32768
        private int ECG_buffer_counter; //counts how many ECG sample added to buffers
        /*HPF coefficents*/
        double[] hpcoeff = new double[] {-9.18312e-02,-1.10706e-02,-1.16755e-02,-1.23076e-02,-1.29021e-02,-1.35143e-02,-1.40866e-02,-1.46884e-02,-1.52303e-02,-1.58055e-02,-1.62815e-02,-1.68501e-02,-1.73160e-02,-1.76914e-02,
					-1.81637e-02,-1.85721e-02,-1.89384e-02,-1.92357e-02,-1.95188e-02,-1.97590e-02,-1.99806e-02,-2.01654e-02,-2.03217e-02,-2.04582e-02,-2.05138e-02, 9.79470e-01,-2.05138e-02,-2.04582e-02,-2.03217e-02,-2.01654e-02,
                    -1.99806e-02,-1.97590e-02,-1.95188e-02,-1.92357e-02,-1.89384e-02,-1.85721e-02,-1.81637e-02,-1.76914e-02,-1.73160e-02,-1.68501e-02,-1.62815e-02,-1.58055e-02,-1.52303e-02,-1.46884e-02,-1.40866e-02,-1.35143e-02,
                    -1.29021e-02,-1.23076e-02,-1.16755e-02,-1.10706e-02,-9.18312e-02};
        private int filteredECGBufferSize; //size 32717
        private double[] filteredECG; //size 32717
        /*Arrays of R-peak indices*/
        private List<int> approximatePeakIndices; // index of the approximate r-peak
        private List<int> precisePeakIndices; // index of the precise r-peak
        private List<int> preciseRRIntervals;

        private int[] preciseRRIntervals_filtered;
        private int RRinterval;
        private int tempRRinterval;
        private int lowerBound;
        private int upperBound;
        private double maxvalue;
        double tempvalue;
        private int maxindex;
        private int startInterpPoint;
        private int endInterpPoint;
        private int[] resampledTime;
        double[] resampledData;
        private double[] power;
        private double[] frequency;
        private double peakValue;
        private int peakValueIndex;
        private int i;
        private int j;
        private double respRate;
        private int[] RRIntervalBuffer;
        private int[] RRIntervalIndex;
        private int loopcounter;
        private double medianIndex;
        private double[] medianArray;
        double[] normalizationConstants = new double[]{0.0, 0.0103087, 0.0220971, 0.0345172, 0.0473661, 0.0605437,
                0.0739892, 0.0876617, 0.101532, 0.115576, 0.129778, 0.144123, 0.158599,
                0.173197, 0.187907, 0.202723, 0.217638, 0.232646, 0.247743, 0.262924,
                0.278186, 0.293524, 0.308935, 0.324416, 0.339965, 0.355579, 0.371255,
                0.386992, 0.402787, 0.418639, 0.434546, 0.450505, 0.466516, 0.482578,
                0.498688, 0.514845, 0.531049, 0.547298, 0.563591, 0.579927, 0.596304,
                0.612723, 0.629182, 0.64568, 0.662216, 0.678791, 0.695402, 0.712049,
                0.728731, 0.745449, 0.7622, 0.778985, 0.795803, 0.812654, 0.829536,
                0.846449, 0.863394, 0.880368, 0.897373, 0.914406, 0.931469, 0.94856,
                0.965679, 0.982826, 1.00,
                1.0172, 1.03443, 1.05168, 1.06896, 1.08627, 1.1036, 1.12095, 1.13833,
                1.15573, 1.17316, 1.19061, 1.20808, 1.22558, 1.2431, 1.26064, 1.27821,
                1.29579, 1.3134, 1.33103, 1.34868, 1.36635, 1.38405, 1.40176, 1.41949,
                1.43725, 1.45502, 1.47281, 1.49063, 1.50846, 1.52631, 1.54418, 1.56207,
                1.57998, 1.5979, 1.61585, 1.63381, 1.65179, 1.66979, 1.68781, 1.70584,
                1.72389, 1.74196, 1.76005, 1.77815, 1.79627, 1.8144, 1.83256, 1.85072,
                1.86891, 1.88711, 1.90533, 1.92356, 1.94181, 1.96007, 1.97835, 1.99665,
                2.01496, 2.03328, 2.05162, 2.06998, 2.08835, 2.10673, 2.12513, 2.14355,
                2.16198, 2.18042, 2.19887, 2.21735, 2.23583, 2.25433, 2.27284, 2.29137,
                2.30991, 2.32846, 2.34703, 2.36561, 2.3842, 2.40281, 2.42143, 2.44006,
                2.45871, 2.47737, 2.49604, 2.51472, 2.53342, 2.55213, 2.57085, 2.58958,
                2.60833, 2.62709, 2.64586, 2.66464, 2.68344, 2.70225, 2.72106, 2.7399,
                2.75874, 2.77759, 2.79646, 2.81534, 2.83423, 2.85313, 2.87204, 2.89096,
                2.9099, 2.92884, 2.9478, 2.96677, 2.98575, 3.00474, 3.02374, 3.04275,
                3.06177, 3.0808, 3.09985, 3.1189, 3.13797, 3.15704, 3.17613, 3.19523,
                3.21433, 3.23345, 3.25258, 3.27172, 3.29086, 3.31002, 3.32919, 3.34837,
                3.36756, 3.38676, 3.40596, 3.42518, 3.44441, 3.46365, 3.4829, 3.50215,
                3.52142, 3.5407, 3.55998, 3.57928, 3.59858, 3.6179, 3.63722, 3.65655,
                3.67589, 3.69525, 3.71461, 3.73398, 3.75335, 3.77274, 3.79214, 3.81155,
                3.83096, 3.85039, 3.86982, 3.88926, 3.90871, 3.92817, 3.94764, 3.96712,
                3.9866, 4.0061, 4.0256, 4.04511, 4.06463, 4.08416, 4.1037, 4.12324,
                4.1428, 4.16236, 4.18193, 4.20151, 4.2211, 4.24069, 4.2603, 4.27991,
                4.29953, 4.31916, 4.33879, 4.35844, 4.37809, 4.39775, 4.41742, 4.4371,
                4.45678, 4.47647, 4.49617, 4.51588, 4.5356, 4.55532, 4.57505, 4.59479};

        public static Boolean isProvisioned() {
            return true;
        }

        /* Sets up the buffers used by the Respiratory Rate algorithms.
         */
        public RespiratoryRate() {
            /* Instantiate the objects */
            this.tghrv = new TGHrv();
            this.splineInterpolation = new SplineInterpolation();
            this.detrend = new Detrend();
            this.psd = new PSD(256, 512, 8);
            /* Create the buffers */
            this.ECGbuffer = new double[this.ECGBufferSize];
            this.tempECGbuffer = new double[this.ECGBufferSize];
            this.filteredECGBufferSize = this.ECGBufferSize - this.hpcoeff.Length;
            this.filteredECG = new double[this.filteredECGBufferSize];
            this.approximatePeakIndices = new List<int>();
            this.precisePeakIndices = new List<int>();
            this.preciseRRIntervals = new List<int>();
        }

        /* Calculates Respiratory Rate from the raw ECG signal.  Once the ECG buffer
         * is full, this calculates the respiratory rate every 5120 new samples appended to it.
         */
        public double calculateRespiratoryRate(short ecgVal, byte poorsigVal)
        {
            if (poorsigVal < POOR_SIG_THRESHOLD)
            {
                ECG_buffer_counter = 0;
                tghrv.Reset();
                return -2;
            }

            //add value to the end of buffer, and move buffer one sample to the left
            Array.Copy(ECGbuffer, 1, tempECGbuffer, 0, ECGBufferSize - 1);
            tempECGbuffer[ECGBufferSize - 1] = ecgVal;
            Array.Copy(tempECGbuffer, ECGbuffer, ECGBufferSize);
            ECG_buffer_counter++;
            if (ECG_buffer_counter == ECGBufferSize) {
                ECG_buffer_counter = 27648;
                loopcounter++;

                //HPF ECG data
                Array.Clear(filteredECG, 0, filteredECG.Length);
                for (i = 0; i < filteredECGBufferSize; i++)
                {
                    for (j = 0; j < hpcoeff.Length; j++)
                    {
                        filteredECG[i] = filteredECG[i] + hpcoeff[j] * ECGbuffer[i + j];
                    }
                }

                //Get ApproximatePeakIndices
                approximatePeakIndices.Clear();
                tghrv.Reset(); //clear ECG buffer in tghrv
                for (i = 0; i < filteredECGBufferSize; i++)
                {
                    RRinterval = tghrv.AddData((short)filteredECG[i]);
                    if (RRinterval > 0)
                    {
                        approximatePeakIndices.Add(i);
                    }
                }

                //Get PrecisePeakIndices
                precisePeakIndices.Clear();
                for (int x = 0; x < approximatePeakIndices.Count; x++)
                {
                    lowerBound = approximatePeakIndices[x] - 15;
                    if (lowerBound < 0) {
                        lowerBound = 0;
                    }
                    upperBound = approximatePeakIndices[x] + 15;
                    if (upperBound > (filteredECG.Length - 1))
                    {
                        upperBound = filteredECG.Length - 1;
                    }
                    maxvalue = filteredECG[lowerBound];
                    for (int y = lowerBound; y <= upperBound; y++)
                    {
                        if (filteredECG[y] >= maxvalue)//Look for local max from the approximate peaks indices
                        {
                            maxvalue = filteredECG[y];
                            maxindex = y;
                        }
                    }
                    precisePeakIndices.Add(maxindex); //add info to array
                }

                if (precisePeakIndices.Count < 25)
                {
                    Console.WriteLine("CalcRespRate: not enough heart beats to calc respiration, skipping window");
                    return -1;
                }

                //Get Precise R-R intervals
                preciseRRIntervals.Clear();
                for (i = 1; i < precisePeakIndices.Count; i++)
                {
                    preciseRRIntervals.Add(precisePeakIndices[i] - precisePeakIndices[i - 1]);
                }
                precisePeakIndices.RemoveAt(0); //Similarly, remove the first input because we don't have a RR interval associated w/ it

                //Median Filter RR Interval 
                preciseRRIntervals_filtered = new int[preciseRRIntervals.Count];
                Array.Copy(preciseRRIntervals.ToArray(), preciseRRIntervals_filtered, preciseRRIntervals.Count);
                for (i = 7; i < (preciseRRIntervals.Count - 1); i++)
                {
                    medianArray = new double[] {preciseRRIntervals[i - 7], preciseRRIntervals[i -6], preciseRRIntervals[i - 5],
				      preciseRRIntervals[i - 4], preciseRRIntervals[i - 3], preciseRRIntervals[i - 2], preciseRRIntervals[i - 1]};
                    if (preciseRRIntervals[i] > 1.4 * median(medianArray) || preciseRRIntervals[i] < 0.6 * median(medianArray)) {
				        preciseRRIntervals_filtered[i] = (preciseRRIntervals[i+1]+preciseRRIntervals[i-1])/2;
			        }
                }

                //get rid of the first seven items, since we cant calculate the median RR duration with just those
                preciseRRIntervals.Clear();
                preciseRRIntervals.AddRange(preciseRRIntervals_filtered);
                preciseRRIntervals.RemoveRange(0,7);
                preciseRRIntervals.RemoveAt(preciseRRIntervals.Count-1); //also remove the last RR interval because its such a large range of values
                precisePeakIndices.RemoveRange(0, 7);
                precisePeakIndices.RemoveAt(precisePeakIndices.Count - 1);

                //Interpolate R-R interval data points
                startInterpPoint = (int)(Math.Floor((double)precisePeakIndices[0] / 64) * 64);
                endInterpPoint = (int)(Math.Ceiling((double)precisePeakIndices[precisePeakIndices.Count - 1] / 64) * 64);

                // Create the regularly sampled array of R-R intervals, one point every 64 samples
                resampledTime = new int[endInterpPoint / 64 - startInterpPoint / 64 + 1];
                resampledTime[0] = startInterpPoint;
                for (i = 1; i < resampledTime.Length; i++)
                {
                    resampledTime[i] = resampledTime[i - 1] + 64; //they are x axis values so they all go up by 64 (64 samples in between)
                }

                //Interpolate resplined data points using precisePeakIndices and RRintervals
                resampledData = splineInterpolation.interpolate(precisePeakIndices.ToArray(), preciseRRIntervals.ToArray(), resampledTime);

                if (resampledData.Length < 256)
                {
                    Console.WriteLine("CalcRespRate: not enough data points for pWelch, skipping window");
                    return -1;
                }

                //Detrend interpolated data points
                resampledData = detrend.removeLinearTrend(resampledData);
                psdResult = psd.pWelch(resampledData);
                power = psdResult.getPower();
                frequency = psdResult.getFrequency();

                //Normalize Power values at each frequency
                for (i = 0; i < power.Length; i++)
                {
                    power[i] *= normalizationConstants[i];
                }

                peakValue = 0;
                peakValueIndex = 6;
                for (i = 6; i < 34; i++)
                {
                    if ((power[i - 1] < power[i]) && (power[i + 1] < power[i]) &&
                         (power[i] >= peakValue))
                    {
                        peakValue = power[i];
                        peakValueIndex = i; // keep track of the index of the max peak
                    }
                }
                    
                // Convert Frequency at peak value to Respiratory Rate
                respRate = Math.Floor(frequency[peakValueIndex] * 60 * 100 + 0.5) / 100;

                return respRate;
            } else {
                return -1;
            }
        }

        public double new_calculateRespiratoryRate(short[] ecgVal, TGsensorType sensor)
        {
            //HPF ECG data
            Array.Clear(filteredECG, 0, filteredECG.Length);
            for (i = 0; i < filteredECGBufferSize; i++)
            {
                for (j = 0; j < hpcoeff.Length; j++)
                {
                    filteredECG[i] = filteredECG[i] + hpcoeff[j] * ecgVal[i + j];
                }
            }

            //Get ApproximatePeakIndices
            approximatePeakIndices.Clear();
            tghrv.Reset(); //clear ECG buffer in tghrv
            for (i = 0; i < filteredECGBufferSize; i++)
            {
                RRinterval = tghrv.AddData((short)filteredECG[i]);
                if (RRinterval > 0)
                {
                    approximatePeakIndices.Add(i);
                }
            }

            //Get PrecisePeakIndices
            precisePeakIndices.Clear();
            for (int x = 0; x < approximatePeakIndices.Count; x++)
            {
                lowerBound = approximatePeakIndices[x] - 15;
                if (lowerBound < 0)
                {
                    lowerBound = 0;
                }
                upperBound = approximatePeakIndices[x] + 15;
                if (upperBound > (filteredECG.Length - 1))
                {
                    upperBound = filteredECG.Length - 1;
                }
                maxvalue = filteredECG[lowerBound];
                for (int y = lowerBound; y <= upperBound; y++)
                {
                    if (filteredECG[y] >= maxvalue)//Look for local max from the approximate peaks indices
                    {
                        maxvalue = filteredECG[y];
                        maxindex = y;
                    }
                }
                precisePeakIndices.Add(maxindex); //add info to array
            }

            if (precisePeakIndices.Count < 25)
            {
                Console.WriteLine("CalcRespRate: not enough heart beats to calc respiration, skipping window");
                return -1;
            }

            //Get Precise R-R intervals
            preciseRRIntervals.Clear();
            for (i = 1; i < precisePeakIndices.Count; i++)
            {
                preciseRRIntervals.Add(precisePeakIndices[i] - precisePeakIndices[i - 1]);
            }
            precisePeakIndices.RemoveAt(0); //Similarly, remove the first input because we don't have a RR interval associated w/ it

            //Median Filter RR Interval 
            preciseRRIntervals_filtered = new int[preciseRRIntervals.Count];
            Array.Copy(preciseRRIntervals.ToArray(), preciseRRIntervals_filtered, preciseRRIntervals.Count);
            for (i = 7; i < (preciseRRIntervals.Count - 1); i++)
            {
                medianArray = new double[] {preciseRRIntervals[i - 7], preciseRRIntervals[i -6], preciseRRIntervals[i - 5],
				      preciseRRIntervals[i - 4], preciseRRIntervals[i - 3], preciseRRIntervals[i - 2], preciseRRIntervals[i - 1]};
                if (preciseRRIntervals[i] > 1.4 * median(medianArray) || preciseRRIntervals[i] < 0.6 * median(medianArray))
                {
                    preciseRRIntervals_filtered[i] = (preciseRRIntervals[i + 1] + preciseRRIntervals[i - 1]) / 2;
                }
            }

            //get rid of the first seven items, since we cant calculate the median RR duration with just those
            preciseRRIntervals.Clear();
            preciseRRIntervals.AddRange(preciseRRIntervals_filtered);
            preciseRRIntervals.RemoveRange(0, 7);
            preciseRRIntervals.RemoveAt(preciseRRIntervals.Count - 1); //also remove the last RR interval because its such a large range of values
            precisePeakIndices.RemoveRange(0, 7);
            precisePeakIndices.RemoveAt(precisePeakIndices.Count - 1);

            //Interpolate R-R interval data points
            startInterpPoint = (int)(Math.Floor((double)precisePeakIndices[0] / 64) * 64);
            endInterpPoint = (int)(Math.Ceiling((double)precisePeakIndices[precisePeakIndices.Count - 1] / 64) * 64);

            // Create the regularly sampled array of R-R intervals, one point every 64 samples
            resampledTime = new int[endInterpPoint / 64 - startInterpPoint / 64 + 1];
            resampledTime[0] = startInterpPoint;
            for (i = 1; i < resampledTime.Length; i++)
            {
                resampledTime[i] = resampledTime[i - 1] + 64; //they are x axis values so they all go up by 64 (64 samples in between)
            }

            //Interpolate resplined data points using precisePeakIndices and RRintervals
            resampledData = splineInterpolation.interpolate(precisePeakIndices.ToArray(), preciseRRIntervals.ToArray(), resampledTime);

            if (resampledData.Length < 256)
            {
                Console.WriteLine("CalcRespRate: not enough data points for pWelch, skipping window");
                return -1;
            }

            //Detrend interpolated data points
            resampledData = detrend.removeLinearTrend(resampledData);
            psdResult = psd.pWelch(resampledData);
            power = psdResult.getPower();
            frequency = psdResult.getFrequency();

            //Normalize Power values at each frequency
            for (i = 0; i < power.Length; i++)
            {
                power[i] *= normalizationConstants[i];
            }

            peakValue = 0;
            peakValueIndex = 6;
            for (i = 6; i < 34; i++)
            {
                if ((power[i - 1] < power[i]) && (power[i + 1] < power[i]) &&
                     (power[i] >= peakValue))
                {
                    peakValue = power[i];
                    peakValueIndex = i; // keep track of the index of the max peak
                }
            }

            respRate = Math.Floor(frequency[peakValueIndex] * 60 * 100 + 0.5) / 100;

            return respRate;
        }


        private double median(double[] data)
        {
            // sorts data array from low to high
            Array.Sort(data);
            medianIndex = data.Length / 2.0;
            if (data.Length % 2 == 0)
            {
                return (data[(int)medianIndex - 1] + data[(int)medianIndex]) / 2;
            }
            else
            {
                return data[(int)Math.Floor(medianIndex)];
            }
        }

    }
}
