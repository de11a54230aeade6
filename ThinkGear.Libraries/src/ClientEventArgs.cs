/*
 * Event argument types that carry a connected TCP client, an error kind, a status kind with an
 * integer reading, or a headset port name.
 */
using System;
using System.Net.Sockets;

namespace ThinkGear.Libraries
{
    public class ClientEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the same TcpClient reference passed to the constructor, not a copy.
        /// </summary>
        public TcpClient client;

        public ClientEventArgs(TcpClient client)
        {
            this.client = client;
        }
    }

    public class ErrorEventArgs : EventArgs
    {
        public enum ErrorType
        {
            ScanError,
            AbruptDisconnectError,
            TimeoutError
        };

        public ErrorType type;

        public ErrorEventArgs(ErrorType e)
        {

            type = e;
        }
    }

    public class StatusEventArgs : EventArgs
    {
        public enum StatusType
        {
            BatteryLow
        }

        public StatusType type;

        private Int32 _value;
        /// <summary>
        /// Read-only to handlers; only the constructor sets the backing field, unlike the public
        /// type field.
        /// </summary>
        public Int32 value
        {
            get
            {
                return _value;
            }
        }

        public StatusEventArgs(StatusType s, Int32 value)
        {
            type = s;
            _value = value;
        }
    }

    public class HeadsetEventArgs : EventArgs
    {
        public string portName;

        public HeadsetEventArgs(string portName)
        {
            // Stored as given; null is not rejected.
            this.portName = portName;
        }

    }
}
