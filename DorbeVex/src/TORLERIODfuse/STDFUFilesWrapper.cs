using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IntelHex;

namespace TORLERIODfuse
{
    public class STDFUFilesWrapper
    {
        /// <summary>
        /// Writes the image of an Intel HEX file as a DfuSe file for the ST DFU device (0483:DF11):
        /// one target holding one element that starts at the lowest address of the hex file.
        /// </summary>
        public static void ConvertHexToDfu(string hexFile, string dfuFile)
        {
            IntelHEX hex = IntelHEX.FromFile(hexFile);
            List<byte> image = hex.RawData.GetRange(hex.Address & 0xFFFF, hex.RawData.Count - (hex.Address & 0xFFFF));

            List<byte> target = new List<byte>();
            target.AddRange(Encoding.ASCII.GetBytes("Target"));
            target.AddRange(new byte[1 + 4 + 255]);
            target.AddRange(BitConverter.GetBytes(8 + image.Count));
            target.AddRange(BitConverter.GetBytes(1));
            target.AddRange(BitConverter.GetBytes((uint)hex.Address));
            target.AddRange(BitConverter.GetBytes(image.Count));
            target.AddRange(image);

            List<byte> file = new List<byte>();
            file.AddRange(Encoding.ASCII.GetBytes("DfuSe"));
            file.Add(0x01);
            file.AddRange(BitConverter.GetBytes(11 + target.Count));
            file.Add(1);
            file.AddRange(target);
            file.AddRange(new byte[] { 0xFF, 0xFF, 0x11, 0xDF, 0x83, 0x04, 0x1A, 0x01 });
            file.AddRange(Encoding.ASCII.GetBytes("UFD"));
            file.Add(16);
            file.AddRange(BitConverter.GetBytes(DfuFile.Crc(file.ToArray(), file.Count)));
            File.WriteAllBytes(dfuFile, file.ToArray());
        }
    }
}
