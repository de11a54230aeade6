/*
 * Checks the packet parser and the two packet writers. The parser turns a sync-framed byte stream
 * into typed data rows. The writers turn rows into carriage-return-ended JSON objects or into
 * binary code-value packets. Packet and Concat build well-formed streams, Row builds rows directly
 * for the writers, and Rows flattens a parse result into one string. The Enable switches, set
 * before each call, decide which rows reach the output.
 */
using System;
using RalvoVia.ThinkGear;
using ThinkGear.Formatters;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class FormatterTests
    {
        // one packet per payload code: junk, 0xAA 0xAA, length, payload, checksum
        private static readonly byte[] Packets = Concat(
            new byte[] { 0x00, 0x13 },
            Packet(0x01, 0x7E, 0x02, 0x1A, 0x55, 0x04, 0x33, 0x05, 0x40),
            Packet(0x80, 0x02, 0x01, 0xF4),
            Packet(0x83, 0x03, 0x01, 0x02, 0x03, 0x81, 0x01, 0x09));

        /// <summary>
        /// Frames a payload as two 0xAA bytes, then its length, then the complement of the low byte
        /// of its sum. For 0x04 0x33 the sum is 0x37, so the checksum byte is 0xC8.
        /// </summary>
        private static byte[] Packet(params byte[] payload)
        {
            int sum = 0;
            foreach (byte p in payload) sum += p;
            return Concat(new byte[] { 0xAA, 0xAA, (byte)payload.Length }, payload, new byte[] { (byte)~sum });
        }

        private static byte[] Concat(params byte[][] parts)
        {
            byte[] all = new byte[0];
            foreach (byte[] part in parts)
            {
                int at = all.Length;
                Array.Resize(ref all, at + part.Length);
                part.CopyTo(all, at);
            }
            return all;
        }

        private static DataRow Row(Code type, params byte[] data)
        {
            DataRow d = new DataRow();
            d.Type = type;
            d.Data = data;
            return d;
        }

        private static string Rows(DataRow[] rows)
        {
            // Writes each row as its numeric code, a colon, and its data in hex, for example
            // 128:01-F4.
            return string.Join(" ", Array.ConvertAll(rows, r => (int)r.Type + ":" + BitConverter.ToString(r.Data)));
        }

        [Theory]
        [InlineData(true, "1:7E 2:1A 4:33 5:40 128:01-F4 131:01-02-03 129:09")]
        [InlineData(false, "1:7E 2:1A 4:33 5:40 131:01-02-03 129:09")]
        public void ParseGivesOneRowPerPayloadCodeAndRawOnlyWhenEnabled(bool raw, string expected)
        {
            MindSetPacketFormatter parser = new MindSetPacketFormatter();
            parser.EnableRawOutput = raw;
            double before = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // The stray 0xAA 0xAA lies past the length passed in, so it must not start another
            // packet. Codes of 0x80 and above carry a length byte: 0x80 0x02 0x01 0xF4 gives
            // 01-F4.
            DataRow[] rows = parser.Parse(Concat(Packets, new byte[] { 0xAA, 0xAA }), Packets.Length);
            Assert.Equal(expected, Rows(rows));
            // Row times are seconds since 1970 in UTC.
            Assert.InRange(rows[0].Time, before, before + 60);
        }

        [Fact]
        public void ParseThrowsWhereTheBytesBreakTheProtocol()
        {
            MindSetPacketFormatter parser = new MindSetPacketFormatter();
            byte[] cut = Packet(0x04, 0x33), shortValue = Packet(0x83, 0x03, 0x01), badSum = Packet(0x04, 0x33);
            byte[] unknown = Packet(0x16, 0x20), noSecondSync = { 0xAA, 0x02, 0x04, 0x33 };
            // Index 5 is the checksum, after two sync bytes, the length and two payload bytes.
            badSum[5]++;
            Assert.Throws<UnexpectedEndOfPacketException>(() => parser.Parse(cut, cut.Length - 1));
            Assert.Throws<UnexpectedEndOfPacketException>(() => parser.Parse(shortValue, shortValue.Length));
            Assert.Throws<InvalidChecksumException>(() => parser.Parse(badSum, badSum.Length));
            Assert.Throws<InvalidPayloadTypeException>(() => parser.Parse(unknown, unknown.Length));
            Assert.Throws<InvalidPacketException>(() => parser.Parse(noSecondSync, noSecondSync.Length));
        }

        /// <summary>
        /// The raw bytes 0xFF 0xF6 form the big-endian signed value −10.
        /// </summary>
        private static readonly DataRow[] ESenseThenRaw =
        {
            Row(Code.POOR_SIGNAL_LEVEL, 0), Row(Code.ATTENTION, 51), Row(Code.MEDITATION, 64), Row(Code.RAW, 0xFF, 0xF6)
        };

        [Theory]
        [InlineData(true, "{\"eSense\":{\"attention\":51,\"meditation\":64},\"eegPower\":{\"delta\":0.0,\"theta\":0.0,\"lowAlpha\":0.0,\"highAlpha\":0.0,\"lowBeta\":0.0,\"highBeta\":0.0,\"lowGamma\":0.0,\"highGamma\":0.0},\"poorSignalLevel\":0}\r{\"rawEeg\":-10.0}\r")]
        [InlineData(false, "{\"eSense\":{\"attention\":51,\"meditation\":64},\"eegPower\":{\"delta\":0.0,\"theta\":0.0,\"lowAlpha\":0.0,\"highAlpha\":0.0,\"lowBeta\":0.0,\"highBeta\":0.0,\"lowGamma\":0.0,\"highGamma\":0.0},\"poorSignalLevel\":0}\r")]
        public void JsonWritesTheESensePacketThenRawOnlyWhenEnabled(bool raw, string expected)
        {
            JsonPacketFormatter json = new JsonPacketFormatter();
            json.EnableRawOutput = raw;
            // The eSense rows form one object with zeroed band powers. The raw sample follows as
            // an object of its own.
            Assert.Equal(expected, json.PacketizeString(ESenseThenRaw));
        }

        [Theory]
        [InlineData(true, false, "{\"mentalEffort\":2.5}\r")]
        [InlineData(false, true, "{\"familiarity\":-1.5}\r")]
        public void JsonWritesMentalEffortAndFamiliarityOnlyWhenEnabled(bool mentalEffort, bool familiarity, string expected)
        {
            JsonPacketFormatter json = new JsonPacketFormatter();
            json.EnableMentalEffort = mentalEffort;
            json.EnableFamiliarity = familiarity;
            // Each value is the eight bytes of a double in host byte order. A disabled value
            // writes nothing.
            Assert.Equal(expected, json.PacketizeString(new[] { Row(Code.MENTAL_EFFORT, BitConverter.GetBytes(2.5)), Row(Code.FAMILIARITY, BitConverter.GetBytes(-1.5)) }));
        }

        [Fact]
        public void JsonWritesBlinkAfterThePacketBeforeIt()
        {
            string s = new JsonPacketFormatter().PacketizeString(new[] { Row(Code.POOR_SIGNAL_LEVEL, 26), Row(Code.BLINK, 80) });
            Assert.EndsWith("\"poorSignalLevel\":26}\r{\"blinkStrength\":80}\r", s);
        }

        [Fact]
        public void JsonWritesAPacketStillOpenAtTheEndOfTheRows()
        {
            byte[] power = new byte[24];
            // The power payload is eight bands of three bytes each. Byte 2 is the low byte of the
            // first band, so delta reads 7.
            power[2] = 7;
            // No eSense rows follow, so the packet opened by the poor-signal row is written only
            // because the rows end.
            string s = new JsonPacketFormatter().PacketizeString(new[] { Row(Code.POOR_SIGNAL_LEVEL, 200), Row(Code.ASIC_EEG_POWER, power) });
            Assert.StartsWith("{\"eSense\":{\"attention\":0,\"meditation\":0},\"eegPower\":{\"delta\":7.0,", s);
            Assert.EndsWith("\"poorSignalLevel\":200}\r", s);
        }

        [Theory]
        [InlineData(true, "AA-AA-02-00-04-33-05-40-AA-AA-80-02-FF-F6")]
        [InlineData(false, "AA-AA-02-00-04-33-05-40")]
        public void BinaryWritesESenseThenRawOnlyWhenEnabled(bool raw, string expected)
        {
            ConnectorBinaryPacketFormatter binary = new ConnectorBinaryPacketFormatter();
            binary.EnableRawOutput = raw;
            // The binary output has no length or checksum for eSense values. The raw sample gets
            // its own sync bytes, code 0x80 and length 2.
            Assert.Equal(expected, BitConverter.ToString(binary.Packetize(ESenseThenRaw)));
        }

        [Fact]
        public void BinaryWritesTheWholeMentalEffortAndFamiliarityDoubles()
        {
            ConnectorBinaryPacketFormatter binary = new ConnectorBinaryPacketFormatter();
            binary.EnableMentalEffort = true;
            binary.EnableFamiliarity = true;
            byte[] packet = binary.Packetize(new[] { Row(Code.MENTAL_EFFORT, BitConverter.GetBytes(2.5)), Row(Code.FAMILIARITY, BitConverter.GetBytes(-1.5)) });
            // Codes 0x1B and 0x1C are each followed by all eight bytes of the double.
            Assert.Equal("AA-AA-1B-" + BitConverter.ToString(BitConverter.GetBytes(2.5)) + "-1C-" + BitConverter.ToString(BitConverter.GetBytes(-1.5)), BitConverter.ToString(packet));
        }

        [Fact]
        public void BinaryWritesTheHeadsetsEegPowerAsFloats()
        {
            byte[] power = new byte[24];
            power[2] = 7;
            // Three-byte band values become four-byte big-endian floats, so 7 is 40-E0-00-00 and
            // code 0x81 carries 32 bytes.
            byte[] packet = new ConnectorBinaryPacketFormatter().Packetize(new[] { Row(Code.POOR_SIGNAL_LEVEL, 0), Row(Code.ASIC_EEG_POWER, power) });
            // 0x81, 32 bytes: delta 7.0f, then seven zeros
            Assert.Equal("AA-AA-02-00-81-20-40-E0-00-00" + string.Concat(System.Linq.Enumerable.Repeat("-00", 28)), BitConverter.ToString(packet));
        }
    }
}
