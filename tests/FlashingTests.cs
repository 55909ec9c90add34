using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorbeVex;
using IntelHex;
using TORLERIODfuse;
using UsbDfu;
using Xunit;

namespace Tests
{
    public class FlashingTests
    {
        /// <summary>
        /// An Intel HEX file holding data at address (extended linear address records above 64 KB).
        /// </summary>
        internal static string WriteHex(int address, byte[] data)
        {
            var lines = new List<string>();
            string record = ":02000004" + (address >> 16).ToString("X4");
            lines.Add(record + IntelHEX.CalcCRC(record));
            for (int i = 0; i < data.Length; i += 16)
            {
                byte[] part = data.Skip(i).Take(16).ToArray();
                record = ":" + part.Length.ToString("X2") + ((address + i) & 0xFFFF).ToString("X4") + "00" + string.Concat(part.Select(b => b.ToString("X2")));
                lines.Add(record + IntelHEX.CalcCRC(record));
            }
            lines.Add(":00000001FF");
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        internal static byte[] Image(int length, int seed)
        {
            var image = new byte[length];
            new Random(seed).NextBytes(image);
            return image;
        }

        [Fact]
        public void Stm32ImageIsWrittenThroughDfu()
        {
            // The order of calls is the one of the Optimal wizard's coprocessor job.
            byte[] image = Image(5000, 1);
            string hex = WriteHex(0x08000000, image);
            string dfu = Path.GetTempFileName();
            var device = new DfuDevice();
            DfuDriver.Plug(device);
            try
            {
                STDFUFilesWrapper.ConvertHexToDfu(hex, dfu);
                var installer = new FirmwareUpdate();
                Assert.True(installer.FindDevice(0x0483, 0xDF11));
                DfuFile file = DfuFile.FromFile(dfu);
                List<MappingSector> mappingTable = null;
                ushort maxWriteBlockSize = 0;
                IntPtr handle = installer.OpenDFU_Device(ref mappingTable, ref maxWriteBlockSize);
                installer.PartialErase(handle, file.Data, mappingTable);
                foreach (DfuDataChunk chunk in file.Data)
                    for (uint i = 0; i <= (chunk.ElementSize / (uint)maxWriteBlockSize); i++)
                        installer.WriteBlock(handle, chunk.ElementAddress, chunk.ElementData.Skip(maxWriteBlockSize * (int)i).Take(maxWriteBlockSize).ToArray(), i, maxWriteBlockSize);
                installer.Detach(handle, file.BootStartAdress);

                Assert.Equal(image, device.Flash.Take(image.Length));
                Assert.Equal(0x08000000u, device.StartedAt);
                Assert.False(installer.FindDevice(0x0483, 0xDF11));
            }
            finally
            {
                DfuDriver.Unplug(device);
                File.Delete(hex);
                File.Delete(dfu);
            }
        }
    }
}
