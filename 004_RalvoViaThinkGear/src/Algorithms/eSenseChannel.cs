// Placeholder so that the build compiles; replaced by the real estimate (issue 5).
namespace RalvoVia.ThinkGear.Algorithms
{
    public class eSenseChannel
    {
        public eSense eSenseAtt = new eSense();
        public eSense eSenseMed = new eSense();
        public int badWaveDetected = 200;
        public eSenseChannel(int channel) { }
        public void calcPS_and_eSense(short[] raw, byte fwPoorSignal, TGsensorType sensorType, bool isEEG) { }
    }
}
