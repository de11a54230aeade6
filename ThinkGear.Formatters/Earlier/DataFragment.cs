/*
 * Pairs a type tag with a boxed value; FragmentList unboxes the value according to the tag.
 */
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
        /// Attention, meditation and poor signal must hold an int, Raw a float, and EEGValues an
        /// EEGValues, or FragmentList's casts throw.
        /// </summary>
        public object value;

        public DataFragment(Types type, object v)
        {
            this.type = type;
            value = v;
        }
    }
}
