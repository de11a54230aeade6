/*
 * Packs ThinkGear data rows into one binary stream of frames, each starting with the two-byte sync
 * header. Packetize walks the rows in order. Poor-signal, attention and meditation values, and EEG
 * band powers, share one header until the next raw row starts a new frame. EEG band powers are
 * decoded from 24-bit integers and re-encoded by GetEEGBytes as big-endian floats. Raw samples are
 * written only when EnableRawOutput is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ThinkGear.Formatters
{
    public class ConnectorBinaryPacketFormatter : IPacketGenerator
    {
        /// <summary>
        /// Only EEGValues and Raw are written from this enum; single-byte rows write (byte)row.Type
        /// as their code instead.
        /// </summary>
        public enum PayloadCodes : byte
        {
            Battery = 0x01,
            PoorSignal = 0x02,
            Attention = 0x04,
            Meditation = 0x05,

            EEGValues=0x81,
            Raw=0x80,
        };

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

        bool rawOutputEnabled=false;

        public byte[] Packetize(RalvoVia.ThinkGear.DataRow[] dataRows)
        {
            

            List<byte> result = new List<byte>();

            // Tracks whether the current group of non-raw rows already has its sync header, so
            // consecutive values share one header.
            bool headerWritten = false;

           // One instance is reused for every EEG row; each row overwrites all eight fields before
           // it is encoded.
           var e=new EEGValues();

           for (int i = 0; i < dataRows.Length; i++)
           {
               var row = dataRows[i];
               
               switch (row.Type)
               {
                       // single bytes get sent once on boundaries
                   case RalvoVia.ThinkGear.Code.POOR_SIGNAL:
                   case RalvoVia.ThinkGear.Code.ATTENTION:
                   case RalvoVia.ThinkGear.Code.MEDITATION:
                           // For example, poor signal, attention and meditation rows in a row give
                           // AA AA followed by three code/value byte pairs.
                           if(!headerWritten){
                               result.AddRange(header);
                               headerWritten=true;
                           }
                           result.Add((byte)row.Type);
                           result.Add(row.Data[0]);
                       break ;

                       // these have multiple values, so we'll go and process them.
                   case RalvoVia.ThinkGear.Code.EEG_VALUES:
                           if(!headerWritten)
                               result.AddRange(header);
                           result.Add((byte)PayloadCodes.EEGValues);

                           // Each band is a 24-bit big-endian unsigned value, for example bytes 01
                           // 02 03 give 0x010203 = 66051, stored as a float.
                           e.delta = (uint)((row.Data[0]<<16)+(row.Data[1]<<8)+(row.Data[2]));
                           e.theta = (uint)((row.Data[3]<<16)+(row.Data[4]<<8)+(row.Data[5]));
                           e.lowAlpha = (uint)((row.Data[6]<<16)+(row.Data[7]<<8)+(row.Data[8]));
                           e.highAlpha = (uint)((row.Data[9]<<16)+(row.Data[10]<<8)+(row.Data[11]));
                           e.lowBeta = (uint)((row.Data[12]<<16)+(row.Data[13]<<8)+(row.Data[14]));
                           e.highBeta= (uint)((row.Data[15]<<16)+(row.Data[16]<<8)+(row.Data[17]));
                           e.lowGamma= (uint)((row.Data[18]<<16)+(row.Data[19]<<8)+(row.Data[20]));
                           e.highGamma= (uint)((row.Data[21]<<16)+(row.Data[22]<<8)+(row.Data[23]));

                           // Appends the 33-byte block: the length byte 32, then eight 4-byte
                           // floats.
                           result.AddRange(GetEEGBytes(e));
                           headerWritten=true;
                       break;

                   case RalvoVia.ThinkGear.Code.RAW:

                           // Every raw sample gets its own header, its code and a length byte of
                           // 2, followed by the two sample bytes.
                           if (EnableRawOutput)
                           {
                               result.AddRange(header);
                               result.Add((byte)PayloadCodes.Raw);
                               result.Add(0x02);

                               result.Add(row.Data[0]);
                               result.Add(row.Data[1]);
                           }

                           // Reset even when raw output is off, so a raw row always closes the
                           // current group and the next value row writes a fresh header.
                           headerWritten = false;
                       break;
                       // Battery doesn't really exist, just gets a message when low
                   case RalvoVia.ThinkGear.Code.BATTERY:
                       break;

               }
           }

           return result.ToArray();
        }
        byte[] header=new byte[]{170,170};
        EEGValues e = new EEGValues();

        /// <summary>
        /// Expects exactly eight values from ToArray, since 1 + 8 × 4 = 33 fills the buffer.
        /// </summary>
        public byte[] GetEEGBytes(EEGValues e)
        {

            float[] floatArray = e.ToArray();

            byte[] result = new byte[33];

            // With eight floats this is 32, the payload length that follows.
            result[0] = (byte)(floatArray.Length * 4);

            for (int i=0;i<floatArray.Length;i++)
            {
                
                var convertedbytes = BitConverter.GetBytes(floatArray[i]);

                // Reversing on little-endian machines makes the output big-endian IEEE 754 on any
                // platform.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(convertedbytes);

                
                Array.Copy(convertedbytes, 0, result, 1 + i * 4, 4);
            }

            return result;
        }
    }
}
