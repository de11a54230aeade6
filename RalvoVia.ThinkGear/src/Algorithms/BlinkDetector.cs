/*
 * Finds eye blinks in the raw EEG stream, one sample at a time (512 a second). On a forehead
 * electrode a blink is a large, slow deflection (hundreds of ADC counts, 100-400 ms) well above the
 * background EEG. Every sample goes into a 512-sample circular history; the mean of its last SMOOTH
 * samples is compared with a baseline, and the baseline and the background level (the mean distance
 * of that smoothed signal from the baseline) follow the signal only while no deflection is under
 * way. A deflection starts when the smoothed signal leaves the baseline by more than the low
 * threshold, in either direction, and ends on the sample where it comes back inside that threshold
 * or within END_SHARE of its peak. It is a blink when its peak passed the high threshold and it
 * lasted MIN_LENGTH to MAX_LENGTH samples; a longer one is a shift of the signal, and the baseline
 * restarts from there. Poor contact clears everything, so detection starts afresh, at history
 * position 0, once contact is good again.
 */
using System;
using RalvoVia.ThinkGear.Algorithm.EEGTools;
namespace RalvoVia.ThinkGear.Algorithms
{
    public class BlinkDetector
    {
        private const int HISTORY_LENGTH = 512;
        //moving average length, 16 ms
        private const int SMOOTH = 8;
        //samples with good contact before a deflection may start, 250 ms
        private const int WARMUP = 128;
        //time constant, in samples, of the baseline and background level
        private const int TRACK = 256;
        //shortest and longest deflection that counts as a blink, 50 and 500 ms
        private const int MIN_LENGTH = 25;
        private const int MAX_LENGTH = 256;
        //the thresholds are these many background levels, and at least the given ADC counts
        private const double LOW_FACTOR = 3;
        private const double LOW_MIN = 30;
        private const double HIGH_FACTOR = 8;
        private const double HIGH_MIN = 150;
        //a deflection also ends once it is back within this share of its peak
        private const double END_SHARE = 0.2;
        //mode 0: 0 good .. 200 no contact; from 128 the sensor is taken as off the skin
        private const byte POOR_SIGNAL_THRESHOLD = 128;
        //mode 1 (BMD firmware): only 200 is good contact
        private const byte BMD_GOOD_SIGNAL = 200;

        /// <summary>
        /// History positions of the last blink: blinkStart holds its first sample and blinkEnd is
        /// the position after its last one, which is the sample on which Detect reported it. The
        /// blink spans blinkEnd - blinkStart samples, or blinkEnd + 512 - blinkStart when it wraps.
        /// </summary>
        public int blinkStart;
        public int blinkEnd;

        private circularbuffer history = new circularbuffer(HISTORY_LENGTH);
        //position of the next sample in the history, which circularbuffer keeps to itself
        private int position;
        //samples since contact became good, counted up to TRACK
        private int count;
        //sum of the last SMOOTH samples
        private int sum;
        private double baseline;
        private double background;
        //samples in the deflection under way, 0 when there is none
        private int length;
        //history position where the deflection under way started
        private int start;
        private double peak;

        /// <summary>
        /// Takes one raw sample; returns 0, or on the sample where a blink ends its strength, 1-255,
        /// a quarter of its peak distance from the baseline in ADC counts (at least HIGH_MIN / 4).
        /// </summary>
        public byte Detect(byte poorSignal, short raw, int mode)
        {
            if ((mode == 1) ? (poorSignal != BMD_GOOD_SIGNAL) : (poorSignal >= POOR_SIGNAL_THRESHOLD))
            {
                if (count > 0)
                {
                    history = new circularbuffer(HISTORY_LENGTH);
                    position = 0;
                    count = 0;
                    sum = 0;
                    length = 0;
                }
                return 0;
            }

            //the oldest of the last SMOOTH samples leaves the sum; before the history fills, the
            //unwritten slots read as zero
            sum += raw - history.getindexdata(HISTORY_LENGTH - SMOOTH);
            history.addvalue(raw);
            position = (position + 1) % HISTORY_LENGTH;
            if (count < TRACK)
            {
                count++;
            }

            double smoothed = (double)sum / Math.Min(count, SMOOTH);
            double deviation = Math.Abs(smoothed - baseline);
            double low = Math.Max(LOW_MIN, LOW_FACTOR * background);

            if (length == 0)
            {
                if (count > WARMUP && deviation > low)
                {
                    //the moving average lags by about SMOOTH/2 samples, so the deflection began
                    //that much earlier
                    length = 1;
                    peak = deviation;
                    start = (position - 1 - SMOOTH / 2 + HISTORY_LENGTH) % HISTORY_LENGTH;
                }
                else
                {
                    //count stops at TRACK, so these are running means at first, then exponential
                    baseline += (smoothed - baseline) / count;
                    background += (Math.Abs(smoothed - baseline) - background) / count;
                }
                return 0;
            }

            length++;
            peak = Math.Max(peak, deviation);
            if (length > MAX_LENGTH)
            {
                //too long for a blink: the signal has shifted, and the baseline restarts here
                length = 0;
                baseline = smoothed;
                return 0;
            }
            if (deviation > Math.Max(low, END_SHARE * peak))
            {
                return 0;
            }

            //the deflection ends on this sample
            int blinkLength = length;
            length = 0;
            if (blinkLength < MIN_LENGTH || peak < Math.Max(HIGH_MIN, HIGH_FACTOR * background))
            {
                return 0;
            }
            blinkStart = start;
            blinkEnd = position;
            return (byte)Math.Min(255, peak / 4);
        }
    }
}
