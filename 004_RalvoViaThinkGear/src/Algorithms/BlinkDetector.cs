// Placeholder so that the build compiles; replaced by the real detector (issue 4).
namespace RalvoVia.ThinkGear.Algorithms
{
    public class BlinkDetector
    {
        public int blinkStart, blinkEnd;
        public byte Detect(byte poorSignal, short raw, int mode) { return 0; }
    }
}
