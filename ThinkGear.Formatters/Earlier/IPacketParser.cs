/*
 * Turns the first length bytes of a buffer into data rows.
 */
namespace ThinkGear.Formatters
{
    public interface IPacketParser
    {
        RalvoVia.ThinkGear.DataRow[] Parse(byte[] b, int length);
    }
}
