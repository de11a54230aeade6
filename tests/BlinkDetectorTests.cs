using System;
using System.Collections.Generic;
using RalvoVia.ThinkGear.Algorithms;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class BlinkDetectorTests
    {
        // First sample, length in samples (100-400 ms) and amplitude in ADC counts of blink-shaped
        // pulses; the third one crosses history position 1536 (three times 512).
        private static readonly int[,] Pulses = { { 300, 51, 250 }, { 900, 100, -400 }, { 1500, 205, 600 }, { 2600, 80, -500 }, { 3300, 180, 350 } };

        // Noise-like EEG, about 25 counts rms: a slow random wander, a 10 Hz rhythm and fast noise.
        private static double[] Eeg(int length, int seed)
        {
            Random random = new Random(seed);
            double[] eeg = new double[length];
            double slow = 0;
            for (int i = 0; i < length; i++)
            {
                slow = 0.97 * slow + 8 * (2 * random.NextDouble() - 1);
                eeg[i] = 50 + slow + 15 * Math.Sin(2 * Math.PI * 10 * i / 512) + 20 * (2 * random.NextDouble() - 1);
            }
            return eeg;
        }

        private static double[] WithPulses(double[] eeg, int[,] pulses)
        {
            double[] data = (double[])eeg.Clone();
            for (int p = 0; p < pulses.GetLength(0); p++)
                for (int k = 0; k <= pulses[p, 1]; k++)
                    data[pulses[p, 0] + k] += pulses[p, 2] * Math.Pow(Math.Sin(Math.PI * k / pulses[p, 1]), 2);
            return data;
        }

        private static List<int[]> Run(double[] data, byte poorSignal, int mode)
        {
            BlinkDetector detector = new BlinkDetector();
            List<int[]> blinks = new List<int[]>();
            for (int i = 0; i < data.Length; i++)
            {
                byte strength = detector.Detect(poorSignal, (short)Math.Round(data[i]), mode);
                if (strength != 0)
                {
                    // the blink's last sample is the current one
                    Assert.Equal((i + 1) % 512, detector.blinkEnd);
                    int span = detector.blinkEnd - detector.blinkStart + (detector.blinkStart < detector.blinkEnd ? 0 : 512);
                    blinks.Add(new int[] { i - span + 1, i, strength });
                }
            }
            return blinks;
        }

        // good contact: 0 on the usual scale (mode 0), 200 on the BMD firmware scale (mode 1)
        [Theory]
        [InlineData(0, 0)]
        [InlineData(200, 1)]
        public void EachPulseGivesOneBlinkSpanningIt(byte goodSignal, int mode)
        {
            List<int[]> blinks = Run(WithPulses(Eeg(4096, 1), Pulses), goodSignal, mode);
            Assert.Equal(Pulses.GetLength(0), blinks.Count);
            for (int p = 0; p < blinks.Count; p++)
            {
                int tolerance = Pulses[p, 1] / 4;
                Assert.InRange(blinks[p][0], Pulses[p, 0] - tolerance, Pulses[p, 0] + tolerance);
                Assert.InRange(blinks[p][1], Pulses[p, 0] + Pulses[p, 1] - tolerance, Pulses[p, 0] + Pulses[p, 1] + tolerance);
            }
            // 250, 350, 400 and 600 counts
            Assert.True(blinks[0][2] < blinks[4][2] && blinks[4][2] < blinks[1][2] && blinks[1][2] < blinks[2][2]);
        }

        [Theory]
        [InlineData(0, 0, "background")]
        [InlineData(0, 0, "spike and step")]
        [InlineData(128, 0, "pulses")] // off the skin on the usual scale
        [InlineData(0, 1, "pulses")]   // no contact on the BMD firmware scale
        public void NoBlinkFromOtherSignalsOrUnderPoorContact(byte poorSignal, int mode, string signal)
        {
            double[] data = Eeg(4096, 2);
            if (signal == "pulses")
                data = WithPulses(data, Pulses);
            if (signal == "spike and step")
                for (int i = 1000; i < data.Length; i++)
                    data[i] += (i < 1015) ? 800 : (i >= 2000) ? 400 : 0;
            Assert.Empty(Run(data, poorSignal, mode));
        }

        [Fact]
        public void AfterAShiftOfTheSignalTheNextBlinkIsFound()
        {
            // a step, too long for a blink, restarts the baseline: the pulse after it is the one blink
            double[] data = Eeg(4096, 2);
            for (int i = 2000; i < data.Length; i++)
                data[i] += 400;
            List<int[]> blinks = Run(WithPulses(data, new int[,] { { 3300, 180, 350 } }), 0, 0);
            Assert.Single(blinks);
            Assert.InRange(blinks[0][1], 3480 - 45, 3480 + 45);
        }

        [Fact]
        public void BlinkFilterFlattensThePulses()
        {
            // short blinks make blocks one smoothing window long; the one at 450 wraps the history
            int[,] pulses = { { 200, 60, 300 }, { 450, 160, -450 }, { 1100, 70, 400 }, { 1500, 200, 550 } };
            double[] eeg = Eeg(2048, 3);
            double[] data = WithPulses(eeg, pulses);
            double[] filtered = new BlinkFilter(512).filter(200, data);
            int next = 0;
            for (int p = 0; p < pulses.GetLength(0); p++)
            {
                // untouched up to a quarter pulse before it; within it, near the background
                int first = pulses[p, 0], last = first + pulses[p, 1];
                for (; next < first - pulses[p, 1] / 4; next++)
                    Assert.Equal(data[next], filtered[next]);
                for (int i = first; i <= last; i++)
                    Assert.InRange(filtered[i] - eeg[i], -Math.Abs(pulses[p, 2]) / 4, Math.Abs(pulses[p, 2]) / 4);
                next = last + pulses[p, 1] / 4;
            }
        }
    }
}
