// Placeholder so that the build compiles; replaced by the real detector (issue 3).
namespace RalvoVia.ThinkGear.Algorithms
{
    public class TGHrv
    {
        public int AddData(short sample) { return 0; }
        public void Reset() { }
    }
}
