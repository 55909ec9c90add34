using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TORLERIODfuse
{
    /// <summary>
    /// One element of a DfuSe file: data to be written from ElementAddress on.
    /// </summary>
    public class DfuDataChunk
    {
        public uint ElementAddress { get; set; }
        public int ElementSize { get; set; }
        public byte[] ElementData { get; set; }
    }

    /// <summary>
    /// A DfuSe file: prefix "DfuSe", targets ("Target" prefix, elements of address, size and data),
    /// and a 16-byte suffix ending in "UFD", its length and a CRC-32 of all bytes before the CRC.
    /// All numbers are little-endian.
    /// </summary>
    public class DfuFile
    {
        public List<DfuDataChunk> Data { get; private set; } = new List<DfuDataChunk>();

        public int TotalElementSize { get; private set; }

        /// <summary>
        /// Where the program starts after leaving DFU mode: the address of the first element.
        /// </summary>
        public uint BootStartAdress { get; private set; }

        /// <summary>
        /// Throws when the file is not a DfuSe file or its CRC is wrong.
        /// </summary>
        public static DfuFile FromFile(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            if (file.Length < 27 || Encoding.ASCII.GetString(file, 0, 5) != "DfuSe" || Encoding.ASCII.GetString(file, file.Length - 8, 3) != "UFD")
                throw new InvalidDataException("Not a DfuSe file: " + path);
            if (BitConverter.ToUInt32(file, file.Length - 4) != Crc(file, file.Length - 4))
                throw new InvalidDataException("DfuSe file CRC error: " + path);

            DfuFile dfu = new DfuFile();
            int pos = 11;
            for (int t = 0; t < file[10]; t++)
            {
                if (Encoding.ASCII.GetString(file, pos, 6) != "Target")
                    throw new InvalidDataException("DfuSe target missing: " + path);
                uint elements = BitConverter.ToUInt32(file, pos + 270);
                pos += 274;
                for (int i = 0; i < elements; i++)
                {
                    DfuDataChunk chunk = new DfuDataChunk()
                    {
                        ElementAddress = BitConverter.ToUInt32(file, pos),
                        ElementSize = BitConverter.ToInt32(file, pos + 4)
                    };
                    chunk.ElementData = new byte[chunk.ElementSize];
                    Array.Copy(file, pos + 8, chunk.ElementData, 0, chunk.ElementSize);
                    pos += 8 + chunk.ElementSize;
                    dfu.Data.Add(chunk);
                    dfu.TotalElementSize += chunk.ElementSize;
                }
            }
            if (dfu.Data.Count > 0) dfu.BootStartAdress = dfu.Data[0].ElementAddress;
            return dfu;
        }

        /// <summary>
        /// CRC-32 (polynomial 0xEDB88320, start 0xFFFFFFFF, no final inversion) as DFU suffixes
        /// carry it.
        /// </summary>
        internal static uint Crc(byte[] data, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc;
        }
    }
}
