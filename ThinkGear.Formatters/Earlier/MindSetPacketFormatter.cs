using System;
using System.IO;

namespace ThinkGear.Formatters
{
    public class MindSetPacketFormatter : IPacketParser
    {
        // added to differentiate between states
        private enum ParseStates
        {
            ScanForSync,
            ScanSecondSync,
            ScanLength,
            ScanPayload,
            ValidateChecksum,
        };

        /*
         *  The inside of a packet looks like [num1][num2][payload].  The first two bytes (num1 and num2) describe code.  The bottom seven bits (x7f) give the
         *  description of the packet data, and the top bit describes whether the next byte is a length.
         *  The payload is the data that enables one to reconstruct the signal.
         */
        public enum PayloadCodes : byte
        {
            Battery = 0x01,                // 0000000x
            PoorSignal = 0x02,             // 0000000x
            Attention = 0x04,              // 0000000x
            Meditation = 0x05,             // 0000000x

            EEGValues = 0x83,           // 1xxxxxxx
            ModuleEEGValues = 0x81,     // 1xxxxxxx
            Raw = 0x80,                 // 1xxxxxxx
        };

        ParseStates currentState=ParseStates.ScanForSync;
        bool rawOutputEnabled = false;

        public bool EnableRawOutput
        {
            get
            {
                return rawOutputEnabled;
            }
            set
            {
                rawOutputEnabled = value;
            }
        }

        public RalvoVia.ThinkGear.DataRow[] Parse(byte[] b, int length)
        {
            return new RalvoVia.ThinkGear.DataRow[] { };
        }

        private byte ReadByteWithException(System.IO.Stream str)
        {
            int res = str.ReadByte();
            if (res == -1)
                throw new UnexpectedEndOfPacketException();

            return (byte)res;
        }
    }

    public class InvalidPacketException : Exception 
    {
        public InvalidPacketException()
            : base()
        {
            
        }
    }

    public class UnexpectedEndOfPacketException : Exception
    {
        public UnexpectedEndOfPacketException()
            :base()
        {

        }
    }

    public class InvalidPayloadTypeException : Exception
    {
        public InvalidPayloadTypeException()
            : base()
        {

        }
    }
    
        public class InvalidChecksumException : Exception
    {
        public InvalidChecksumException()
            : base()
        {

        }
    }


}
