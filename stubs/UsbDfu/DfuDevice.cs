// Stand-in for the STM32 coprocessor of a G3 inverter in USB DFU mode (ST DfuSe device 0483:DF11):
// its memory map string, transfer size, the DfuSe download commands (set address pointer,
// erase page, mass erase), flash that must be erased before it is written, and leaving DFU mode.
using System;
using System.Collections.Generic;

namespace UsbDfu
{
    public class DfuDevice
    {
        public const uint FlashAddress = 0x08000000;
        public const int PageSize = 2048;
        public const int PageCount = 128;

        public ushort VendorId = 0x0483;
        public ushort ProductId = 0xDF11;
        public ushort TransferSize = 2048;
        public string InterfaceString = "@Internal Flash  /0x08000000/128*002Kg";

        /// <summary>
        /// The flash; it starts with an old program (0x00) in it and keeps what was written.
        /// </summary>
        public byte[] Flash = new byte[PageSize * PageCount];

        /// <summary>
        /// Set once the device has left DFU mode: the address it started from.
        /// </summary>
        public uint? StartedAt;

        private uint addressPointer = FlashAddress;
        private ushort pendingBlock;
        private byte[] pending;

        public DfuDevice()
        {
            for (int i = 0; i < Flash.Length; i++) Flash[i] = 0x00;
        }

        internal void Download(ushort blockNum, byte[] data)
        {
            pendingBlock = blockNum;
            pending = data;
        }

        /// <summary>
        /// Carries out the pending download as DfuSe does on GETSTATUS; returns the DFU status
        /// code (0 OK, 1 errTARGET: unknown command, 3 errWRITE: flash not erased, 8 errADDRESS).
        /// </summary>
        internal byte Execute()
        {
            byte[] data = pending;
            pending = null;
            if (data == null) return 0;
            if (data.Length == 0)
            {
                StartedAt = addressPointer;
                return 0;
            }
            if (pendingBlock == 0)
            {
                uint address = data.Length >= 5 ? BitConverter.ToUInt32(data, 1) : 0;
                switch (data[0])
                {
                    case 0x21:
                        addressPointer = address;
                        return 0;
                    case 0x41:
                        if (data.Length == 1)
                        {
                            Array.Fill(Flash, (byte)0xFF);
                            return 0;
                        }
                        if (address < FlashAddress || address >= FlashAddress + Flash.Length) return 8;
                        Array.Fill(Flash, (byte)0xFF, (int)((address - FlashAddress) / PageSize * PageSize), PageSize);
                        return 0;
                }
                return 1;
            }
            long start = addressPointer + (long)(pendingBlock - 2) * TransferSize - FlashAddress;
            if (start < 0 || start + data.Length > Flash.Length) return 8;
            for (int i = 0; i < data.Length; i++)
            {
                if (Flash[start + i] != 0xFF) return 3;
                Flash[start + i] = data[i];
            }
            return 0;
        }
    }
}
