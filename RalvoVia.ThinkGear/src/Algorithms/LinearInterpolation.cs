/*
 * Resamples integer samples onto new time points piecewise-linearly, walking the sample segments
 * forward once as the requested times advance.
 */
namespace RalvoVia.ThinkGear.Algorithms
{
    public class LinearInterpolation
    {
        private int n;
        private double a;
        private double[] resample;
        private int i;

        public LinearInterpolation() { }

        public double[] interpolate(int[] sampleT, int[] sample, int[] resampleT) {
            n = 1;
            a = ((double)sample[1] - (double)sample[0])/((double)sampleT[1] - (double)sampleT[0]);
            resample = new double[resampleT.Length];
            for (i = 0; i < resampleT.Length; i ++)
            {
                // Assumes resampleT is ascending, since n only moves forward; times before
                // sampleT[0] or past the last sample extrapolate along the first or last segment's
                // slope.
                while (resampleT[i] > sampleT[n] && n < sampleT.Length - 1)
                {
                    n++;
                    a = ((double)sample[n] - (double)sample[n - 1]) / ((double)sampleT[n] - (double)sampleT[n - 1]);
                }
                resample[i] = (double)sample[n - 1] + a * ((double)resampleT[i] - (double)sampleT[n - 1]);
            }
            return resample;
        }
    }
}
