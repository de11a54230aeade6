/*
 * Stores data fragments in a list and also keeps the latest value seen for each headset reading.
 * Every Add through this type updates a private snapshot, which the read-only properties return.
 */
using System.Collections.Generic;

namespace ThinkGear.Formatters
{
    public class FragmentList : List<DataFragment>
    {
        private struct HeadsetStateSnapshot
        {
            public int attention;
            public int meditation;
            public int poorSignal;
            public float raw;
            public EEGValues eegValues;
        };

        /// <summary>
        /// T is boxed as given, so it must match the cast in Add(DataFragment) exactly; for
        /// example, Add(Attention, (byte)5) throws InvalidCastException when unboxed as int.
        /// </summary>
        public void Add<T>(DataFragment.Types d, T v)
        {
            this.Add(new DataFragment(d, v));
        }

        /// <summary>
        /// This hides List.Add rather than overriding it, so calls through a
        /// List&lt;DataFragment&gt; reference, AddRange or Insert skip the snapshot update.
        /// </summary>
        public new void Add(DataFragment d)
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
                // PacketBoundary fragments are stored in the list but change no snapshot value.
                default:
                    break;
            }
        }

        /// <summary>
        /// Before the first matching Add, numeric values are zero and eegValues is null.
        /// </summary>
        private HeadsetStateSnapshot latestData;

        public int Attention 
        { 
            get
            {
                return latestData.attention;
            }
        }

        public int Meditation 
        { 
            get
            {
                return latestData.meditation;
            }
        }

        public int PoorSignal 
        { 
            get
            {
                return latestData.poorSignal;
            }
        }

        /// <summary>
        /// Returns the same instance that was added, so later changes to that object show up here.
        /// </summary>
        public EEGValues EEGValues 
        { 
            get
            {
                return latestData.eegValues;
            }
        }

        public float Raw 
        { 
            get
            {
                return latestData.raw;
            }
        }
    }
}
