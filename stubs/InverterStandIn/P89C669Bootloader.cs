// Part of the inverter stand-in: the serial bootloader of the NXP P89C669 coprocessor. Every byte
// is echoed; a record is then answered ".\r\n" ("X\r\n" when it fails), a read with two hex digits
// before that. Records: 00 write, 01 end, 04 segment (value << 16), 05 read a chip byte, 03 with
// 07 erases the chip (its other functions, boot vector and status, are taken as they come), 07
// dumps start..end (three bytes each) after the carriage return that follows the record: "\n",
// then lines of 16 bytes "8" + address + "=" + the bytes in hex + "\r\n".
using System.Collections.Generic;
using System.Text;

namespace InverterStandIn
{
    public class P89C669Bootloader : RecordBootloader
    {
        /// <summary>
        /// Chip bytes by (high, low) of the read record: IDs, security, boot vector and status.
        /// </summary>
        public Dictionary<int, byte> ChipBytes = new Dictionary<int, byte>()
        {
            { 0x0000, 0x15 }, { 0x0001, 0xC5 }, { 0x0002, 0x01 }, { 0x0700, 0x00 }, { 0x0701, 0xFC }, { 0x0702, 0x00 }, { 0x0703, 0xFC }
        };

        private int segment;
        private byte[] dump;

        public override byte[] Receive(byte b)
        {
            List<byte> answer = new List<byte>() { b };
            if (b == '\r' && dump != null && record.Length == 0)
            {
                answer.AddRange(dump);
                dump = null;
                return answer.ToArray();
            }
            byte[] r = Collect(b);
            if (r == null) return answer.ToArray();
            if (r.Length == 0)
            {
                answer.AddRange(Text("X\r\n"));
                return answer.ToArray();
            }

            int address = (r[1] << 8) | r[2];
            switch (r[3])
            {
                case 0x00:
                    for (int i = 0; i < r[0]; i++) Code[(segment + address + i) % Code.Length] &= r[4 + i];
                    break;
                case 0x01:
                    break;
                case 0x04:
                    segment = ((r[4] << 8) | r[5]) << 16;
                    break;
                case 0x05:
                    byte value;
                    ChipBytes.TryGetValue((r[4] << 8) | r[5], out value);
                    answer.AddRange(Text(value.ToString("X2")));
                    break;
                case 0x03:
                    if (r[4] == 0x07)
                        for (int i = 0; i < Code.Length; i++) Code[i] = 0xFF;
                    break;
                case 0x07:
                    int start = (r[4] << 16) | (r[5] << 8) | r[6];
                    int end = (r[7] << 16) | (r[8] << 8) | r[9];
                    StringBuilder s = new StringBuilder("\n");
                    for (int i = start; i <= end; i++)
                    {
                        if (i % 16 == 0) s.Append("8" + i.ToString("X5") + "=");
                        s.Append(Code[i % Code.Length].ToString("X2"));
                        if (i % 16 == 15) s.Append("\r\n");
                    }
                    dump = Text(s.ToString());
                    return answer.ToArray();
                default:
                    answer.AddRange(Text("X\r\n"));
                    return answer.ToArray();
            }
            answer.AddRange(Text(".\r\n"));
            return answer.ToArray();
        }
    }
}
