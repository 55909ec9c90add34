// Part of the inverter stand-in: the serial loader of the TI DSP. 0x0D locks the baud rate and is
// answered 0xAA. Then programs come as blocks: destination low, high, (size-1) low, high, and size
// words low byte first, every byte echoed; 0xEE ends a block and is answered 0x00. The first four
// programs are the helpers (kernel, clear, erase, programmer), run from RAM; clear sets the flash
// to 0x0000, erase to 0xFFFF. After that every block goes to flash (writing can only clear bits)
// and its 0xEE is followed by two line bytes that are echoed.
using System.Collections.Generic;

namespace InverterStandIn
{
    public class DspBootloader : Bootloader
    {
        /// <summary>
        /// Flash by word address; it starts with an old program (0x1234) in it.
        /// </summary>
        public ushort[] Flash = new ushort[0x10000];

        private bool synced;
        private int programs;
        private readonly List<byte> block = new List<byte>();
        private int lineBytes;

        public DspBootloader()
        {
            for (int i = 0; i < Flash.Length; i++) Flash[i] = 0x1234;
        }

        public override byte[] Receive(byte b)
        {
            if (!synced)
            {
                synced = b == 0x0D;
                return synced ? new byte[] { 0xAA } : new byte[0];
            }
            if (lineBytes > 0)
            {
                lineBytes--;
                return new byte[] { b };
            }
            int size = block.Count >= 4 ? ((block[3] << 8) | block[2]) + 1 : 0;
            if (block.Count < 4 || block.Count < 4 + 2 * size)
            {
                block.Add(b);
                return new byte[] { b };
            }
            if (b != 0xEE) return new byte[] { 0xFF };

            int destination = (block[1] << 8) | block[0];
            for (int i = 0; i < size; i++)
            {
                ushort word = (ushort)((block[5 + 2 * i] << 8) | block[4 + 2 * i]);
                if (programs >= 4) Flash[(destination + i) & 0xFFFF] &= word;
            }
            if (programs == 1) System.Array.Fill(Flash, (ushort)0x0000);
            if (programs == 2) System.Array.Fill(Flash, (ushort)0xFFFF);
            if (programs >= 4) lineBytes = 2;
            programs++;
            block.Clear();
            return new byte[] { 0x00 };
        }
    }
}
