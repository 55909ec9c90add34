// Stand-in for the ST USB DFU driver: finds plugged DFU devices by vendor and product ID, opens
// them, reads their memory map string and transfer size, and passes DFU_DNLOAD / DFU_GETSTATUS /
// DFU_CLRSTATUS requests to the device. Devices are "plugged" in process with Plug.
using System;
using System.Collections.Generic;

namespace UsbDfu
{
    public static class DfuDriver
    {
        private static readonly List<DfuDevice> devices = new List<DfuDevice>();

        public static void Plug(DfuDevice device)
        {
            lock (devices) devices.Add(device);
        }

        public static void Unplug(DfuDevice device)
        {
            lock (devices) devices.Remove(device);
        }

        /// <summary>
        /// Devices in DFU mode with this ID; one that has started its program is no longer there.
        /// </summary>
        public static List<IntPtr> FindDevices(ushort vid, ushort pid)
        {
            List<IntPtr> found = new List<IntPtr>();
            lock (devices)
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    if (devices[i].VendorId == vid && devices[i].ProductId == pid && devices[i].StartedAt == null)
                        found.Add(new IntPtr(i + 1));
                }
            }
            return found;
        }

        private static DfuDevice Device(IntPtr handle)
        {
            lock (devices)
            {
                int i = handle.ToInt32() - 1;
                if (i < 0 || i >= devices.Count || devices[i].StartedAt != null)
                    throw new InvalidOperationException("DFU device not present");
                return devices[i];
            }
        }

        public static string GetInterfaceString(IntPtr handle) { return Device(handle).InterfaceString; }

        public static ushort GetTransferSize(IntPtr handle) { return Device(handle).TransferSize; }

        public static void Download(IntPtr handle, ushort blockNum, byte[] data) { Device(handle).Download(blockNum, data); }

        public static byte GetStatus(IntPtr handle) { return Device(handle).Execute(); }
    }
}
