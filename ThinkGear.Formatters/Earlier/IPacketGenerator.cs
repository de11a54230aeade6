/*
 * Turns ThinkGear data rows into an encoded byte stream, optionally including raw samples.
 */
namespace ThinkGear.Formatters
{
    public interface IPacketGenerator
    {
        bool EnableRawOutput { get; set; }
        byte[] Packetize(RalvoVia.ThinkGear.DataRow[] d);
    }
}
