using System;

namespace DorbeVex
{
    /// <summary>
    /// Contract shared by firmware updaters: find a device, erase, flash a file and report
    /// progress.
    /// </summary>
    public interface IFirmwareUpdate
    {
        /// <summary>
        /// When DoMassErase is true the whole device is erased before the file is written.
        /// </summary>
        void UpdateFirmware(string DFU_FilePath, bool DoMassErase);

        void MassErase();
        /// <summary>
        /// Returns whether a device with this USB vendor and product ID was found.
        /// </summary>
        bool FindDevice(ushort nVid, ushort nPid);

        event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress;
    }

    /// <summary>
    /// Values are fixed numbers, so keep them stable if they are stored or sent to a device.
    /// </summary>
    public enum FirmwareError
    {
        Usb = 0,
        SdInit = 1,
        FatFs = 2,
        File = 3,
        DspFile = 4,
        DspKernelFile = 5,
        CopGuiFile = 6,
        SendingDspKernelFile = 7,
        SendingDspFile = 8,
        RebootDSPviaCAN = 9,
		RebootGUIviaCAN = 10,
		SendingGuiFile = 11
    }

    public delegate void FirmwareUpdateProgressEventHandler(object sender, FirmwareUpdateProgressEventArgs e);

    public class FirmwareUpdateProgressEventArgs : EventArgs
    {
        public bool Failed { get; set; }
        public double Percentage { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// One firmware job of the update wizard: the port of the inverter, the file, and what it is.
    /// </summary>
    public class FirmwareJobDescription
    {
        public string ComPortName { get; set; }
        public string SourceFile1 { get; set; }
        public JobType Type { get; set; }
    }

    /// <summary>
    /// Numbers are explicit; keep them if they are exchanged with other code.
    /// </summary>
    public enum JobType
    {
        FlasDsp = 0,
        FlashCopMain = 1,
        FlashCopGui = 2
    }

    /// <summary>
    /// Bit flags: several states can be set at once, so test with a mask or HasFlag, not equality.
    /// </summary>
    [Flags]
    public enum FwImgStatus
    {
        StatusFwImgGuiErasd = 0x0001,                   // Firmware update GUI main image erasing has was completed
        StatusFwImgDspErasd = 0x0002,                   // Firmware update DSP image erasing has was completed
        StatusFwGuiExec = 0x0004,                   	// Firmware update of GUI (resetful, or without CAN only used)
        StatusFwDspExec = 0x0008,                       // Firmware update of DSP (triggerd by CAN)
        /// <summary>
        /// Unnamed bit kept so every bit from 0x0001 to 0x8000 has a name.
        /// </summary>
        DataBit04 = 0x0010,
        StatusGuiImgRcvdOk = 0x0020,                    // Firmware update GUI image completely received (completed RX)
  	    StatusDspImgRcvdOk = 0x0040,                    // Firmware update DSP image completely received (completed RX)
        StatusCopImgRcvdOk = 0x0080,                    // Firmware update COP image completely received (completed RX)
        StatusFwImgEraseErr = 0x0100,                   // Firmware update erasing has was completed with error
        StatusGuiImgRcvdErr = 0x0200,                   // Firmware update GUI image completely received (completed RX) with error
        StatusDspImgRcvdErr = 0x0400,                   // Firmware update DSP image completely received (completed RX) with error
        StatusCopImgRcvdErr = 0x0800,                   // Firmware update COP image completely received (completed RX) with error
        StatusFwImgErasing = 0x1000,                   // Firmware update erasing in progress
        StatusGuiImgRcving = 0x2000,                   // Firmware update GUI image receiving in progress
  	    StatusDspImgRcving = 0x4000,                   // Firmware update DSP image receiving in progress
  	    StatusCopImgRcving = 0x8000												// Firmware update COP image receiving in progress
    };

    /// <summary>
    /// Bit flags in one 16-bit word, combined with bitwise OR; each request is a single bit.
    /// </summary>
    [Flags]
    public enum ResetRequest
    {
        MasterRestartReq = 0x0001,
        FactoryResetReq = 0x0002,
        /// <summary>
        /// Bits 0x0004 to 0x0010 have no named request.
        /// </summary>
        DataBit02 = 0x0004,
        DataBit03 = 0x0008,
        DataBit04 = 0x0010,
        GuiFwUpdateReq = 0x0020,                    // Upgrade marker of a new GUI software version
        DspFwUpdateReq = 0x0040,                    // Upgrade marker of a new DSP software version
        CopFwUpdateReq = 0x0080,                    // Upgrade marker of a new COP software version
        /// <summary>
        /// Upper byte starts or runs an update step; lower bits mark restart and upgrade requests.
        /// </summary>
        ResetFwImgStatus = 0x0100,                   // Resets the firmware image status

        GuiFwUpdExec = 0x0200,                   	// Firmware update of GUI (resetful, or without CAN only used)
        DspFwUpdExec = 0x0400,                       // Firmware update of DSP (triggerd by CAN)
        CopFwUpdExec = 0x0800,                      // Firmware update of COP (triggerd by CAN)
        StartEraseFwImg = 0x1000,                   // Request erasing of the firmware image
        StartRcvGuiFwImg = 0x2000,                    // Request GUI main image receiving
  	    StartRcvDspFwImg = 0x4000,                   // Request DSP main image receiving
  	    StartRcvCopFwImg = 0x8000                     // Request COP main image receiving
    };
}
