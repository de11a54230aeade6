using System;

namespace RalvoVia.ThinkGear
{
    /// <summary>
    /// A headset on a port. The Connector delivers each packet's DataRows through DataReceived;
    /// two Devices of the same port and headset ID are the same device.
    /// </summary>
    public class Device
    {
        public class DataEventArgs : EventArgs
        {
            public DataRow[] DataRowArray;

            public DataEventArgs(DataRow[] dataRowArray)
            {
                this.DataRowArray = dataRowArray;
            }
        }

        public string PortName;
        public int HeadsetID;

        public event EventHandler<DataEventArgs> DataReceived = delegate { };

        public Device(string portName, int headsetID)
        {
            this.PortName = portName;
            this.HeadsetID = headsetID;
        }

        public void Deliver(DataRow[] dataRowArray)
        {
            this.DataReceived(this, new DataEventArgs(dataRowArray));
        }

        public override bool Equals(object obj)
        {
            Device d = obj as Device;
            return d != null && d.PortName == this.PortName && d.HeadsetID == this.HeadsetID;
        }

        public override int GetHashCode()
        {
            return (this.PortName ?? "").GetHashCode() ^ this.HeadsetID;
        }
    }
}
