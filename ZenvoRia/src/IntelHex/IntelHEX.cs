using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IntelHex
{
    /// <summary>
    /// An Intel HEX file as one image: RawData holds each byte at its own address (the serial
    /// loaders take the index as the chip address), counted from the 64 KB page of the lowest
    /// address, so an image high up (an STM32's at 0x08000000) does not hold the space below it;
    /// gaps are 0xFF. DataCommands holds the same image again as data records of 16 bytes, in
    /// address order, ready to be sent as text to a loader.
    /// </summary>
    public class IntelHEX
    {
        public List<byte> RawData { get; private set; } = new List<byte>();

        /// <summary>
        /// The lowest address in the file; its byte is RawData[Address &amp; 0xFFFF].
        /// </summary>
        public int Address { get; private set; }

        public List<string> DataCommands { get; private set; } = new List<string>();

        /// <summary>
        /// Throws when a line is not a record or its checksum is wrong.
        /// </summary>
        public static IntelHEX FromFile(string path)
        {
            SortedDictionary<int, byte> bytes = new SortedDictionary<int, byte>();
            foreach (KeyValuePair<int, byte[]> record in ReadRecords(path))
            {
                for (int i = 0; i < record.Value.Length; i++)
                    bytes[record.Key + i] = record.Value[i];
            }

            IntelHEX hex = new IntelHEX();
            if (bytes.Count > 0)
            {
                int first = 0;
                foreach (int address in bytes.Keys) { first = address; break; }
                hex.Address = first;
                first &= ~0xFFFF;
                foreach (KeyValuePair<int, byte> b in bytes)
                {
                    while (hex.RawData.Count < b.Key - first)
                        hex.RawData.Add(0xFF);
                    hex.RawData.Add(b.Value);
                }
            }

            for (int addr = 0; addr < hex.RawData.Count; addr += 16)
            {
                int count = Math.Min(16, hex.RawData.Count - addr);
                string command = ":" + count.ToString("X2") + (addr & 0xFFFF).ToString("X4") + "00";
                for (int i = addr; i < addr + count; i++)
                    command += hex.RawData[i].ToString("X2");
                hex.DataCommands.Add(command + CalcCRC(command));
            }
            return hex;
        }

        /// <summary>
        /// Reads the data records of a file as (absolute address, data) pairs; extended segment
        /// (02) and extended linear (04) records move the base address.
        /// </summary>
        internal static List<KeyValuePair<int, byte[]>> ReadRecords(string path)
        {
            List<KeyValuePair<int, byte[]>> records = new List<KeyValuePair<int, byte[]>>();
            int baseAddress = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                    throw new FormatException("Not an Intel HEX record: " + line);

                byte[] b = new byte[(line.Length - 1) / 2];
                for (int i = 0; i < b.Length; i++)
                    b[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
                if (b[0] + 5 != b.Length || CalcCRC(line.Substring(0, line.Length - 2)) != line.Substring(line.Length - 2).ToUpper())
                    throw new FormatException("Bad Intel HEX record: " + line);

                byte[] data = new byte[b[0]];
                Array.Copy(b, 4, data, 0, data.Length);
                switch (b[3])
                {
                    case 0x00:
                        records.Add(new KeyValuePair<int, byte[]>(baseAddress + ((b[1] << 8) | b[2]), data));
                        break;
                    case 0x01:
                        return records;
                    case 0x02:
                        baseAddress = ((data[0] << 8) | data[1]) << 4;
                        break;
                    case 0x04:
                        baseAddress = ((data[0] << 8) | data[1]) << 16;
                        break;
                }
            }
            return records;
        }

        /// <summary>
        /// One byte a character.
        /// </summary>
        public static byte[] StringToBytes(string s)
        {
            return Encoding.Latin1.GetBytes(s);
        }

        /// <summary>
        /// Checksum of a record written so far (the leading ':' is skipped): the two's complement
        /// of the byte sum, as two upper-case hex digits. ":020000040600" gives "F4".
        /// </summary>
        public static string CalcCRC(string record)
        {
            int sum = 0;
            for (int i = record.StartsWith(":") ? 1 : 0; i + 1 < record.Length; i += 2)
                sum += Convert.ToByte(record.Substring(i, 2), 16);
            return ((-sum) & 0xFF).ToString("X2");
        }
    }
}
