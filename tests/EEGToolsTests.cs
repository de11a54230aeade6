using RalvoVia.ThinkGear.Algorithm.EEGTools;
using RalvoVia.ThinkGear.Algorithms;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class EEGToolsTests
    {
        [Fact]
        public void PearsonCorrelationOfPartlyOrderedSeries()
        {
            // Sxy = 4, Sxx = Syy = 5, so r = 4/5.
            Assert.Equal(0.8, StatTool.pearsoncorr(new double[] { 1, 2, 3, 4 }, new double[] { 1, 3, 2, 4 }), 12);
        }

        [Fact]
        public void TrimTrendFilterRemovesTheSlopeAndTheTrimmedMean()
        {
            // {0,1,1,0} on a slope of 0.1: every point lies within 1.5 deviations, the fitted slope is 0.1
            // and the detrended {0,1,1,0} has mean 0.5.
            double[] data = { 0.1, 1.2, 1.3, 0.4 };
            double[] expected = { -0.5, 0.5, 0.5, -0.5 };
            double b0 = 0, b1 = 0;
            Assert.Equal(expected, DetrendTool.TrimTrendFilter(data, 1.5), (p, q) => System.Math.Abs(p - q) < 1e-9);
            Assert.Equal(expected, DetrendTool.TrimTrendFilter(data, 1.5, ref b0, ref b1), (p, q) => System.Math.Abs(p - q) < 1e-9);
            Assert.Equal(0.5, b0, 9);
            Assert.Equal(0.1, b1, 9);
        }

        [Fact]
        public void LinearRegressGivesCoefficientsAndTheirSpreads()
        {
            // b = 18/20, a = -2/20, residuals {.1,.2,-.7,.4} sum to .7 in squares, Sxx = 5:
            // sb = sqrt(.7/2/5), sa = sb*sqrt(14/4), err = sqrt(.7/3).
            double a = 0, b = 0, sa = 0, sb = 0, err = 0;
            RegressionTool.LinearRegress(new double[] { 0, 1, 2, 3 }, new double[] { 0, 1, 1, 3 }, ref a, ref b, ref sa, ref sb, ref err);
            Assert.Equal(-0.1, a, 9);
            Assert.Equal(0.9, b, 9);
            Assert.Equal(System.Math.Sqrt(0.07), sb, 9);
            Assert.Equal(System.Math.Sqrt(0.245), sa, 9);
            Assert.Equal(System.Math.Sqrt(0.7 / 3), err, 9);
        }

        [Fact]
        public void LinearInterpolationsCrossSeveralKnotsBetweenOutputPoints()
        {
            // y = t² at knots 0..3: 0.5 lies on the segment 0–1 and 2.5 on 4–9, 3 is the last knot.
            Assert.Equal(new double[] { 0.5, 6.5 }, Resampling.linearinterpolate(new double[] { 0, 1, 2, 3 }, new double[] { 0, 1, 4, 9 }, new double[] { 0.5, 2.5 }));
            Assert.Equal(new double[] { 9 }, new LinearInterpolation().interpolate(new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 4, 9 }, new int[] { 3 }));
        }
    }
}
