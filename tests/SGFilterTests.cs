using RalvoVia.ThinkGear.Algorithm.EEGTools;
using RalvoVia.ThinkGear.Algorithms;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class SGFilterTests
    {
        // A degree-2 fit gives back a straight line, also when the data is exactly one window long.
        [Fact]
        public void OneWindowOfALineComesBackUnchanged()
        {
            double[] line = { 10, 12, 14, 16, 18 };
            Assert.Equal(line, new SGFilter().filterData(line, 5, 2), new Close());
            Assert.Equal(line, ArrayBasedFilter.applyingSGFilter(line, 5, 2), new Close());
        }

        // Degree 0 over a one-sample window inverts a 1x1 matrix and leaves the data as it is.
        [Fact]
        public void OneByOneMatrixIsInverted()
        {
            double[] data = { 3, -1, 7 };
            Assert.Equal(data, new SGFilter().filterData(data, 1, 0), new Close());
            double[,] inverse = new double[1, 1];
            Assert.Equal(1, GeneralMathTool.MatrixInversion(new double[,] { { 4 } }, inverse, 1));
            Assert.Equal(0.25, inverse[0, 0], 12);
        }

        private class Close : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) { return System.Math.Abs(a - b) < 1e-9; }
            public int GetHashCode(double a) { return 0; }
        }
    }
}
