using System.Collections.Generic;
using System.Linq;
using RalvoVia.ThinkGear.Algorithms;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class EkgTests
    {
        [Fact]
        public void EkgTemplateFromMatrixKeepsWholeRows()
        {
            // Rows {0,0,6} and {0,0,0} lie sqrt(36/3) apart; the 2x2 distances average half of that.
            double[,] rows = { { 0, 0, 6 }, { 0, 0, 0 } };
            EkgTemplate template = new EkgTemplate("a", rows);
            Assert.Equal(System.Math.Sqrt(12) / 2, template.meanDistance, 9);
            Assert.Equal(rows, template.getValues());
            Assert.Equal(new double[,] { { 1, 2, 3 } }, new EkgTemplate("b", new double[,] { { 1, 2, 3 } }).getValues());
        }

        [Fact]
        public void RemoveECGTrendFitsTheMostCommonGradient()
        {
            // A constant window (one gradient, 0) has the constant as its trend.
            Assert.Equal(new double[300], Window(Enumerable.Repeat(5.0, 300).ToArray()));
            // Flat at 0, then steps 1..12: gradients 0..12 in sections of 2; [0,1] holds the flat part,
            // whose fitted line is 0, so the window comes back unchanged.
            double[] steps = new double[300];
            for (int i = 288; i < 300; i++) steps[i] = steps[i - 1] + (i - 287);
            Assert.Equal(steps, Window(steps));
            // Flat, then a ramp of 21 a sample: 0..21 in sections of 3, the ramp's in the last, partial one.
            double[] ramp = Enumerable.Range(0, 300).Select(i => 21.0 * System.Math.Max(i - 29, 0)).ToArray();
            Assert.InRange(Window(ramp)[299], -21, 21);
        }

        [Fact]
        public void RemoveECGTrendSubtractsTheFittedLineAtEachSampleOfEachWindow()
        {
            // A ramp of 3 a sample is all trend; a flat line fits slope 0, and its next window gives 100 new samples.
            Assert.Equal(new double[300], Window(Enumerable.Range(0, 300).Select(i => 3.0 * i).ToArray()));
            Assert.Equal(new double[100], Window(Enumerable.Repeat(5.0, 400).ToArray()));
        }

        [Fact]
        public void EkgSenseKeepsItsLatestBeatsWhileNoneIsValid()
        {
            // Each epoch holds one R peak that passes the beat checks; a mean threshold of 0 accepts none.
            EkgSense sense = new EkgSense(new EkgParameters { artifactStdThreshold = int.MaxValue, lineNoiseThreshold = int.MaxValue, epochValidMeanThreshold = 0 });
            for (int beat = 0; beat < 110; beat++)
            {
                double[] epoch = new double[296];
                epoch[134] = 2000 + beat;
                Assert.False(sense.processData(epoch));
            }
            Assert.Equal(100, sense.currentData.lastTemplateIndex);
        }

        private static double[] Window(double[] samples)
        {
            ECGdetrend detrend = new ECGdetrend();
            List<double> output = null;
            foreach (double s in samples) output = detrend.removeECGTrend((short)s, 200);
            return output.ToArray();
        }
    }
}
