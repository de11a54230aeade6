namespace RalvoVia.ThinkGear.Algorithms
{
    /// <summary>
    /// Finds heart beats (R peaks) in an ECG stream of 512 samples a second. AddData returns the R-R
    /// interval in samples on the sample where a beat is detected, and 0 on every other sample.
    /// Each sample passes a 5 Hz high-pass and a 15 Hz low-pass filter, which take away the DC offset,
    /// the baseline drift and most of the slow P and T waves and keep the sharp QRS as a positive lobe.
    /// Once the filters have settled, two seconds (longer than the slowest beat) set the peak level.
    /// From then on a rise above 0.4 of the peak level, outside the refractory time after the last
    /// beat, starts a beat; its highest sample is taken as the R peak, and the beat is reported
    /// peakWait samples later when nothing higher has come. A rise within the T-wave time that stays
    /// below half of the last beat is a T wave and is dropped. The peak level follows the detected
    /// beats and halves after two seconds without one, so that a smaller signal is found again.
    /// </summary>
    public class TGHrv
    {
        //second-order Butterworth sections at 512 Hz for IIRFilter (A[0] is 1)
        private static readonly double[] highPassB = new double[] { 0.9575398338837752, -1.9150796677675503, 0.9575398338837752 };
        private static readonly double[] highPassA = new double[] { 1, -1.9132759887464301, 0.9168833467886707 };
        private static readonly double[] lowPassB = new double[] { 0.007479229047696451, 0.014958458095392903, 0.007479229047696451 };
        private static readonly double[] lowPassA = new double[] { 1, -1.7408897921402857, 0.7708067083310716 };

        private const int settleSamples = 256;      //the filters start from zero, so a DC offset rings for a while
        private const int learnSamples = 1024;      //2 s, so at least one beat at the slowest rate
        private const int peakWait = 5;             //samples after the R peak before the beat is reported
        private const int refractorySamples = 100;  //about 200 ms after a beat in which no beat starts
        private const int tWaveSamples = 184;       //360 ms after a beat in which a small rise is a T wave
        private const int maxQuietSamples = 1024;   //2 s without a beat halves the peak level
        private const double thresholdRatio = 0.4;

        private IIRFilter highPass;
        private IIRFilter lowPass;
        private int sampleCounter;  //samples since the last reset
        private double peakLevel;
        private double beatMax;     //highest filtered sample of the beat being followed, 0 when none
        private int beatIndex;      //sample number of beatMax
        private double lastBeatMax;
        private int lastBeatIndex;  //sample number of the last R peak, -1 when none since the reset
        private int quietCounter;   //samples since the last beat or the last halving of the peak level

        public TGHrv()
        {
            Reset();
        }

        //clears the filters and the beat history; the next samples settle the filters and set the peak level again
        public void Reset()
        {
            highPass = new IIRFilter(highPassB, highPassA);
            lowPass = new IIRFilter(lowPassB, lowPassA);
            sampleCounter = 0;
            peakLevel = 0;
            beatMax = 0;
            lastBeatIndex = -1;
            quietCounter = 0;
        }

        public int AddData(short sample)
        {
            double filtered = lowPass.applyFilter(highPass.applyFilter(sample));
            sampleCounter++;

            if (sampleCounter <= settleSamples)
            {
                return 0;
            }
            if (sampleCounter <= settleSamples + learnSamples)
            {
                if (filtered > peakLevel)
                {
                    peakLevel = filtered;
                }
                return 0;
            }

            if (beatMax > 0)
            {
                //follow the beat up to its peak
                if (filtered > beatMax)
                {
                    beatMax = filtered;
                    beatIndex = sampleCounter;
                    return 0;
                }
                if (sampleCounter - beatIndex < peakWait)
                {
                    return 0;
                }
                if (lastBeatIndex >= 0 && beatIndex - lastBeatIndex < tWaveSamples && beatMax < 0.5 * lastBeatMax)
                {
                    beatMax = 0; //a T wave
                    return 0;
                }
                peakLevel = 0.875 * peakLevel + 0.125 * beatMax;
                quietCounter = 0;
                int rr = 0; //the first beat after a reset has no interval
                if (lastBeatIndex >= 0)
                {
                    rr = beatIndex - lastBeatIndex;
                }
                lastBeatIndex = beatIndex;
                lastBeatMax = beatMax;
                beatMax = 0;
                return rr;
            }

            if (filtered > thresholdRatio * peakLevel
                && (lastBeatIndex < 0 || sampleCounter - lastBeatIndex > refractorySamples))
            {
                beatMax = filtered;
                beatIndex = sampleCounter;
            }
            else if (++quietCounter >= maxQuietSamples)
            {
                peakLevel = 0.5 * peakLevel;
                quietCounter = 0;
            }
            return 0;
        }
    }
}
