/*
 * Turns DataRow arrays into output text or bytes, and parses received bytes back into DataRow
 * arrays. JsonPacketFormatter gathers poor-signal, eSense and EEG power rows into one combined
 * JSON object. It flushes that object whenever a raw or blink row arrives and at the end, and
 * writes raw, multichannel, blink, familiarity and mental-effort rows as separate objects ended by
 * carriage returns. MindSetPacketFormatter runs a state machine over sync bytes, length, payload
 * and checksum, and throws one of four exception types on malformed input.
 * ConnectorBinaryPacketFormatter writes sync bytes followed by code and value groups, and each
 * formatter's enable flags are instance state set through properties before use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RalvoVia.ThinkGear;
using Jayrock.Json.Conversion;

namespace ThinkGear.Formatters
{
    /// <summary>
    /// Contract for turning a received byte buffer into DataRow values; MindSetPacketFormatter
    /// implements it.
    /// </summary>
    public interface IPacketParser
    {
        /// <summary>
        /// Only the first length bytes of b are read.
        /// </summary>
        DataRow[] Parse(byte[] b, int length);
    }
    /// <summary>
    /// Contract for turning DataRow arrays into output, either as bytes or as text, with flags that
    /// decide which optional row types are written.
    /// </summary>
    public interface IPacketGenerator
    {
        byte[] Packetize(DataRow[] d);

        string PacketizeString(DataRow[] dataRows);

        /// <summary>
        /// These flags are checked while packetizing to decide whether raw, mental-effort and
        /// familiarity rows are written.
        /// </summary>
        bool EnableRawOutput { get; set; }
        bool EnableMentalEffort { get; set; }
        bool EnableFamiliarity { get; set; }

        int MentalEffortAndFamiliaryOutputRate { get; set; }
    }

    /// <summary>
    /// Writes DataRow arrays as JSON objects each followed by "\r". All three enable flags default
    /// to false, so raw, mental-effort and familiarity rows are dropped until a caller turns them
    /// on.
    /// </summary>
    public class JsonPacketFormatter : IPacketGenerator
    {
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

        public bool EnableMentalEffort
        {
            get
            {
                return mentalEffortEnabled;
            }
            set
            {
                mentalEffortEnabled = value;
            }
        }

        public bool EnableFamiliarity
        {
            get
            {
                return familiarityEnabled;
            }
            set
            {
                familiarityEnabled = value;
            }
        }

        public int MentalEffortAndFamiliaryOutputRate
        {
            get
            {
                return mentalEffortAndFamiliaryOutputRate;
            }
            set
            {
                mentalEffortAndFamiliaryOutputRate = value;
            }
        }

        #region Packetize
        /// <summary>
        /// Generates a packet from a DataRow array
        /// </summary>
        /// <param name="dataRows">the array of data to convert to a JSON packet</param>
        /// <returns>returns a byte array representing a JSON string</returns>
        public byte[] Packetize(DataRow[] dataRows)
        { 
            // Encodes the text from PacketizeString as UTF-8, so input with no rows, or only
            // skipped rows, yields an empty array.
            return Encoding.UTF8.GetBytes(PacketizeString(dataRows));
        }

        /// <summary>
        /// Walks the rows in order and returns each JSON object followed by "\r". Example:
        /// ATTENTION, MEDITATION, RAW with raw output enabled give the combined
        /// attention/meditation object and then the raw object, as "{...}\r{...}\r". With raw
        /// output disabled, the RAW row still flushes the combined object but adds nothing of its
        /// own.
        /// </summary>
        public string PacketizeString(DataRow[] dataRows)
        {
            List<string> jsonList = new List<string>();  // holds any potential Json packets

            // Stays null until InitializePacket meets one of its five codes. It is reset to null
            // after each flush, so the next signal or eSense row starts a fresh object.
            MindSetPacket mindSetPacket = null; // will hold a Packet object if datafragments of the right type appears
            // These holders are created once per call and overwritten by each matching row. A
            // field the current row does not set keeps its value from an earlier row of the same
            // call.
            RawPacket rawPacket = new RawPacket();
            RawMultiChannel rawMultiChannel = new RawMultiChannel();
            BlinkPacket blinkPacket = new BlinkPacket();
            Familiarity familiarity = new Familiarity();
            MentalEffort mentalEffort = new MentalEffort();

            // go through all the datafragments and see what ones generate full packets
            for (int i = 0; i < dataRows.Length; i++)
            {
                DataRow d = dataRows[i];
                // Must run before the switch, because it creates mindSetPacket for the codes whose
                // cases write into it; without it those cases would dereference null.
                InitializePacket(ref mindSetPacket, d.Type);

                switch (d.Type)
                {
                    // Status and configuration codes produce no JSON.
                    case Code.DOWNLOADCOMPLETED:
                    case Code.ERROR_CODE_NUM_ARGS:
                    case Code.ERR_OUT_OF_RANGE:
                    case Code.CONFIGTYPE:
                    case Code.VERSION_ID:
                        break;
                    // Single-byte values are copied as they stand, 0 to 255.
                    case Code.POOR_SIGNAL_LEVEL:
                        mindSetPacket.poorSignalLevel = d.Data[0];
                        break;
                    case Code.ATTENTION:
                        mindSetPacket.eSense.attention = d.Data[0];
                        break;
                    case Code.MEDITATION:
                        mindSetPacket.eSense.meditation = d.Data[0];
                        break;
                    case Code.ASIC_EEG_POWER:
                        // Each EEG band is a 3-byte big-endian unsigned value, so Data needs at
                        // least 24 bytes. Example: 0x01, 0x00, 0x02 gives 65536 + 0 + 2 = 65538.
                        mindSetPacket.eegPower.delta = (d.Data[0] << 16) + (d.Data[1] << 8) + d.Data[2];
                        mindSetPacket.eegPower.theta = (d.Data[3] << 16) + (d.Data[4] << 8) + d.Data[5];
                        mindSetPacket.eegPower.lowAlpha = (d.Data[6] << 16) + (d.Data[7] << 8) + d.Data[8];
                        mindSetPacket.eegPower.highAlpha = (d.Data[9] << 16) + (d.Data[10] << 8) + d.Data[11];
                        mindSetPacket.eegPower.lowBeta = (d.Data[12] << 16) + (d.Data[13] << 8) + d.Data[14];
                        mindSetPacket.eegPower.highBeta = (d.Data[15] << 16) + (d.Data[16] << 8) + d.Data[17];
                        mindSetPacket.eegPower.lowGamma = (d.Data[18] << 16) + (d.Data[19] << 8) + d.Data[20];
                        mindSetPacket.eegPower.highGamma = (d.Data[21] << 16) + (d.Data[22] << 8) + d.Data[23];
                        break;
                    // These codes only pass through InitializePacket. EEG_POWER_01 can create a
                    // combined object that is later emitted with zero values.
                    case Code.EEG_POWER_01:
                    case Code.EEG_POWER_02:
                        break;
                    case Code.RAW:
                        // Flushing here keeps the combined object ahead of the raw sample in the
                        // output, matching the order the rows arrived in.
                        if (mindSetPacket != null)
                        {
                            jsonList.Add(JsonConvert.ExportToString(mindSetPacket));
                            mindSetPacket = null;
                        }
                        // The flush above happens even when raw output is off.
                        if (!rawOutputEnabled)
                            break;
                        // Two bytes form a big-endian signed 16-bit sample. Example: 0xFF, 0xFE
                        // gives 0xFFFE, which as Int16 is -2.
                        rawPacket.rawEeg = (Int16)((d.Data[0] << 8) | (d.Data[1]));
                        jsonList.Add(JsonConvert.ExportToString(rawPacket));
                        break;

                    case Code.RAWWAVEFORMS:
                        // Each channel is a high/low byte pair. When the low byte is 0x03 and the
                        // high byte has bit 0x10 set, the low byte becomes 0x02. These rewrites
                        // change the d.Data array itself, so the caller's array sees them.
                        if (d.Data[1] == 0x03)
                        {
                            if ((d.Data[0] & 0x10) != 0)
                            {
                                d.Data[1] = 0x02;
                            }

                        }
                        // Keeping only the low two bits of the high byte limits each channel to
                        // 0..1023. Example: high 0x13, low 0x03 becomes 0x03, 0x02, giving 0x0302
                        // = 770.
                        d.Data[0] &= 0x03;
                        rawMultiChannel.Ch1 = (Int16)((d.Data[0] << 8) + d.Data[1]);

                        // Each further channel is read only when Data is longer than the bytes
                        // already consumed. Shorter rows leave later channels at the values they
                        // held earlier in this call.
                        if (d.Data.Length > 2)
                        {

                            if (d.Data[3] == 0x03)
                            {
                                if ((d.Data[2] & 0x10) != 0)
                                {
                                    d.Data[3] = 0x02;
                                }

                            }
                            d.Data[2] &= 0x03;
                            rawMultiChannel.Ch2 = (Int16)((d.Data[2] << 8) + d.Data[3]);
                        }

                        if (d.Data.Length > 4)
                        {
                            if (d.Data[5] == 0x03)
                            {
                                if ((d.Data[4] & 0x10) != 0)
                                {
                                    d.Data[5] = 0x02;
                                }

                            }
                            d.Data[4] &= 0x03;
                            rawMultiChannel.Ch3 = (Int16)((d.Data[4] << 8) + d.Data[5]);
                        }

                        if (d.Data.Length > 6)
                        {

                            if (d.Data[7] == 0x03)
                            {
                                if ((d.Data[6] & 0x10) != 0)
                                {
                                    d.Data[7] = 0x02;
                                }

                            }
                            d.Data[6] &= 0x03;
                            rawMultiChannel.Ch4 = (Int16)((d.Data[6] << 8) + d.Data[7]);
                        }

                        if (d.Data.Length > 8)
                        {
                            if (d.Data[9] == 0x03)
                            {

                                if ((d.Data[8] & 0x10) != 0)
                                {
                                    d.Data[9] = 0x02;
                                }
                            }
                            d.Data[8] &= 0x03;
                            rawMultiChannel.Ch5 = (Int16)((d.Data[8] << 8) + d.Data[9]);
                        }


                        if (d.Data.Length > 10)
                        {
                            if (d.Data[11] == 0x03)
                            {
                                if ((d.Data[10] & 0x10) != 0)
                                {
                                    d.Data[11] = 0x02;
                                }

                            }
                            d.Data[10] &= 0x03;
                            rawMultiChannel.Ch6 = (Int16)((d.Data[10] << 8) + d.Data[11]);
                        }

                        if (d.Data.Length > 12)
                        {
                            if (d.Data[13] == 0x03)
                            {
                                if ((d.Data[12] & 0x10) != 0)
                                {
                                    d.Data[13] = 0x02;
                                }

                            }
                            d.Data[12] &= 0x03;
                            rawMultiChannel.Ch7 = (Int16)((d.Data[12] << 8) + d.Data[13]);
                        }

                        if (d.Data.Length > 14)
                        {
                            if (d.Data[15] == 0x03)
                            {
                                if ((d.Data[14] & 0x10) != 0)
                                {
                                    d.Data[15] = 0x02;
                                }
                            }
                            d.Data[14] &= 0x03;
                            rawMultiChannel.Ch8 = (Int16)((d.Data[14] << 8) + d.Data[15]);
                        }

                        // The channel object is wrapped by hand, so the output reads
                        // {"rawEegMulti":{...}}.
                        jsonList.Add("{\"rawEegMulti\":" + JsonConvert.ExportToString(rawMultiChannel) + "}");

                        break;
                    case Code.DONGLE_STATE_TYPE:

                        // Here channels start at Data[1] with no masking: Data[1], Data[2] form
                        // Ch1, Data[3], Data[4] form Ch2, and so on. Data[0] is not read.
                        if (d.Data.Length > 1)
                            rawMultiChannel.Ch1 = (Int16)((d.Data[1] << 8) + d.Data[2]);
                        if (d.Data.Length > 3)
                            rawMultiChannel.Ch2 = (Int16)((d.Data[3] << 8) + d.Data[4]);
                        if (d.Data.Length > 5)
                            rawMultiChannel.Ch3 = (Int16)((d.Data[5] << 8) + d.Data[6]);
                        if (d.Data.Length > 7)
                            rawMultiChannel.Ch4 = (Int16)((d.Data[7] << 8) + d.Data[8]);
                        if (d.Data.Length > 9)
                            rawMultiChannel.Ch5 = (Int16)((d.Data[9] << 8) + d.Data[10]);
                        if (d.Data.Length > 11)
                            rawMultiChannel.Ch6 = (Int16)((d.Data[11] << 8) + d.Data[12]);
                        if (d.Data.Length > 13)
                            rawMultiChannel.Ch7 = (Int16)((d.Data[13] << 8) + d.Data[14]);
                        if (d.Data.Length > 15)
                            rawMultiChannel.Ch8 = (Int16)((d.Data[15] << 8) + d.Data[16]);

                        jsonList.Add("{\"rawEegMulti\":" + JsonConvert.ExportToString(rawMultiChannel) + "}");

                        break;

                    case Code.BLINK:
                        // Blink rows also flush the combined object first to keep the output in
                        // arrival order.
                        if (mindSetPacket != null)
                        {
                            jsonList.Add(JsonConvert.ExportToString(mindSetPacket));
                            mindSetPacket = null;
                        }
                        // The single byte is stored as an int, 0 to 255.
                        blinkPacket.blinkStrength = d.Data[0];
                        jsonList.Add(JsonConvert.ExportToString(blinkPacket));
                        break;
                    case Code.HEADSET_CONNECT:
                    case Code.HEADSET_DISCONNECT:
                    case Code.REQUEST_DENIED:
                    case Code.HEADSET_NOT_FOUND:
                        break;
                    case Code.FAMILIARITY:
                        // Written only when familiarity output is enabled; the same JSON is also
                        // printed to the console.
                        if (!familiarityEnabled)
                            break;
                        // Reads the first 8 bytes of Data as a double in this machine's byte
                        // order.
                        familiarity.familiarity = BitConverter.ToDouble(d.Data, 0);
                        Console.WriteLine(JsonConvert.ExportToString(familiarity));
                        jsonList.Add(JsonConvert.ExportToString(familiarity));
                        break;
                    case Code.MENTAL_EFFORT:
                        // Handled the same way as familiarity, but gated by the mental-effort
                        // flag.
                        if (!mentalEffortEnabled)
                            break;
                        mentalEffort.mentalEffort = BitConverter.ToDouble(d.Data, 0);
                        Console.WriteLine(JsonConvert.ExportToString(mentalEffort));
                        jsonList.Add(JsonConvert.ExportToString(mentalEffort));
                        break;
                }
            }
            // Emits a combined object that was still open when the rows ran out.
            if (mindSetPacket != null)
                jsonList.Add(JsonConvert.ExportToString(mindSetPacket));

            // Every object, including the last, ends with "\r". With no objects the result is an
            // empty string rather than a lone separator.
            return (jsonList.Count > 0) ? string.Join("\r", jsonList.ToArray()) + "\r" : "";

        }
        /// <summary>
        /// Returns the change from baseline to current as a percentage rounded to one decimal
        /// place. Example: baseline 200, current 250 gives 50 / 200 * 1000 = 250, plus 0.5 is
        /// 250.5, floored to 250, divided by 10 is 25.0. Current 150 gives -249.5, which floors to
        /// -250, so -25.0.
        /// </summary>
        private double calcPercentChange(double baseline, double current)
        {
            // A zero baseline is replaced by 1 to avoid dividing by zero, so the result is then
            // the change from 1.
            if (baseline == 0) baseline =1;
            double x = (current - baseline);
            x = (x / baseline * 1000) + .5;
            x = Math.Floor(x) / 10;
            return x;
        }

        #endregion
        #region Unpacketize

        /// <summary>
        /// Creates the combined packet on demand for the five codes that write into it. Because p
        /// is passed by reference, the caller's variable receives the new object; an existing
        /// object is kept, so values accumulate in it.
        /// </summary>
        private void InitializePacket(ref MindSetPacket p, Code t)
        {
            switch (t)
            {
                case Code.POOR_SIGNAL_LEVEL:
                case Code.ATTENTION:
                case Code.MEDITATION:
                case Code.ASIC_EEG_POWER:
                case Code.EEG_POWER_01: 
                    if (p == null)
                        p = new MindSetPacket();
                    break;
                case Code.EEG_POWER_02:
                    break;
                case Code.DONGLE_STATE_TYPE:
                    break;
            }

        }

        #endregion
        /// <summary>
        /// The classes below are the shapes handed to JsonConvert.ExportToString in
        /// PacketizeString.
        /// </summary>
        public class RawPacket
        {
            public float rawEeg = 0;
        }
        /// <summary>
        /// Holds up to eight channels from RAWWAVEFORMS or DONGLE_STATE_TYPE rows; each channel is
        /// an Int16 value stored in a float.
        /// </summary>
        public class RawMultiChannel
        {
            public float Ch1 = 0;
            public float Ch2 = 0;
            public float Ch3 = 0;
            public float Ch4 = 0;
            public float Ch5 = 0;
            public float Ch6 = 0;
            public float Ch7 = 0;
            public float Ch8 = 0;
        }
        public class BlinkPacket
        {
            public int blinkStrength;
        }
        public class Familiarity
        {
            public double familiarity;
        }
        public class MentalEffort
        {
            public double mentalEffort;
        }
        /// <summary>
        /// Combines poor-signal, attention, meditation and EEG power values into one object. The
        /// constructor creates both nested objects so the switch can assign their fields directly.
        /// </summary>
        public class MindSetPacket
        {
            public class ESensePacket
            {
                public int attention;
                public int meditation;
            }
            public ESensePacket eSense;
            public EEGValues eegPower;
            public int poorSignalLevel;

            public MindSetPacket()
            {
                eSense = new ESensePacket();
                eegPower = new EEGValues();
            }
        }

        /// <summary>
        /// Backing fields for the properties; every flag starts false.
        /// </summary>
        private Boolean rawOutputEnabled = false;
        private Boolean mentalEffortEnabled = false;
        private Boolean familiarityEnabled = false;

        private int mentalEffortAndFamiliaryOutputRate = 1;
    }

    /// <summary>
    /// Parses sync-prefixed, checksummed byte packets into DataRow values. Raw samples are dropped
    /// unless EnableRawOutput is set.
    /// </summary>
    public class MindSetPacketFormatter : IPacketParser
    {
        #region Constants


        // Parse States: define fixed states that the parser
        // engine can be in.

        private enum ParseStates
        {
            /// <summary>
            /// The states follow one packet's layout in order: two 0xAA sync bytes, a length byte,
            /// that many payload bytes, then a checksum byte.
            /// </summary>
            ScanForSync = 0,
            ScanSecondSync = 1,
            ScanLength = 2,
            ScanPayload = 3,
            ValidateChecksum = 4,
        }

        // Payload Codes: describes the EXTENDED CODE LEVEL and CODE
        // totaling three bytes of "code" that can appear in the
        // payload of the packet.
        public enum PayloadCodes : byte
        {
            /// <summary>
            /// Only these codes are accepted in a payload. Any other code, apart from 0x55, which
            /// is skipped, raises InvalidPayloadTypeException. Codes above 0x7F carry their own
            /// length byte.
            /// </summary>
            Battery = 0x01,
            PoorSignal = 0x02,
            Attention = 0x04,
            Meditation = 0x05,
            EEGValues = 0x83,
            ModuleEEGValues = 0x81,
            Raw = 0x80
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets of sets if the parser will parse and output raw values. 
        /// </summary>
        public Boolean EnableRawOutput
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
        #endregion

        #region Parse Function
        /// <summary>
        /// Returns the rows from every complete packet in the first length bytes of b, each stamped
        /// with the parse time. Bytes before a sync byte are skipped. A malformed packet throws
        /// instead, so rows already parsed from the buffer are not returned.
        /// </summary>
        public DataRow[] Parse(byte[] b, int length)
        {
            List<DataRow> rows = new List<DataRow>();
            // Bounding the stream at length makes Position < Length mean that unread input remains
            // within the valid part of b.
            System.IO.MemoryStream str = new System.IO.MemoryStream(b, 0, length);
            ParseStates state = ParseStates.ScanForSync;
            byte[] payload = null;

            // the input may end between packets, but not inside one
            while (state != ParseStates.ScanForSync || str.Position < str.Length)
            {
                // The loop exits only in ScanForSync at end of input. Inside a packet every state
                // reads through ReadByteWithException, so running out of bytes throws
                // UnexpectedEndOfPacketException.
                switch (state)
                {
                    case ParseStates.ScanForSync:
                        // Any byte other than 0xAA is skipped while searching for the start of a
                        // packet.
                        if (ReadByteWithException(str) == 0xAA)
                            state = ParseStates.ScanSecondSync;
                        break;
                    case ParseStates.ScanSecondSync:
                        // A first 0xAA followed by any other byte throws rather than resuming the
                        // search.
                        if (ReadByteWithException(str) != 0xAA)
                            throw new InvalidPacketException();
                        state = ParseStates.ScanLength;
                        break;
                    case ParseStates.ScanLength:
                        // The length byte allows 0..255 payload bytes. A length of 0 makes an
                        // empty payload whose expected checksum is 0xFF.
                        payload = new byte[ReadByteWithException(str)];
                        state = ParseStates.ScanPayload;
                        break;
                    case ParseStates.ScanPayload:
                        for (int i = 0; i < payload.Length; i++)
                            payload[i] = ReadByteWithException(str);
                        state = ParseStates.ValidateChecksum;
                        break;
                    case ParseStates.ValidateChecksum:
                        // The checksum is the low byte of the inverted payload sum. Example:
                        // payload 0x04, 0x32 sums to 0x36, and (byte)~0x36 is 0xC9.
                        int sum = 0;
                        foreach (byte p in payload)
                            sum += p;
                        if (ReadByteWithException(str) != (byte)~sum)
                            throw new InvalidChecksumException();

                        // payload: [0x55...] code [length if code > 0x7F] value
                        System.IO.MemoryStream payloadStr = new System.IO.MemoryStream(payload);
                        // Payload items follow back to back until the payload is used up; an item
                        // running past its end throws UnexpectedEndOfPacketException.
                        while (payloadStr.Position < payloadStr.Length)
                        {
                            byte code = ReadByteWithException(payloadStr);
                            if (code == 0x55)
                                continue;
                            if (!Enum.IsDefined(typeof(PayloadCodes), code))
                                throw new InvalidPayloadTypeException();

                            // Codes above 0x7F read a length byte; others carry exactly one value
                            // byte. Example: 0x04, 0x32 gives a one-byte row, and 0x80, 0x02, hi,
                            // lo gives a two-byte raw row.
                            byte[] data = new byte[code > 0x7F ? ReadByteWithException(payloadStr) : 1];
                            for (int i = 0; i < data.Length; i++)
                                data[i] = ReadByteWithException(payloadStr);
                            // A skipped raw item has already been read in full, so the stream
                            // stays aligned for the next item.
                            if (code == (byte)PayloadCodes.Raw && !rawOutputEnabled)
                                continue;

                            DataRow row = new DataRow();
                            // The payload code is cast to Code by its numeric value.
                            row.Type = (Code)code;
                            row.Data = data;
                            // Time is fractional seconds since the Unix epoch in UTC, taken when
                            // the row is parsed.
                            row.Time = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                            rows.Add(row);
                        }
                        // Returning to ScanForSync lets the loop end cleanly if the buffer ends at
                        // this point.
                        state = ParseStates.ScanForSync;
                        break;
                }
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Turns the -1 end marker from Stream.ReadByte into UnexpectedEndOfPacketException, so
        /// callers only ever receive real bytes.
        /// </summary>
        private byte ReadByteWithException(System.IO.Stream str)
        {
            int b = str.ReadByte();
            if (b == -1)
                throw new UnexpectedEndOfPacketException();

            return (byte)b;
        }
        #endregion

        Boolean rawOutputEnabled = false;
    }
    #region Exceptions

    /// <summary>
    /// These are thrown by MindSetPacketFormatter.Parse when a first sync byte is not followed by a
    /// second, when input ends inside a packet, when a payload code is outside PayloadCodes, and
    /// when the checksum does not match, respectively.
    /// </summary>
    public class InvalidPacketException : Exception { }
    public class UnexpectedEndOfPacketException : Exception { }
    public class InvalidPayloadTypeException : Exception { }
    public class InvalidChecksumException : Exception { }
    #endregion

    /// <summary>
    /// The Binary Packetizer class packetizes DataRow objects into a single binary packets
    /// that can be sent out to connectors such as UDP, USB, and Bluetooth.
    /// </summary>
    public class ConnectorBinaryPacketFormatter : IPacketGenerator
    {
        #region Constants
        /// <summary>
        /// These constants define the common codes used for the binary packets as defined
        /// in the "Specification for External Applications" v0.1 docs and MindSet Comm
        /// Protocol Guide in section 2.2 "guiMode/outputMode" and appendix A.2 "Packet Format".
        /// The codes are constants vice the DataRow.Code enum to allow the packetizer to
        /// automatically generate the Code values that external transports require.
        /// </summary>
        public enum PayloadCodes : byte
        {
            /// <summary>
            /// Of these values, Packetize writes only EEGValues and Raw; other rows are written
            /// using their Code value cast to a byte.
            /// </summary>
            Battery = 0x01,
            PoorSignal = 0x02,
            Attention = 0x04,
            Meditation = 0x05,
            MentalEffort = 0x08,
            Familiarity = 0x09,
            MentalEffortAndFamiliaryOutputRate = 0x01,
            EEGValues = 0x81,
            Raw = 0x80,
            HeadsetConnect = 0xD0,
            HeadsetNotFound = 0xD1,
            HeadsetDisconnect = 0xD2,
            RequestDenied = 0xD3,
            DongleStatus = 0xD4
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets whether to output the raw values.
        /// </summary>
        public Boolean EnableRawOutput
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

        /// <summary>
        /// Gets or sets whether or not to output the value of mental effort.
        /// </summary>
        public Boolean EnableMentalEffort
        {
            get
            {
                return mentalEffortEnabled;
            }
            set
            {
                mentalEffortEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to output the value of familiarity.
        /// </summary>
        public Boolean EnableFamiliarity
        {
            get
            {
                return familiarityEnabled;
            }
            set
            {
                familiarityEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets how often to output the value of mental effort and
        /// familiarity.
        /// </summary>
        public int MentalEffortAndFamiliaryOutputRate
        {
            get
            {
                return mentalEffortAndFamiliaryOutputRate;
            }
            set
            {
                mentalEffortAndFamiliaryOutputRate = value;
            }
        }
        #endregion

        #region Packetize
        /// <summary>
        /// Generates a packet from a DataRow array as defined by the Specification for External
        /// Applications documentation.
        /// </summary>
        /// <param name="dataRows">the array of data to convert to a specific packet type.</param>
        /// <returns>returns a byte array representing a packet</returns>
        public byte[] Packetize(DataRow[] dataRows)
        {
            // Builds one byte stream: a 0xAA 0xAA header, then code and value groups, with a fresh
            // header after each raw sample. Only the sync bytes precede each run; no length or
            // checksum byte is written. Example: ATTENTION 0x32 then MEDITATION 0x40 gives AA AA,
            // code, 32, code, 40, where each code is the row's Code value as a byte.
            List<Byte> list = new List<Byte>();

            // Tracks whether the current run of values already has its header, so consecutive
            // value rows share one header.
            bool headerOutput = false;

            // go through all the datafragments and packetize fragments that are valid
            for (int i = 0; i < dataRows.Length; i++)
            {
                DataRow d = dataRows[i];

                switch (d.Type)
                {
                    case Code.POOR_SIGNAL_LEVEL:
                    case Code.ATTENTION:
                    case Code.MEDITATION:
                    case Code.FAMILIARITY:
                    case Code.MENTAL_EFFORT:
                        // Familiarity and mental-effort rows pass only when their flag is set.
                        if ((d.Type == Code.FAMILIARITY && !familiarityEnabled) || (d.Type == Code.MENTAL_EFFORT && !mentalEffortEnabled))
                            break;
                        if (!headerOutput)
                        {
                            list.AddRange(header);
                            headerOutput = true;
                        }

                        // The Code value itself is written as the one-byte code.
                        list.Add((byte)d.Type);
                        // one byte, or the eight bytes of a familiarity or mental effort double
                        list.AddRange(d.Data);

                        break;
                    case Code.ASIC_EEG_POWER:
                        // Starts a run if needed; headerOutput is set further down, after the EEG
                        // bytes.
                        if (!headerOutput)
                            list.AddRange(header);
                        // EEG power is re-encoded: the 3-byte big-endian bands in Data become
                        // floats, and GetEEGBytes writes them as a length byte and eight 4-byte
                        // floats. Example: band bytes 0x00, 0x01, 0x00 give 256, written as
                        // 256.0f.
                        list.Add((byte)PayloadCodes.EEGValues);
                        // The eegValues field is reused across rows and calls, and every band is
                        // overwritten here before use.
                        eegValues.delta = (d.Data[0] << 16) + (d.Data[1] << 8) + d.Data[2];
                        eegValues.theta = (d.Data[3] << 16) + (d.Data[4] << 8) + d.Data[5];
                        eegValues.lowAlpha = (d.Data[6] << 16) + (d.Data[7] << 8) + d.Data[8];
                        eegValues.highAlpha = (d.Data[9] << 16) + (d.Data[10] << 8) + d.Data[11];
                        eegValues.lowBeta = (d.Data[12] << 16) + (d.Data[13] << 8) + d.Data[14];
                        eegValues.highBeta = (d.Data[15] << 16) + (d.Data[16] << 8) + d.Data[17];
                        eegValues.lowGamma = (d.Data[18] << 16) + (d.Data[19] << 8) + d.Data[20];
                        eegValues.highGamma = (d.Data[21] << 16) + (d.Data[22] << 8) + d.Data[23];

                        list.AddRange(GetEEGBytes(eegValues));
                        headerOutput = true;

                        break;
                    case Code.RAW:
                        // A raw sample always gets its own header, then code 0x80, length 2 and
                        // the two sample bytes as given.
                        if (EnableRawOutput)
                        {
                            list.AddRange(header);
                            list.Add((byte)PayloadCodes.Raw);
                            list.Add(0x02);
                            list.Add(d.Data[0]);
                            list.Add(d.Data[1]);

                        }

                        // Reset whether or not raw output is on, so the next value row starts a
                        // new run with its own header.
                        headerOutput = false;

                        break;

                    // Rows of any other type, including DONGLE_STATE_TYPE, produce no bytes.
                    case Code.DONGLE_STATE_TYPE:
                        break;
                }

                
            }
            return list.ToArray();
        }

        public string PacketizeString(DataRow[] d)
        {
            // Always returns an empty string; this formatter's output comes from Packetize.
            return "";
        }

        #endregion

        /// <summary>
        /// Scratch object that Packetize fills for each EEG power row and passes to GetEEGBytes.
        /// </summary>
        EEGValues eegValues = new EEGValues();

        /// <summary>
        /// Returns a byte[] from the eeg values for 8 brainwave frequency bands
        /// </summary>
        /// <param name="e">the EEGValues structure</param>
        public byte[] GetEEGBytes(EEGValues e) {

            // put these values into the array in order to generate the packet
            float[] array = new float[8];
            // The order matches EEGValues.ToArray: delta, theta, low and high alpha, low and high
            // beta, low and high gamma.
            array[0] = e.delta;
            array[1] = e.theta;
            array[2] = e.lowAlpha;
            array[3] = e.highAlpha;
            array[4] = e.lowBeta;
            array[5] = e.highBeta;
            array[6] = e.lowGamma;
            array[7] = e.highGamma;

            // create a buffer to hold one byte for the payload length (32)
            // plus 4 bytes for each of the 8 floats
            byte[] buff = new byte[33];
            // The first byte is the payload length, 8 floats × 4 = 32, which leaves exactly 32
            // bytes after it in the 33-byte buffer.
            buff[0] = (byte)((array.Length)*4);
                
            // convert each float into 4 bytes, and copy them to the main packet buffer
            for (int i = 0; i < array.Length; i++) {
                byte[] b = BitConverter.GetBytes(array[i]);
                // Reverses on little-endian machines so every float is written most significant
                // byte first. Example: 1.0f is 0x3F800000 and is written as 3F 80 00 00.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(b);
                // Float i lands at offsets 1 + 4i through 4 + 4i, after the length byte.
                Array.Copy(b, 0, buff, 1 + (i*4), 4);
            }

            return buff;
        }       

        #region Private Variables
        Boolean rawOutputEnabled = false;
        Boolean mentalEffortEnabled = false;
        Boolean familiarityEnabled = false;

        int mentalEffortAndFamiliaryOutputRate = 1;

        /// <summary>
        /// The two sync bytes that start each run of values.
        /// </summary>
        private byte[] header = { 0xAA, 0xAA };
        #endregion
    }
}
