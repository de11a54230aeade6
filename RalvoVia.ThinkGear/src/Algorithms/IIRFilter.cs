/*
 * Filters a sample stream one value at a time with a second-order recursive filter, keeping the
 * last inputs and outputs between calls so each instance serves one stream.
 */
namespace RalvoVia.ThinkGear.Algorithms {
    public class IIRFilter
    {
        double[] A;
        double[] B;
        double[] rawBuffer = new double[3];
        double[] filteredBuffer = new double[2];
        double result;

        public IIRFilter(double[] B, double[] A) {

            this.A = A;
            this.B = B;
        }


        public double applyFilter(double raw) {

            rawBuffer[0] = rawBuffer[1];
            rawBuffer[1] = rawBuffer[2];
            rawBuffer[2] = raw;

            // A[0] is never read; both histories start at zero.
            result = B[0] * rawBuffer[2] + B[1] * rawBuffer[1] + B[2] * rawBuffer[0] - A[1] * filteredBuffer[1] - A[2] * filteredBuffer[0];

            filteredBuffer[0] = filteredBuffer[1];
            filteredBuffer[1] = result;
            return result;
        }


    }

}
