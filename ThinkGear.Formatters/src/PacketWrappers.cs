/*
 * Holds headset values as typed fragments and as the eight EEG band powers. FragmentList records
 * every DataFragment in order and also keeps the latest value of each type, which its properties
 * read back. EEGValues carries the band powers in a fixed order that ToArray and the array
 * constructor share.
 */
using System.Collections.Generic;

namespace ThinkGear.Formatters
{
    public struct DataFragment
    {
        public enum Types
        {
            PacketBoundary,
            PoorSignal,
            Attention,
            Meditation,
            EEGValues,
            Raw
        }
        
        public Types type;
        /// <summary>
        /// This is a boxed value whose runtime type must match what FragmentList.Add unboxes: int
        /// for PoorSignal, Attention and Meditation, float for Raw, and EEGValues for EEGValues.
        /// </summary>
        public object value;

        public DataFragment(DataFragment.Types type, object v) { this.type = type; this.value = v; }
    }

    public class FragmentList : List<DataFragment>
    {
        /// <summary>
        /// Boxes v and routes it through Add(DataFragment), so the snapshot is updated too. T must
        /// be exactly the unboxed type; for example, a long attention value throws
        /// InvalidCastException.
        /// </summary>
        public void Add<T>(DataFragment.Types d, T v)
        {
            Add(new DataFragment(d, v));
            
        }

        /// <summary>
        /// Hides List.Add rather than overriding it, so adding through a List&lt;DataFragment&gt;
        /// or interface reference skips the snapshot update. PacketBoundary fragments are stored
        /// but change no snapshot value.
        /// </summary>
        public void Add(DataFragment d)
        {
            base.Add(d);
            switch (d.type)
            {
                case DataFragment.Types.Attention:
                    latestData.attention = (int)d.value;
                    break;
                case DataFragment.Types.EEGValues:
                    latestData.eegValues = (EEGValues)d.value;
                    break;
                case DataFragment.Types.Meditation:
                    latestData.meditation = (int)d.value;
                    break;
                case DataFragment.Types.PoorSignal:
                    latestData.poorSignal = (int)d.value;
                    break;
                case DataFragment.Types.Raw:
                    latestData.raw = (float)d.value;
                    break;
            }
        }

        /// <summary>
        /// Holds the latest value seen for each type. Numbers start at zero and eegValues at null
        /// until a fragment sets them.
        /// </summary>
        private struct HeadsetStateSnapshot
        {
            public int attention;
            public int meditation;
            public int poorSignal;
            public float raw;
            public EEGValues eegValues;
        }

        HeadsetStateSnapshot latestData;

        public int Attention { get { return latestData.attention; } }

        public int Meditation { get { return latestData.meditation; } }
        
        public int PoorSignal { get { return latestData.poorSignal; } }

        public EEGValues EEGValues { get { return latestData.eegValues; } }
        
        public float Raw { get { return latestData.raw; } }

    }

    public class EEGValues
    {
        public float delta = 0.0f;
        public float theta = 0.0f;
        public float lowAlpha = 0.0f;
        public float highAlpha = 0.0f;
        public float lowBeta = 0.0f;
        public float highBeta = 0.0f;
        public float lowGamma = 0.0f;
        public float highGamma = 0.0f;

        public EEGValues() { }
        /// <summary>
        /// f needs at least eight elements, in the same order that ToArray returns.
        /// </summary>
        public EEGValues(float[] f) 
        {
            delta = f[0];
            theta = f[1];
            lowAlpha =f[2];
            highAlpha = f[3];
            lowBeta =f[4];
            highBeta = f[5];
            lowGamma = f[6];
            highGamma = f[7];
        }

        public float[] ToArray() {
            float[] array = new float[8];
            array[0] = delta;
            array[1] = theta;
            array[2] = lowAlpha;
            array[3] = highAlpha;
            array[4] = lowBeta;
            array[5] = highBeta;
            array[6] = lowGamma;
            array[7] = highGamma;
            return array;
        }
    }
}
