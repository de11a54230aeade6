/*
 * Checks single behaviours of the ThinkGear algorithms: that the positivity meter measures channel
 * 1 after blink filtering, that two meters fed the same samples agree, that the eSense ratio takes
 * values above 2^31, that the eSense dampened level holds at 0, and that the Hjorth filter handles
 * input shorter than its coefficients. Each test builds its own objects, so the tests do not
 * depend on their run order.
 */
using System;
using RalvoVia.ThinkGear.Algorithms;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class AlgorithmSlipsTests
    {
        [Fact]
        public void PositivityMeterMeasuresTheBlinkFilteredSignal()
        {
            // Channel 1 is channel 2 plus a 300 ms blink-shaped pulse: the valence of channel 1 must be
            // the one of its blink-filtered copy (rounded to whole counts), by block and by sample.
            Random noise = new Random(7);
            // This is ten seconds of data at the 512 Hz rate the sine terms assume. Channel 2 is a
            // 10 Hz rhythm of 20 counts plus uniform noise of up to 30 counts. The noise comes
            // from a fixed seed, so every run sees the same data.
            short[] ch1 = new short[5120], ch2 = new short[5120];
            for (int i = 0; i < ch1.Length; i++)
            {
                ch2[i] = (short)(20 * Math.Sin(2 * Math.PI * 10 * i / 512) + noise.Next(-30, 31));
                // The raised-cosine pulse covers samples 1700 to 1849, which is 150 samples or
                // about 293 ms. It rises from 0 to a peak of 400 counts at sample 1775 and falls
                // back to 0.
                ch1[i] = (short)(ch2[i] + (i >= 1700 && i < 1850 ? 200 * (1 - Math.Cos(2 * Math.PI * (i - 1700) / 150)) : 0));
            }
            double[] filtered = new BlinkFilter(512).filter(200, Array.ConvertAll(ch1, v => (double)v));
            // The reference valence comes from the whole-record path. It uses the filtered channel
            // 1 rounded back to whole counts and the untouched channel 2, with 200 as the first
            // argument, as in every other call.
            double expected = new PositivityMeter().new_detect(200, Array.ConvertAll(filtered, v => (short)Math.Round(v)), ch2);

            Assert.Equal(expected, new PositivityMeter().new_detect(200, ch1, ch2), 1.0);
            PositivityMeter streamed = new PositivityMeter();
            double valence = streamed.detect(0, 0, 0);
            // The streaming path takes one sample pair per call. Only the valence returned after
            // the last sample is kept and compared with the whole-record result, within 1.
            for (int i = 0; i < ch1.Length; i++) valence = streamed.detect(200, ch1[i], ch2[i]);
            Assert.Equal(expected, valence, 1.0);
        }

        [Fact]
        public void TwoPositivityMetersFedSideBySideGiveTheSameValence()
        {
            PositivityMeter first = new PositivityMeter(), second = new PositivityMeter();
            short[] ch1 = Signal.Eeg(0, 5120), ch2 = Signal.Eeg(1000, 5120);
            double valence1 = 0, valence2 = 0;
            for (int i = 0; i < ch1.Length; i++)
            {
                valence1 = first.detect(200, ch1[i], ch2[i]);
                valence2 = second.detect(200, ch1[i], ch2[i]);
            }
            Assert.NotEqual(200, valence1);
            // The two meters are built alike and fed identical pairs in alternation. Exact
            // equality therefore fails if either meter's result depends on state the other one
            // changes.
            Assert.Equal(valence1, valence2);
        }

        [Fact]
        public void ESenseRatioUsesBitsAbove31()
        {
            // log2 in eighths: 2^32 over 1 gives 32·8.
            eSense attention = new eSense();
            attention.ESENSE_reset(eSense.ESENSE_ATTENTION);
            // Band 5 holds 2^32 and band 1 holds 1. Their quotient has log2 32, and 32 in eighths
            // gives the expected 256.
            attention.ESENSE_update(new double[] { 0, 1, 0, 0, 0, 4294967296.0, 0, 0 });
            Assert.Equal(256, attention.rawRatio);
        }

        [Fact]
        public void ESenseDampenedLevelStaysWithinZeroToTen()
        {
            // A steady ratio scales to 40, below the floor of 60 that the level lifts towards from 0 after a reset.
            eSense meditation = new eSense();
            meditation.ESENSE_reset(eSense.ESENSE_MEDITATION);
            for (int i = 0; i < 8; i++) meditation.ESENSE_update(new double[] { 0, 1, 1, 1, 1, 1, 0, 0 });
            // After eight identical updates the scaled value is already 40, while the dampened
            // value has not moved from 0.
            Assert.Equal(40, meditation.ESENSE_getValue());
            Assert.Equal(0, meditation.ESENSE_getDampenedValue());
        }

        [Fact]
        public void HjorthFilterPadsInputShorterThanTheFilter()
        {
            // Moving sum over three samples: {1, 1+2}.
            Assert.Equal(new double[] { 1, 3 }, new TF_FEATUREEXTRACTION.Hjorth_Filter().Applyfilter(new double[] { 1, 1, 1 }, new double[] { 1, 0, 0 }, new double[] { 1, 2 }));
        }
    }
}
