/*
 * Checks the heart-rate algorithms. Fitness level and target rate are table lookups. Acceleration,
 * recovery and power are fed one rate per call. The ECG checks and distance statistics run on
 * fixed arrays. The timed classes measure elapsed time from a private start field, so
 * SecondsSinceStart rewrites it by reflection and moves their clock instead of waiting.
 */
using System;
using System.Reflection;
using RalvoVia.ThinkGear.Algorithms;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class HeartAlgorithmsTests
    {
        // These classes time beats with DateTime.Now from a private start; moving start back stands for waiting.
        private static void SecondsSinceStart(object algorithm, double seconds)
        {
            // Sets start to now minus the given seconds, which relies on the field being named
            // start.
            algorithm.GetType().GetField("start", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(algorithm, DateTime.Now.AddSeconds(-seconds));
        }

        [Theory]
        [InlineData(22, "Female", 75, "Average")]
        [InlineData(70, "Male", 54, "Athlete")]
        [InlineData(40, "Other", 60, "")]
        public void HeartFitnessLevel_looks_up_the_resting_rate_table(int age, string gender, int rate, string level)
        {
            // A gender outside the table gives an empty level.
            Assert.Equal(level, new HeartFitnessLevel().getHeartFitnessLevel(age, gender, rate));
        }

        [Fact]
        public void TargetHeartRate_takes_the_zone_share_of_the_maximum_rate()
        {
            // female maximum 226 - 40 = 186; aerobic 70..80 % = 130.2..148.8
            Assert.Equal(new[] { 130, 149 }, new TargetHeartRate().getTargetHeartRate(40, "Female", "Aerobic"));
            // An empty gender gives −1 for both limits.
            Assert.Equal(new[] { -1, -1 }, new TargetHeartRate().getTargetHeartRate(40, "", "Aerobic"));
        }

        [Fact]
        public void HeartRateAcceleration_compares_beat_rates_of_windows_one_update_apart()
        {
            HeartRateAcceleration h = new HeartRateAcceleration();
            double[] r = null;
            // Makes one call per simulated second. Before 30 s each call reports −1 first.
            for (int t = 0; t <= 30; t++)
            {
                SecondsSinceStart(h, t);
                r = h.getAcceleration(60, 200);
                if (t < 30) Assert.Equal(-1, r[0]);
            }
            Approx.Equal(new double[] { 60, 0 }, r, 1); // 31 beats in 30 s, first measurement (slack for clock reads)
            // the window slid by 10 s (21 beats kept at 0..20 s); 20 more beats at 20.5..30 s
            for (double t = 20.5; t <= 30; t += 0.5)
            {
                SecondsSinceStart(h, t);
                r = h.getAcceleration(60, 200);
            }
            Approx.Equal(new double[] { 80, 120 }, r, 1); // 40 intervals in 30 s; (80 - 60) / 10 s per minute
            // A second argument of 0 gives −1 at once.
            Assert.Equal(-1, h.getAcceleration(60, 0)[0]);
        }

        [Fact]
        public void HeartRateRecovery_is_the_early_peak_less_the_final_median()
        {
            HeartRateRecovery h = new HeartRateRecovery();
            h.enableHeartRateRecovery();
            int[] rates = { 180, 180, 180, 180, 180, 120, 130, 150, 140, 135, 125, 145, 110, 115, 118, 100, 90, 95, 105, 85 };
            // Calls right after enabling return −501. The next call gives the recovery only after
            // the clock moves to 61 s.
            foreach (int rate in rates) Assert.Equal(-501, h.getHeartRateRecovery(rate, 200));
            SecondsSinceStart(h, 61);
            // the first five are dropped, peak of the next ten 150, median of the last five 95
            Assert.Equal(55, h.getHeartRateRecovery(0, 200));
        }

        [Fact]
        public void HeartPower_sums_rises_from_the_fifth_beat_and_caps_at_100()
        {
            HeartPower p = new HeartPower();
            int[] rates = { 60, 60, 60, 60, 70, 100, 150, 130, 150, 170, 190, 210 };
            // rises of 2..20 count fully, 21..39 count 20, others nothing
            int[] want = { -1, -1, -1, -1, 10, 30, 30, 30, 50, 70, 90, 100 };
            // From the fifth rate on, 60 to 70 adds 10 and 70 to 100 adds 20. The rise of 50 and
            // the fall add nothing. Rises of 20 bring 50, 70 and 90, and 110 is capped to 100.
            Assert.Equal(want, Array.ConvertAll(rates, r => p.getPower(r, 200)));
            Assert.Equal(-1, p.getPower(80, 0));
        }

        [Fact]
        public void ECGmechanicalNoiseDetect_flags_each_full_window_by_its_spread()
        {
            ECGmechanicalNoiseDetect d = new ECGmechanicalNoiseDetect();
            short r = 0;
            // +-1000: variance 1e6 and energy 5.12e8 are within the limits, so 100
            for (int i = 0; i < 512; i++) r = d.detectMechanicalNoise((short)(i % 2 == 0 ? 1000 : -1000), 200);
            Assert.Equal(100, r);
            // +-10000: variance 1e8 is past 1e7, so 0
            for (int i = 0; i < 512; i++) r = d.detectMechanicalNoise((short)(i % 2 == 0 ? 10000 : -10000), 200);
            Assert.Equal(0, r);
        }

        [Fact]
        public void EkgDetectLowAmp_reports_the_median_correlation_of_eight_epochs()
        {
            EkgDetectLowAmp d = new EkgDetectLowAmp();
            double[] beat = new double[121];
            for (int i = 0; i < beat.Length; i++) beat[i] = i % 10;
            // The first seven epochs return −1, and the eighth gives the median.
            for (int i = 0; i < 7; i++) Assert.Equal(-1.0, d.checkData(beat));
            Assert.Equal(1.0, d.checkData(beat), 9); // identical epochs correlate fully
        }

        [Fact]
        public void DistanceArray_statistics_leave_out_the_diagonal_where_named()
        {
            DistanceArray a = new DistanceArray(3, 3);
            a.array = new double[,] { { 0, 1, 2 }, { 1, 0, 4 }, { 2, 4, 0 } };
            // The nine entries sum to 14. Without the diagonal, the sorted values 1, 1, 2, 2, 4, 4
            // have median 2.
            Assert.Equal(14.0 / 9, a.mean(), 9);
            Assert.Equal(14.0 / 6, a.meanNoDiagonal(), 9);
            Assert.Equal(2, a.medianNoDiagonal(), 9);
            // Column means are (0+1+2)/3, (1+0+4)/3 and (2+4+0)/3.
            Approx.Equal(new[] { 1, 5.0 / 3, 2 }, a.colMean());
            Approx.Equal(new double[] { 1, 0, 4 }, a.getRow(1));
            // Rows 0 and 2 of column 1.
            Assert.Equal(new double[,] { { 1 }, { 4 } }, a.subArray(new[] { 0, 2 }, new[] { 1 }).array);
        }
    }
}
