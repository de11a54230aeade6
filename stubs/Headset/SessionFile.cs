/*
 * Part of the headset stand-in (stubs/Headset): reads a session file into protocol packets.
 * One packet a line, '#' starts a comment; a line holds one or more rows "Name v1 v2 ...", where
 * Name is a member of RalvoVia.ThinkGear.Code. Raw takes one signed value (two bytes, high first),
 * EEGPowerInt eight values (three bytes each, high first), every other code its bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RalvoVia.ThinkGear;

namespace Headset
{
    public static class SessionFile
    {
        public class Packet
        {
            public byte[] Bytes;
            /// <summary>How many Raw rows it carries; the headset sends 512 of them a second.</summary>
            public int RawCount;
        }

        public static List<Packet> Load(string path)
        {
            List<Packet> packets = new List<Packet>();
            foreach (string line in File.ReadAllLines(path))
            {
                Packet p = Encode(line);
                if (p != null)
                    packets.Add(p);
            }
            return packets;
        }

        /// <summary>The packet for one line (0xAA 0xAA, length, payload, checksum), or null for a blank or comment line.</summary>
        public static Packet Encode(string line)
        {
            int hash = line.IndexOf('#');
            string[] words = (hash < 0 ? line : line.Substring(0, hash)).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return null;
            List<byte> payload = new List<byte>();
            Packet packet = new Packet();
            for (int w = 0; w < words.Length; )
            {
                Code code;
                if (!Enum.TryParse(words[w], false, out code) || char.IsDigit(words[w][0]) || words[w][0] == '-')
                    throw new FormatException("Not a code name: " + words[w]);
                List<long> values = new List<long>();
                for (w++; w < words.Length && !char.IsLetter(words[w][0]); w++)
                    values.Add(ParseValue(words[w]));
                List<byte> data = new List<byte>();
                foreach (long v in values)
                {
                    if (code == Code.Raw)
                        data.AddRange(new byte[] { (byte)(v >> 8), (byte)v });
                    else if (code == Code.EEGPowerInt)
                        data.AddRange(new byte[] { (byte)(v >> 16), (byte)(v >> 8), (byte)v });
                    else
                        data.Add((byte)v);
                }
                if (code == Code.Raw)
                    packet.RawCount++;
                payload.Add((byte)code);
                if ((int)code > 0x7F)
                    payload.Add((byte)data.Count);
                else if (data.Count != 1)
                    throw new FormatException(words[w - values.Count - 1] + " takes one byte");
                payload.AddRange(data);
            }
            return Frame(payload.ToArray(), packet);
        }

        private static long ParseValue(string word)
        {
            if (word.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return long.Parse(word.Substring(2), NumberStyles.HexNumber);
            return long.Parse(word, CultureInfo.InvariantCulture);
        }

        private static Packet Frame(byte[] payload, Packet packet)
        {
            int sum = 0;
            foreach (byte b in payload)
                sum += b;
            List<byte> bytes = new List<byte> { 0xAA, 0xAA, (byte)payload.Length };
            bytes.AddRange(payload);
            bytes.Add((byte)(~sum & 0xFF));
            packet.Bytes = bytes.ToArray();
            return packet;
        }
    }
}
