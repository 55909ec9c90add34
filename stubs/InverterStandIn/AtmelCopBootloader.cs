// Part of the inverter stand-in: the serial bootloader of the AT89C51RE2 / SiLog C8051F581
// coprocessor. No echo; "U" is answered "U"; every record is answered ".\r\n" ("X\r\n" when it
// fails). Records: 00 write into the selected space, 01 start the program, 02 page (value * 16),
// 04 with 2 bytes selects a space (0 code, 3 boot ids, 6 signature, 7 HSB, 8 FCB), 04 with 5
// bytes is start, end and a function: 00 display, 01 blank check, 02 erase.
using System.Collections.Generic;
using System.Text;

namespace InverterStandIn
{
    public class AtmelCopBootloader : RecordBootloader
    {
        /// <summary>
        /// The spaces other than code memory; unset bytes read 0xFF.
        /// </summary>
        public Dictionary<int, Dictionary<int, byte>> Spaces = new Dictionary<int, Dictionary<int, byte>>()
        {
            { 3, new Dictionary<int, byte>() { { 0, 0x01 }, { 1, 0xD7 }, { 2, 0xF7 } } },
            { 6, new Dictionary<int, byte>() { { 0x30, 0x58 }, { 0x31, 0xD7 }, { 0x60, 0xEC }, { 0x61, 0xEF } } },
            { 7, new Dictionary<int, byte>() },
            { 8, new Dictionary<int, byte>() { { 0, 0xFF } } }
        };

        private int space;
        private int page;

        public override byte[] Receive(byte b)
        {
            if (b == 'U' && record.Length == 0) return Text("U");
            byte[] r = Collect(b);
            if (r == null) return new byte[0];
            if (r.Length == 0) return Text("X\r\n");

            int address = (r[1] << 8) | r[2];
            switch (r[3])
            {
                case 0x00:
                    for (int i = 0; i < r[0]; i++) Write(address + i, r[4 + i]);
                    break;
                case 0x01:
                    return new byte[0];
                case 0x02:
                    page = ((r[4] << 8) | r[5]) << 4;
                    break;
                case 0x04:
                    if (r[0] == 2)
                    {
                        space = r[4];
                        break;
                    }
                    int start = (r[4] << 8) | r[5];
                    int end = (r[6] << 8) | r[7];
                    if (r[8] == 0x00) return Display(start, end);
                    if (r[8] == 0x02)
                    {
                        for (int i = 0; i < Code.Length; i++) Code[i] = 0xFF;
                        break;
                    }
                    for (int i = start; i <= end; i++)
                        if (Read(i) != 0xFF) return Text("X\r\n");
                    break;
                default:
                    return Text("X\r\n");
            }
            return Text(".\r\n");
        }

        /// <summary>
        /// Lines of 128 bytes: "\r\n" + address + "=" + the bytes in hex, then "\r\n".
        /// </summary>
        private byte[] Display(int start, int end)
        {
            StringBuilder s = new StringBuilder();
            for (int i = start; i <= end; i++)
            {
                if (i == start || i % 128 == 0) s.Append("\r\n" + i.ToString("X4") + "=");
                s.Append(Read(i).ToString("X2"));
            }
            return Text(s.Append("\r\n").ToString());
        }

        private byte Read(int address)
        {
            if (space == 0) return Code[(page + address) % Code.Length];
            byte value;
            return Spaces.ContainsKey(space) && Spaces[space].TryGetValue(address, out value) ? value : (byte)0xFF;
        }

        private void Write(int address, byte value)
        {
            if (space == 0) Code[(page + address) % Code.Length] &= value;
            else if (Spaces.ContainsKey(space)) Spaces[space][address] = value;
        }
    }
}
