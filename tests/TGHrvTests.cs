using System;
using System.Collections.Generic;
using RalvoVia.ThinkGear;
using RalvoVia.ThinkGear.Algorithms;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class TGHrvTests
    {
        // Sharp peaks (20 samples wide) at the given samples over a DC offset with noise, as raw ADC counts;
        // each may have a second peak 40 samples later and a T wave 140 samples later.
        private static short[] Ecg(List<int> beats, int length, double height, int seed, double secondPeak = 0, double tWave = 0)
        {
            Random random = new Random(seed);
            double[] signal = new double[length];
            for (int i = 0; i < length; i++) signal[i] = 2000 + 100 * (random.NextDouble() - 0.5);
            foreach (int beat in beats)
                for (int k = -10; k <= 200 && beat + k < length; k++)
                    if (beat + k >= 0)
                        signal[beat + k] += height * Math.Max(0, 1 - Math.Abs(k) / 10.0) + secondPeak * Math.Max(0, 1 - Math.Abs(k - 40) / 10.0)
                            + tWave * Math.Exp(-(k - 140) * (k - 140) / 450.0);
            short[] samples = new short[length];
            for (int i = 0; i < length; i++) samples[i] = (short)Math.Round(signal[i]);
            return samples;
        }

        private static List<int> Every(int spacing, int length)
        {
            List<int> beats = new List<int>();
            for (int beat = 100; beat < length; beat += spacing) beats.Add(beat);
            return beats;
        }

        // Non-zero results, each with the sample it came on.
        private static List<(int index, int rr)> Feed(TGHrv hrv, short[] samples, int from, int to)
        {
            List<(int, int)> hits = new List<(int, int)>();
            for (int i = from; i < to; i++)
            {
                int rr = hrv.AddData(samples[i]);
                if (rr != 0) hits.Add((i, rr));
            }
            return hits;
        }

        [Theory]
        [InlineData(150)] // shortest spacing: the refractory time must not swallow a beat
        [InlineData(800)] // longest spacing: the start-up must have seen a beat to set the peak level
        public void ReturnsTheBeatSpacingOnEachBeatFromTheSecondOn(int spacing)
        {
            List<int> beats = Every(spacing, 10240);
            List<(int index, int rr)> hits = Feed(new TGHrv(), Ecg(beats, 10240, 1000, 1), 0, 10240);

            // the first beat after 1280 samples of start-up only starts the count
            Assert.True(hits.Count >= beats.FindAll(b => b > 1280).Count - 2, "hits: " + hits.Count);
            foreach ((int index, int rr) in hits)
            {
                Assert.InRange(rr, spacing - 2, spacing + 2);
                Assert.Contains(beats, b => index - b >= 0 && index - b <= 15);
            }
        }

        [Fact]
        public void ResetForgetsTheLastBeat()
        {
            List<int> beats = Every(400, 10240);
            short[] samples = Ecg(beats, 10240, 1000, 2);
            TGHrv hrv = new TGHrv();
            Assert.NotEmpty(Feed(hrv, samples, 0, 4000));

            hrv.Reset();
            List<(int index, int rr)> hits = Feed(hrv, samples, 4000, 10240);
            Assert.True(hits.Count >= beats.FindAll(b => b > 4000 + 1280).Count - 2, "hits: " + hits.Count);
            Assert.All(hits, hit => Assert.InRange(hit.rr, 398, 402));
        }

        [Fact]
        public void FindsTheBeatsAgainAfterTheSignalShrinks()
        {
            List<int> beats = Every(420, 20480);
            short[] samples = Ecg(beats, 20480, 3000, 3);
            Array.Copy(Ecg(beats, 20480, 300, 3), 8000, samples, 8000, 20480 - 8000);

            // the small beats are found again within a few seconds and from then on
            List<(int index, int rr)> hits = Feed(new TGHrv(), samples, 0, 20480).FindAll(hit => hit.index > 12000);
            Assert.True(hits.Count >= beats.FindAll(b => b > 12000).Count - 1, "hits: " + hits.Count);
            Assert.All(hits, hit => Assert.InRange(hit.rr, 418, 422));
        }

        [Fact]
        public void CountsABeatOnceThroughASecondPeakAndATallTWave()
        {
            // a second peak in the refractory time and a T wave in the T-wave time
            List<int> beats = Every(400, 10240);
            short[] samples = Ecg(beats, 10240, 1000, 5, 700, 600);
            List<(int index, int rr)> hits = Feed(new TGHrv(), samples, 0, 10240);
            Assert.True(hits.Count >= beats.FindAll(b => b > 1280).Count - 2, "hits: " + hits.Count);
            Assert.All(hits, hit => Assert.InRange(hit.rr, 398, 402));
        }

        [Fact]
        public void RespiratoryRateFollowsTheBeatSpacingModulation()
        {
            // 15 breaths a minute: the spacing swings 400 +- 40 samples every 4 seconds
            List<int> beats = new List<int>();
            for (double t = 50; t < 32768; t += 400 + 40 * Math.Sin(2 * Math.PI * 0.25 * t / 512))
                beats.Add((int)Math.Round(t));

            double rate = new RespiratoryRate().new_calculateRespiratoryRate(Ecg(beats, 32768, 1000, 4), TGsensorType.BMD);
            Assert.InRange(rate, 14, 16);
        }
    }
}
