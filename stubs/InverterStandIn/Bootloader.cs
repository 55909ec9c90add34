// Part of the inverter stand-in: what its serial bootloaders have in common. While one runs, the
// stand-in hands it every byte from the line instead of its parameter protocol and sends back what
// it returns.
using System.Collections.Generic;
using System.Text;

namespace InverterStandIn
{
    public abstract class Bootloader
    {
        /// <summary>
        /// Takes one byte from the line; returns the bytes to answer (none for most).
        /// </summary>
        public abstract byte[] Receive(byte b);
    }

    /// <summary>
    /// The text-record loaders of the coprocessors: records ":LLAAAATT" + data + checksum, hex
    /// digits as text; a record is complete when its length says so. Code memory starts with an
    /// old program (0x00) in it, and writing flash can only clear bits.
    /// </summary>
    public abstract class RecordBootloader : Bootloader
    {
        public byte[] Code = new byte[0x20000];

        protected readonly StringBuilder record = new StringBuilder();

        protected RecordBootloader()
        {
            for (int i = 0; i < Code.Length; i++) Code[i] = 0x00;
        }

        /// <summary>
        /// Collects a record; returns its bytes (length, address, type, data, checksum) once it is
        /// complete, or null. A record with a wrong checksum comes back empty.
        /// </summary>
        protected byte[] Collect(byte b)
        {
            if (b == ':') record.Clear();
            if (record.Length == 0 && b != ':') return null;
            record.Append((char)b);
            if (record.Length < 3 || record.Length < 11 + 2 * System.Convert.ToInt32(record.ToString(1, 2), 16)) return null;

            string text = record.ToString();
            record.Clear();
            byte[] bytes = new byte[(text.Length - 1) / 2];
            int sum = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = System.Convert.ToByte(text.Substring(1 + 2 * i, 2), 16);
                sum += bytes[i];
            }
            return (sum & 0xFF) == 0 ? bytes : new byte[0];
        }

        protected static byte[] Text(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }
    }
}
