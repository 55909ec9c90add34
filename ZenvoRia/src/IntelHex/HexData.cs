using System.Collections.Generic;

namespace IntelHex
{
    /// <summary>
    /// One block of a DSP program as the loader takes it. In the file each record address is a
    /// word address and each word is written high byte first. DataBuffer is the block as sent:
    /// destination low, high, size-1 low, high, then every word low byte first.
    /// </summary>
    public class HexData
    {
        public int Destination { get; set; }

        /// <summary>
        /// Size in words.
        /// </summary>
        public int Size { get; set; }

        public byte[] DataBuffer { get; set; }

        /// <summary>
        /// Every run of consecutive word addresses becomes one block.
        /// </summary>
        public static List<HexData> FromFile(string path)
        {
            SortedDictionary<int, ushort> words = new SortedDictionary<int, ushort>();
            foreach (KeyValuePair<int, byte[]> record in IntelHEX.ReadRecords(path))
            {
                for (int i = 0; i + 1 < record.Value.Length; i += 2)
                    words[record.Key + i / 2] = (ushort)((record.Value[i] << 8) | record.Value[i + 1]);
            }

            List<HexData> blocks = new List<HexData>();
            List<ushort> run = new List<ushort>();
            int start = 0;
            foreach (KeyValuePair<int, ushort> word in words)
            {
                if (run.Count > 0 && word.Key != start + run.Count)
                {
                    blocks.Add(Block(start, run));
                    run.Clear();
                }
                if (run.Count == 0) start = word.Key;
                run.Add(word.Value);
            }
            if (run.Count > 0) blocks.Add(Block(start, run));
            return blocks;
        }

        private static HexData Block(int destination, List<ushort> words)
        {
            byte[] buffer = new byte[4 + 2 * words.Count];
            buffer[0] = (byte)(destination & 0xFF);
            buffer[1] = (byte)(destination >> 8);
            buffer[2] = (byte)((words.Count - 1) & 0xFF);
            buffer[3] = (byte)((words.Count - 1) >> 8);
            for (int i = 0; i < words.Count; i++)
            {
                buffer[4 + 2 * i] = (byte)(words[i] & 0xFF);
                buffer[5 + 2 * i] = (byte)(words[i] >> 8);
            }
            return new HexData() { Destination = destination, Size = words.Count, DataBuffer = buffer };
        }
    }
}
