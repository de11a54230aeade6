/*
 * Turns ThinkGear data rows into carriage-return-separated JSON objects encoded as UTF-8.
 * Packetize collects attention, meditation and poor signal into one combined MindSetPacket, which
 * InitializePacket creates when it is first needed. Blink and raw rows first flush any pending
 * combined packet, so the output keeps the input order. Any packet still pending at the end is
 * flushed last.
 */
using System;
using System.Collections.Generic;

using ThinkGear.Formatters;
using System.Text;

using Jayrock.Json;
using Jayrock.Json.Conversion;

namespace ThinkGear.Formatters
{
    public class JsonPacketFormatter : IPacketGenerator
    {
        public class RawPacket{
            public float rawEeg;
        }
    
        public class BlinkPacket{
            public int blinkStrength; 
        }
        public class MindSetPacket
        {
            
            public class ESensePacket
            {
                public int attention;
                public int meditation;
            }
            
            /// <summary>
            /// No row type fills this here; EEG rows only create the combined packet, so eegPower
            /// keeps the zeros set by the constructor.
            /// </summary>
            public ESensePacket eSense;
            public EEGValues eegPower;
            public int poorSignalLevel;

            public MindSetPacket()
            {
                eSense = new ESensePacket();
                eegPower = new EEGValues();
            }
        }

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

        public byte[] Packetize(RalvoVia.ThinkGear.DataRow[] dataRows)
        {
            List<String> resultStrings = new List<string>();

            // Null means no combined values are pending; the blink and raw objects are reused
            // because each is exported right after it is filled.
            MindSetPacket combinedPacket =null;
            RawPacket rawpacket = new RawPacket();
            BlinkPacket blinkpacket = new BlinkPacket();
            for (int i = 0; i < dataRows.Length; i++)
            {
                var row = dataRows[i];

                // Initialize packet
                InitializePacket(ref combinedPacket, row.Type);


                // InitializePacket has already run for this row, so the combined-packet cases
                // below never see a null packet.
                switch (row.Type)
                {
                    case RalvoVia.ThinkGear.Code.ATTENTION:
                        combinedPacket.eSense.attention = row.Data[0];
                        break;

                    case RalvoVia.ThinkGear.Code.MEDITATION:
                        combinedPacket.eSense.meditation = row.Data[0];
                        break;

                    case RalvoVia.ThinkGear.Code.POOR_SIGNAL:
                        combinedPacket.poorSignalLevel = row.Data[0];
                        break;

                    case RalvoVia.ThinkGear.Code.BLINK_STRENGTH:
                            // Flushing first keeps values that came before the blink ahead of it
                            // in the output.
                            if(combinedPacket!=null){
                                resultStrings.Add(Jayrock.Json.Conversion.JsonConvert.ExportToString(combinedPacket));
                                combinedPacket = null;
                            }

                        blinkpacket.blinkStrength = row.Data[0];
                            resultStrings.Add(Jayrock.Json.Conversion.JsonConvert.ExportToString(blinkpacket));
                        break;

                    case RalvoVia.ThinkGear.Code.EEG_VALUES:
                        break;

                    case RalvoVia.ThinkGear.Code.MODULE_EEG_VALUES:
                        break;

                    case RalvoVia.ThinkGear.Code.RAW:
                            // The flush happens even when raw output is off, so attention, raw,
                            // meditation still yields two combined objects: one holding only
                            // attention, one holding only meditation.
                            if(combinedPacket!=null){
                                resultStrings.Add(Jayrock.Json.Conversion.JsonConvert.ExportToString(combinedPacket));
                                combinedPacket = null;
                            }

                            if(!rawOutputEnabled)
                                break;
                            // Two bytes form a signed big-endian 16-bit sample: FF 38 gives 65336,
                            // which casts to -200 and is stored as -200.0.
                            rawpacket.rawEeg = (Int16)((row.Data[0] << 8) + (row.Data[1]));

                          
                            resultStrings.Add(Jayrock.Json.Conversion.JsonConvert.ExportToString(rawpacket));
                        
                        break;

                    case RalvoVia.ThinkGear.Code.BATTERY:
                        break;

                   

                    default:
                        break;
                }
            }
            if (combinedPacket != null)
                resultStrings.Add(Jayrock.Json.Conversion.JsonConvert.ExportToString(combinedPacket));

            // Each object is followed by a carriage return; with no objects the result is an empty
            // byte array.
            String formattedResults = resultStrings.Count > 0
                ? String.Join("\r", resultStrings.ToArray()) + "\r"
                : "";

            return Encoding.UTF8.GetBytes(formattedResults);
        }

        /// <summary>
        /// Only codes that belong in the combined packet allocate one, and an existing packet is
        /// reused, so successive values merge into one object until something flushes it.
        /// </summary>
        private void InitializePacket(ref MindSetPacket p, RalvoVia.ThinkGear.Code t)
        {
            switch (t)
            {
                case RalvoVia.ThinkGear.Code.POOR_SIGNAL:
                case RalvoVia.ThinkGear.Code.ATTENTION:
                case RalvoVia.ThinkGear.Code.MEDITATION:
                case RalvoVia.ThinkGear.Code.EEG_VALUES:
                case RalvoVia.ThinkGear.Code.MODULE_EEG_VALUES:
                    if (p == null)
                        p = new MindSetPacket();
                    break;

                case RalvoVia.ThinkGear.Code.BATTERY:
                    break;

                case RalvoVia.ThinkGear.Code.RAW:
                    break;

                default:
                    break;
            }
        }
    }
}
