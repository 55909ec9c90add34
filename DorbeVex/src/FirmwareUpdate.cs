using System;
using System.Collections.Generic;
using System.Globalization;
using TORLERIODfuse;
using UsbDfu;

namespace DorbeVex
{
    /// <summary>
    /// Writes DfuSe files to an ST device in USB DFU mode: erase, write in blocks of the device's
    /// transfer size, then leave DFU mode so the new program starts.
    /// </summary>
    public class FirmwareUpdate : IFirmwareUpdate
    {
        public const ushort VendorId = 0x0483;
        public const ushort ProductId = 0xDF11;

        public event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress;

        public bool FindDevice(ushort nVid, ushort nPid)
        {
            return DfuDriver.FindDevices(nVid, nPid).Count > 0;
        }

        /// <summary>
        /// Opens the first device found; its memory map is read from the interface string, e.g.
        /// "@Internal Flash  /0x08000000/128*002Kg" gives 128 sectors of 2048 bytes.
        /// </summary>
        public IntPtr OpenDFU_Device(ref List<MappingSector> mappingTable, ref ushort maxWriteBlockSize)
        {
            List<IntPtr> found = DfuDriver.FindDevices(VendorId, ProductId);
            if (found.Count == 0) throw new Exception("No device in DFU mode found!");
            IntPtr device = found[0];

            string[] parts = DfuDriver.GetInterfaceString(device).Split('/');
            mappingTable = new List<MappingSector>();
            uint address = Convert.ToUInt32(parts[1].Trim(), 16);
            foreach (string group in parts[2].Split(','))
            {
                string[] countSize = group.Trim().Split('*');
                int count = int.Parse(countSize[0]);
                string size = countSize[1];
                uint unit = size[size.Length - 2] == 'K' ? 1024u : size[size.Length - 2] == 'M' ? 1024u * 1024u : 1u;
                uint sectorSize = uint.Parse(size.Substring(0, size.Length - 2), CultureInfo.InvariantCulture) * unit;
                for (int i = 0; i < count; i++)
                {
                    mappingTable.Add(new MappingSector() { Name = parts[0].TrimStart('@').Trim(), StartAddress = address, Size = sectorSize, Type = size[size.Length - 1] });
                    address += sectorSize;
                }
            }
            maxWriteBlockSize = DfuDriver.GetTransferSize(device);
            return device;
        }

        /// <summary>
        /// Erases every sector that holds data of a chunk.
        /// </summary>
        public void PartialErase(IntPtr device, List<DfuDataChunk> data, List<MappingSector> mappingTable)
        {
            foreach (MappingSector sector in mappingTable)
            {
                foreach (DfuDataChunk chunk in data)
                {
                    if (sector.StartAddress < chunk.ElementAddress + (uint)chunk.ElementSize && chunk.ElementAddress < sector.StartAddress + sector.Size)
                    {
                        Command(device, 0x41, sector.StartAddress);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes block number blockNumber of a chunk: the address pointer is set to the chunk's
        /// address, and the device puts DFU block blockNumber + 2 at address + blockNumber *
        /// maxWriteBlockSize. An empty block is not sent, since an empty download ends DFU mode.
        /// </summary>
        public void WriteBlock(IntPtr device, uint address, byte[] block, uint blockNumber, ushort maxWriteBlockSize)
        {
            if (block.Length == 0) return;
            Command(device, 0x21, address);
            Request(device, (ushort)(blockNumber + 2), block, "Write error at 0x" + (address + blockNumber * maxWriteBlockSize).ToString("X"));
        }

        /// <summary>
        /// Leaves DFU mode: the address pointer is set to the start address and an empty download
        /// makes the device start from there.
        /// </summary>
        public void Detach(IntPtr device, uint bootStartAdress)
        {
            Command(device, 0x21, bootStartAdress);
            Request(device, 0, new byte[0], "Leaving DFU mode failed");
        }

        public void MassErase()
        {
            List<MappingSector> mapping = null;
            ushort blockSize = 0;
            IntPtr device = OpenDFU_Device(ref mapping, ref blockSize);
            Request(device, 0, new byte[] { 0x41 }, "Mass erase failed");
        }

        public void UpdateFirmware(string DFU_FilePath, bool DoMassErase)
        {
            DfuFile file = DfuFile.FromFile(DFU_FilePath);
            List<MappingSector> mapping = null;
            ushort blockSize = 0;
            IntPtr device = OpenDFU_Device(ref mapping, ref blockSize);
            Progress(0, "Erasing");
            if (DoMassErase)
                Request(device, 0, new byte[] { 0x41 }, "Mass erase failed");
            else
                PartialErase(device, file.Data, mapping);

            int written = 0;
            foreach (DfuDataChunk chunk in file.Data)
            {
                for (uint i = 0; i * blockSize < chunk.ElementSize; i++)
                {
                    int length = Math.Min(blockSize, chunk.ElementSize - (int)(i * blockSize));
                    byte[] block = new byte[length];
                    Array.Copy(chunk.ElementData, i * blockSize, block, 0, length);
                    WriteBlock(device, chunk.ElementAddress, block, i, blockSize);
                    written += length;
                    Progress(100.0 * written / file.TotalElementSize, "Writing");
                }
            }
            Detach(device, file.BootStartAdress);
            Progress(100, "Done");
        }

        private void Progress(double percentage, string message)
        {
            if (OnFirmwareUpdateProgress != null)
                OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs() { Percentage = percentage, Message = message });
        }

        private void Command(IntPtr device, byte command, uint address)
        {
            byte[] data = new byte[5];
            data[0] = command;
            BitConverter.GetBytes(address).CopyTo(data, 1);
            Request(device, 0, data, (command == 0x41 ? "Erase" : "Set address") + " failed at 0x" + address.ToString("X"));
        }

        private void Request(IntPtr device, ushort blockNum, byte[] data, string error)
        {
            DfuDriver.Download(device, blockNum, data);
            if (DfuDriver.GetStatus(device) != 0)
                throw new Exception(error);
        }
    }
}
