/*
 * Holds eight EEG band powers. The array constructor and ToArray use the same order, delta through
 * highGamma, so values round-trip between the two forms.
 */
namespace ThinkGear.Formatters
{
    public class EEGValues
    {
        public float delta, theta, lowAlpha,
            highAlpha, lowBeta, highBeta, lowGamma, highGamma;


         /// <summary>
         /// f needs at least eight elements; any extra elements are ignored, and a shorter array
         /// throws IndexOutOfRangeException.
         /// </summary>
         public EEGValues(float[] f)
             : this()
        {
            delta = f[0];
            theta = f[1];
            lowAlpha = f[2];
            highAlpha = f[3];
            lowBeta = f[4];
            highBeta = f[5];
            lowGamma = f[6];
            highGamma = f[7];
        }
        public EEGValues()
        {
            delta = theta = lowAlpha = highAlpha 
                = lowBeta = highBeta = lowGamma = highGamma = 0;
        }

        public float[] ToArray()
        {
            float[] res = new float[8];
            res[0] = delta;
            res[1] = theta;
            res[2] = lowAlpha;
            res[3] = highAlpha;
            res[4] = lowBeta;
            res[5] = highBeta;
            res[6] = lowGamma;
            res[7] = highGamma;

            return res;
        }
    }
}
