using System;

namespace RalvoVia.ThinkGear.Algorithms
{
    /// <summary>
    /// Software poor-signal estimate and eSense (attention, meditation) of one raw channel,
    /// fed once a second with the last 512 samples.
    /// </summary>
    public class eSenseChannel
    {
        const int BLOCK_SIZE = 512;      /* one second at 512 Hz */
        const int SEGMENT_SIZE = 64;     /* the block is judged in 8 parts of 1/8 s */
        const int SEGMENT_WEIGHT = 25;   /* 8 bad parts give 200 */
        const int NO_CONTACT = 200;
        const int OFF_SKIN = 128;        /* Connector's "not touching skin" level */

        const double FLAT_UV = 1.0;        /* a part whose peak-to-peak is below this is flat */
        const double OFFSCALE_UV = 1000.0; /* a sample this far from the block's mean is off-scale */
        const int CLIP_RUN = 8;            /* this many equal samples in a row (16 ms) are a clipped plateau */

        /* eSense sums up to three powers before its ulong cast; 16-bit samples stay far below this */
        const double MAX_POWER = uint.MaxValue / 3;

        public eSense eSenseAtt = new eSense();
        public eSense eSenseMed = new eSense();
        public int badWaveDetected = NO_CONTACT;

        private PSD psd;
        private MeanRemove meanRemove;
        private EEG eeg;
        private double[] block = new double[BLOCK_SIZE];

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="channel">channel number (1 or 2), names the instance only</param>
        public eSenseChannel(int channel)
        {
            eSenseAtt.ESENSE_reset(eSense.ESENSE_ATTENTION);
            eSenseMed.ESENSE_reset(eSense.ESENSE_MEDITATION);

            psd = new PSD(BLOCK_SIZE, BLOCK_SIZE, BLOCK_SIZE); // 1 Hz bins
            meanRemove = new MeanRemove();
            eeg = new EEG();
            eeg.EEG_initRangeIndices(1.0f); // one bin per Hz
        }

        /// <summary>
        /// Sets badWaveDetected from the firmware's poor signal and the block itself, and when
        /// isEEG and the block is usable, updates eSenseAtt and eSenseMed from its band powers.
        /// </summary>
        /// <param name="raw">last 512 raw samples, oldest first</param>
        /// <param name="fwPoorSignal">PoorSignal byte sent by the firmware</param>
        /// <param name="sensorType">BMD: fw 200 means contact; TGAM: fw 0 clean to 200 no contact</param>
        /// <param name="isEEG">the headset measures EEG</param>
        public void calcPS_and_eSense(short[] raw, byte fwPoorSignal, TGsensorType sensorType, bool isEEG)
        {
            int i = 0;
            int run = 1;
            int badSegments = 0;
            int fwLevel = 0;
            double mean = 0.0;
            double uVperCount = 0.0;
            double[] eegPowers = null;
            bool[] bad = new bool[BLOCK_SIZE / SEGMENT_SIZE];

            /* same scales as TF_PREPROCESSING.TF_preprocessing */
            if (sensorType == TGsensorType.BMD)
            {
                fwLevel = (fwPoorSignal == 200) ? 0 : NO_CONTACT;
                uVperCount = 18.3 / 128.0;
            }
            else
            {
                fwLevel = fwPoorSignal;
                uVperCount = 0.00048828125 / 2000 * 1e6;
            }

            for (i = 0; i < BLOCK_SIZE; i++)
            {
                block[i] = raw[i];
                mean += raw[i];
            }
            mean /= BLOCK_SIZE;

            for (i = 0; i < BLOCK_SIZE; i++)
            {
                /* off-scale: far from the mean, or at the ADC's rail */
                if (Math.Abs(raw[i] - mean) * uVperCount > OFFSCALE_UV ||
                    raw[i] == short.MaxValue || raw[i] == short.MinValue)
                {
                    bad[i / SEGMENT_SIZE] = true;
                }
                /* clipped: a plateau of equal samples */
                run = (i > 0 && raw[i] == raw[i - 1]) ? run + 1 : 1;
                if (run >= CLIP_RUN)
                {
                    bad[i / SEGMENT_SIZE] = true;
                }
            }

            for (i = 0; i < bad.Length; i++)
            {
                /* flat: no signal in this part */
                short min = raw[i * SEGMENT_SIZE];
                short max = raw[i * SEGMENT_SIZE];
                for (int j = i * SEGMENT_SIZE; j < (i + 1) * SEGMENT_SIZE; j++)
                {
                    if (raw[j] < min) min = raw[j];
                    if (raw[j] > max) max = raw[j];
                }
                if ((max - min) * uVperCount < FLAT_UV)
                {
                    bad[i] = true;
                }
                if (bad[i])
                {
                    badSegments++;
                }
            }

            this.badWaveDetected = Math.Max(fwLevel, badSegments * SEGMENT_WEIGHT);

            if (isEEG && badSegments == 0 && this.badWaveDetected < OFF_SKIN)
            {
                PSDResult psdResult = psd.pWelch(meanRemove.removeMean(block));
                eeg.EEG_calculateEegPowers(psdResult.getPower(), 1.0f);

                eegPowers = new double[eeg.eegPowers.Length];
                for (i = 0; i < eegPowers.Length; i++)
                {
                    /* eSense casts to ulong and takes the log: keep 1 .. MAX_POWER */
                    eegPowers[i] = Math.Min(Math.Max(eeg.eegPowers[i], 1.0), MAX_POWER);
                }
                eSenseAtt.ESENSE_update(eegPowers);
                eSenseMed.ESENSE_update(eegPowers);
            }
        }
    }
}
