/*
 * Checks the EEG algorithms against small inputs whose answers can be worked out by hand. The zone
 * and meter classes are fed one sample at a time, while the filter, wavelet and feature helpers
 * are called once on whole arrays. Each test builds its own instances, so no state carries from
 * one test to the next.
 */
using System;
using RalvoVia.ThinkGear.Algorithms;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class EEGAlgorithmsTests
    {
        [Fact]
        public void ReadyZone_takes_the_band_both_samples_reach_and_steps_down_on_falling_meditation()
        {
            // A fresh ReadyZone reports 255 before any update.
            ReadyZone z = new ReadyZone();
            Assert.Equal(255, z.getZone());
            // Each row is one update, in order: the attention and meditation passed in, whether
            // update reports a change, and the zone it should then hold. Every row depends on the
            // samples before it.
            var steps = new (byte att, byte med, bool changed, byte zone)[] {
                (90, 60, true, 0),   // previous attention 0
                (90, 60, true, 8),
                (90, 56, false, 8),  // 56 is not below 60 - 4
                (90, 55, true, 7),
                (95, 55, true, 8),   // 90 then 95: both only reach 88
                (20, 90, true, 0) };
            foreach (var s in steps)
            {
                Assert.Equal(s.changed, z.update(s.att, s.med));
                Assert.Equal(s.zone, z.getZone());
            }
        }

        [Fact]
        public void MindWanderingMeter_gives_level_5_for_a_flat_spectrum()
        {
            // a click every 512 samples has equal power in every 1 Hz bin, so the band ratio is 1,
            // which is under 2.5, 1.7, 1.5 and 1.2 but not 0.3
            MindWanderingMeter m = new MindWanderingMeter();
            Assert.Equal(0, m.detect(200, 0));
            // With the first call this makes 2048 samples, with the click at offset 384 of each
            // 512-sample block. The meter returns 0 on all of them and gives its level only on the
            // next call.
            for (int i = 0; i < 2047; i++) Assert.Equal(0, m.detect(0, (short)(i % 512 == 384 ? 40 : 0)));
            Assert.Equal(5, m.detect(0, 0));
        }

        [Theory]
        [InlineData(5, 4, 400.0 * 9 / 41)]  // (25 - 16) / (25 + 16), times 4 per cent
        [InlineData(1, 2, -100)]            // -60 % is clamped to -25 %
        public void PositivityMeter_scores_the_alpha_power_balance_of_the_two_channels(int gain1, int gain2, double valence)
        {
            short[] a = new short[5120], b = new short[5120];
            for (int i = 0; i < a.Length; i++)
            {
                // This is a 10 Hz sine of amplitude 30 at 512 samples per second, so 5120 samples
                // span 10 s. Scaling it by the gains makes the channel powers go as the gain
                // squared, for example 25 and 16.
                int s = (int)Math.Round(30 * Math.Sin(2 * Math.PI * 10 * i / 512));
                a[i] = (short)(gain1 * s);
                b[i] = (short)(gain2 * s);
            }
            Assert.Equal(valence, new PositivityMeter().new_detect(200, a, b), 6);
        }

        [Fact]
        public void TaskFamiliarity_weighs_five_features()
        {
            double[] features = new double[35];
            features[24] = 1;
            Assert.Equal(4395.15617934498 - 26293.30025130012, new TaskFamiliarity().new_CalculateTaskFamiliarity(features), 6);
        }

        [Fact]
        public void EEG_band_powers_are_the_peaks_between_the_band_bins()
        {
            double[] rising = new double[51], falling = new double[51];
            // Because each bin holds its own index, a band's peak is its top bin on the rising
            // input and minus its lowest bin on the falling one. Read together, the two results
            // give the bands 1–3, 4–7, 8–9, 10–12, 13–17, 18–30, 31–40 and 41–50.
            for (int i = 0; i < 51; i++) { rising[i] = i; falling[i] = -i; }
            EEG e = new EEG();
            e.EEG_initRangeIndices(1);
            e.EEG_calculateEegPowers(rising, 1);
            Assert.Equal(new double[] { 3, 7, 9, 12, 17, 30, 40, 50 }, e.eegPowers);
            e.EEG_calculateEegPowers(falling, 1);
            Assert.Equal(new double[] { -1, -4, -8, -10, -13, -18, -31, -41 }, e.eegPowers);
        }

        [Fact]
        public void Butter_designs_the_bandpass_of_the_lowpass_prototype()
        {
            // band 0.25..0.75 is centred at fs/4, where it is the half-band order-2 lowpass with z^-1 -> -z^-2:
            // b = [1 2 1]/(2 + sqrt2), a = [1 0 3 - 2sqrt2]
            var r = new TF_PREPROCESSING.Butter().ButterworthBandPassFilter(2, new[] { 0.25, 0.75 });
            double g = 1 / (2 + Math.Sqrt(2));
            Approx.Equal(new[] { g, 0, -2 * g, 0, g }, r.B, 1e-9);
            Approx.Equal(new[] { 1, 0, 0, 0, 3 - 2 * Math.Sqrt(2) }, r.A, 1e-9);
        }

        [Fact]
        public void Filtfilt_runs_the_filter_forwards_and_backwards_from_steady_state()
        {
            var f = new TF_PREPROCESSING.filtfilt();
            double[] click = new double[12], level = new double[12], want = new double[12];
            click[5] = 4;
            want[4] = 1; want[5] = 2; want[6] = 1;
            // Forwards, the two-tap average turns the click of 4 into 2 at samples 5 and 6.
            // Backwards, it gives 1, 2, 1 at samples 4 to 6, so the two delays cancel.
            Approx.Equal(want, f.ZeroPhaseFiltering(new[] { 0.5, 0.5 }, new[] { 1.0, 0 }, click));
            for (int i = 0; i < 12; i++) level[i] = 3;
            // This one-pole filter has a zero-frequency gain of 0.5 / (1 − 0.5) = 1. A constant 3
            // therefore comes back unchanged only if both passes start from the steady state
            // rather than from zero.
            Approx.Equal(level, f.ZeroPhaseFiltering(new[] { 0.5, 0 }, new[] { 1, -0.5 }, level));
        }

        [Fact]
        public void Stationary_wavelet_transform_splits_and_rebuilds_a_signal()
        {
            double[] ones = new double[256], x = new double[256];
            for (int i = 0; i < 256; i++) { ones[i] = 1; x[i] = (i * i) % 7; }
            // The transform gets a copy of the input array. Rows 0 to 4 of the result are details
            // and row 5 is the approximation.
            double[,] c = new TF_PREPROCESSING.TF_eyeblink_v2.SWT().SWT_Fun((double[])ones.Clone(), 5, "coif3");
            for (int i = 0; i < 256; i += 51)
            {
                for (int level = 0; level < 5; level++) Assert.Equal(0, c[level, i], 9);
                Assert.Equal(4 * Math.Sqrt(2), c[5, i], 9); // coif3 low-pass sums to sqrt 2 per level
            }
            c = new TF_PREPROCESSING.TF_eyeblink_v2.SWT().SWT_Fun((double[])x.Clone(), 5, "coif3");
            // The inverse transform must rebuild i² mod 7 sample for sample.
            Approx.Equal(x, new TF_PREPROCESSING.TF_eyeblink_v2.ISWT().ISWT_Fun(c));
        }

        [Fact]
        public void Eyeblink_removal_keeps_a_small_trend_free_signal()
        {
            double[] x = new double[256];
            // The spike 10, −20, 10 has no slope and no offset.
            x[100] = 10; x[101] = -20; x[102] = 10;
            Approx.Equal(x, new TF_PREPROCESSING.TF_eyeblink_v2().eyeblinkv2_fun(x));
        }

        [Fact]
        public void Hjorth_parameters_from_the_signal_and_its_differences()
        {
            // x = 1 -1 1 -1, x' = 1 -2 2 -2, x'' = 1 -3 4 -4: mean squares 1, 13/4, 42/4
            var h = new TF_FEATUREEXTRACTION.hjorth().hjorth_fun(new double[] { 1, -1, 1, -1 }, 0);
            Assert.Equal(1, h.activity, 9);
            Assert.Equal(Math.Sqrt(3.25), h.mobility, 9);
            Assert.Equal(Math.Sqrt(10.5 / 3.25), h.complexity, 9);
        }
    }
}
