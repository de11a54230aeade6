/*
 * Feeds synthetic one-second EEG-like blocks of 512 samples into eSenseChannel and checks its
 * signal-quality counter badWaveDetected and its eSenseAtt and eSenseMed values. A channel fed
 * beta-heavy blocks must end with the higher eSenseAtt and one fed alpha-heavy blocks with the
 * higher eSenseMed. Flat or clipped blocks, the TGAM sensor, or a firmware value of 0 must push
 * badWaveDetected to 128 or more and keep eSenseAtt at 0.
 */
using System;
using RalvoVia.ThinkGear;
using RalvoVia.ThinkGear.Algorithms;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class eSenseChannelTests
    {
        // One second of EEG-like raw (512 Hz): delta, theta, alpha (10 Hz) and beta (22, 26 Hz) waves
        // with seeded random phases and noise, on a DC offset.
        private static short[] Block(Random rnd, double alpha, double beta)
        {
            // Fresh phases for each of the five sines in every block, so consecutive blocks
            // differ.
            double[] ph = new double[5];
            for (int k = 0; k < ph.Length; k++) ph[k] = rnd.NextDouble() * 2 * Math.PI;
            short[] raw = new short[512];
            for (int i = 0; i < raw.Length; i++)
            {
                // i/512 spans one second, so each multiplier of t is a frequency in Hz.
                double t = 2 * Math.PI * i / 512.0;
                raw[i] = (short)(1000 + 150 * Math.Sin(2 * t + ph[0]) + 100 * Math.Sin(5 * t + ph[1])
                    + alpha * Math.Sin(10 * t + ph[2]) + beta * (Math.Sin(22 * t + ph[3]) + Math.Sin(26 * t + ph[4]))
                    + 20 * (rnd.NextDouble() - 0.5));
            }
            return raw;
        }

        [Fact]
        public void CleanBlocksGiveGoodSignalAndESenseFollowingTheBands()
        {
            Random rnd = new Random(5);
            eSenseChannel betaRich = new eSenseChannel(1);
            eSenseChannel alphaRich = new eSenseChannel(2);
            for (int s = 0; s < 8; s++)
            {
                // four seconds alternating alpha and beta, then four of one kind each
                double alpha = s < 4 ? (s % 2 == 0 ? 240 : 40) : 40;
                // For the first four blocks alpha + beta is always 280, alternating 240/40 and
                // 40/240.
                double beta = s < 4 ? 280 - alpha : 200;
                betaRich.calcPS_and_eSense(Block(rnd, alpha, beta), 200, TGsensorType.BMD, true);
                // alphaRich copies betaRich's first four blocks, then gets alpha 200 and beta 40.
                alphaRich.calcPS_and_eSense(Block(rnd, s < 4 ? alpha : 200, s < 4 ? beta : 40), 200, TGsensorType.BMD, true);
                // Checked after every block, so clean data must never reach 29.
                Assert.True(betaRich.badWaveDetected < 29 && alphaRich.badWaveDetected < 29);
            }
            Assert.True(betaRich.eSenseAtt.ESENSE_getValue() > alphaRich.eSenseAtt.ESENSE_getValue());
            Assert.True(alphaRich.eSenseMed.ESENSE_getValue() > betaRich.eSenseMed.ESENSE_getValue());
            Assert.True(alphaRich.eSenseAtt.ESENSE_getValue() > 0 && betaRich.eSenseMed.ESENSE_getValue() > 0);
        }

        [Theory]
        [InlineData("flat", 200, TGsensorType.BMD)]
        [InlineData("clipped", 200, TGsensorType.BMD)]
        [InlineData("clean", 200, TGsensorType.TGAM)]
        [InlineData("clean", 0, TGsensorType.BMD)]
        public void PoorBlocksGiveHighValueAndNoESense(string kind, byte fw, TGsensorType sensor)
        {
            eSenseChannel channel = new eSenseChannel(1);
            short[] raw = Block(new Random(1), 200, 200);
            for (int i = 0; i < raw.Length; i++)
            {
                // Alternating 100 and 101: almost no variation.
                if (kind == "flat") raw[i] = (short)(100 + i % 2);
                // Deviation from the offset is amplified thirty-fold and clamped to -2048..2047,
                // so most samples sit at the limits.
                if (kind == "clipped") raw[i] = (short)Math.Clamp((raw[i] - 1000) * 30, -2048, 2047);
            }
            for (int s = 0; s < 5; s++)
            {
                // The same block is fed five times so the counter can build up.
                channel.calcPS_and_eSense(raw, fw, sensor, true);
            }
            Assert.True(channel.badWaveDetected >= 128);
            Assert.Equal(0, channel.eSenseAtt.ESENSE_getValue());
        }
    }
}
