/*
 * Example: reads a headset through the Connector library and prints each DataRow as it arrives.
 *
 *   dotnet run --project examples/ConnectorExample -- COM1
 *
 * Ends, closing the Connector, at the end of its input.
 */
using System;
using RalvoVia.ThinkGear;

namespace ConnectorExample
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: ConnectorExample <port name, e.g. COM1>");
                return;
            }
            Connector connector = new Connector();
            connector.DeviceConnected += OnDeviceConnected;
            connector.Connect(args[0]);

            while (Console.ReadLine() != null) { }
            connector.Close();
        }

        static void OnDeviceConnected(object sender, Connector.DeviceEventArgs e)
        {
            Console.WriteLine("Device connected on " + e.Device.PortName);
            e.Device.DataReceived += OnDataReceived;
        }

        static void OnDataReceived(object sender, Device.DataEventArgs e)
        {
            foreach (DataRow row in e.DataRowArray)
            {
                Console.WriteLine(row.Type + ": " + Value(row));
            }
        }

        // One byte as a number, two bytes as a signed raw sample, else the bytes in hex.
        static string Value(DataRow row)
        {
            if (row.Data.Length == 1)
                return row.Data[0].ToString();
            if (row.Data.Length == 2)
                return ((short)((row.Data[0] << 8) | row.Data[1])).ToString();
            return BitConverter.ToString(row.Data);
        }
    }
}
