/*
 * Flashes the coprocessor over USB DFU and tracks progress through a BackgroundWorker and the
 * console. DoWork first looks for a device already in DFU mode; if none is found, it connects over
 * the serial port and sends a reset request before flashing. The `percentage` field is shared by
 * the whole flow, so failure messages report the last value reached. The flow also includes loops
 * that poll the DSP and GUI progress parameters about once a second, and a routine that copies
 * firmware files to a removable FAT drive.
 */
using WelreLor;
using System;
using System.IO;
using ZalroRio;
using ZenvoRia;
using System.Threading;
using System.Linq;
using System.ComponentModel;

namespace DorbeVex
{
    /// <summary>
    /// G3 CoP(DSP & GUI) flashing process
    /// </summary>
    public class STM32F3
    {
        #region public constants

        /// <summary>
        /// This value is the polling cap in FlashingDsp, the percentage at which DSP and GUI
        /// programming count as done, and the progress value reported on completion, so changing it
        /// moves all three.
        /// </summary>
        public const int DspProgrammingTimeout = 100; // < DO NOT CHANGE
        /// <summary>
        /// USB vendor id used with DFU_PID to find the device already in firmware update mode.
        /// </summary>
        public const ushort DFU_VID = FirmwareUpdate.VendorId;

        #endregion

        #region private fields

        /// <summary>
        /// This product id is paired with DFU_VID in DoWork's FindDevice check, and unlike the
        /// vendor id it is a per-instance field.
        /// </summary>
        public ushort DFU_PID = FirmwareUpdate.ProductId;
        /// <summary>
        /// Connect, PrepareFlash and Flash each set this from the args, and the polling loops read
        /// parameters through it.
        /// </summary>
        private IInverterInfo inverter;
        /// <summary>
        /// Only Connect sets this field, so PrepareFlash and the polling loops need Connect to have
        /// run first.
        /// </summary>
        private TORLERIOComPort torlerioCom;
        /// <summary>
        /// This field holds the last reported progress, so catch blocks can repeat the value
        /// reached before a failure.
        /// </summary>
        private int percentage;
        private IFirmwareUpdate firmwareUpdate = new FirmwareUpdate();
        /// <summary>
        /// This stays null when DoWork's sender is not a BackgroundWorker, and ReportProgress then
        /// only writes to the console.
        /// </summary>
        protected BackgroundWorker thread = null;

        #endregion

        private void FirmwareUpdateProgressHandler(object sender, FirmwareUpdateProgressEventArgs e)
        {
            if (e.Failed)
            {
                // A failed progress event becomes an exception, with e.Message appended directly
                // after the fixed text and no separator.
                throw new Exception("DFU Fw Update Failed" + e.Message);
            }

            // The cast truncates a fractional value, so 42.7 becomes 42.
            percentage = (int)e.Percentage;
            ReportProgress(percentage, e.Message);
        }

        public void DoWork(object sender, FlashG3ParameterArgs e)
        {
            // The handler is subscribed before FindDevice and UpdateFirmware so that update
            // progress is passed on to ReportProgress.
            firmwareUpdate.OnFirmwareUpdateProgress += FirmwareUpdateProgressHandler;

            var worker = sender as BackgroundWorker;
            if (worker!=null)
                thread = worker;
            
            try
            {
                // When a device with these ids is already present, the serial connect and the
                // reset request are skipped.
                if (firmwareUpdate.FindDevice(DFU_VID, DFU_PID))
                {
                    e.flashState = G3FlashState.FLASHSTATE_COP;
                    ReportProgress(0, "Flashing CoProcessor program");
                    FlashWithDfu(e.CopFwFile);
                    ReportProgress(DspProgrammingTimeout, "Flash CoProcessor Succeeded");
                    Thread.Sleep(1000);
                }
                else
                {
                    Connect(e);
                    PrepareFlash(e);
                    Flash(e);
                }
               
                // Success is only set once every step has returned without an exception.
                e.Success = true;
            }
            catch
            {
                e.Success = false;
                // The bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Report progress and Log the percentage
        /// </summary>
        protected virtual void ReportProgress(int percent, object state)
        {
            if (thread != null)
            {
                thread.ReportProgress(percent, state);
            }
            // The console line is written whether or not a worker is attached.
            Console.WriteLine(string.Format("{0}% : {1}", percent, state));
        }

        protected virtual void Connect(FlashG3ParameterArgs e)
        {
            if (e.COMPort == null)
            {
                throw new Exception("Invalid COM port specified\r\nPlease check connection setting for inverter!");
            }
            // The baud rate is fixed at 57600 here.
            e.COMPort.ConnectForCoPFlash(57600);
            // A direct cast throws InvalidCastException if the port is not a TORLERIOComPort.
            torlerioCom = (TORLERIOComPort)e.COMPort;
            inverter = e.InverterInfo;
        }

        protected virtual void PrepareFlash(FlashG3ParameterArgs e)
        {
            try
            {
                
                inverter = e.InverterInfo;
                e.flashState = G3FlashState.FLASHSTATE_PREPARING;
                percentage = 0;
                ReportProgress(percentage, "Preparing");
                // This call uses the port stored by Connect, so Connect must run before
                // PrepareFlash.
                ResetHelper.ReadAndSendResetRquest(torlerioCom, inverter, ResetRequest.CopFwUpdateReq);
                ReportProgress(0, "Preparing Succeeded");
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                ReportProgress(percentage, "Preparing Failed " + ex.Message);
                Thread.Sleep(1000);
                // The original exception is replaced, keeping only its message.
                throw new Exception("Preparing Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// This method repeats DoWork's DFU branch, with the extra step of storing InverterInfo.
        /// </summary>
        protected virtual void Flash(FlashG3ParameterArgs e)
        {
            inverter = e.InverterInfo;
            e.flashState = G3FlashState.FLASHSTATE_COP;
            ReportProgress(0, "Flashing CoProcessor program");
            FlashWithDfu(e.CopFwFile);
            ReportProgress(DspProgrammingTimeout, "Flash CoProcessor Succeeded");
            Thread.Sleep(1000);
        }

        private void FlashWithDfu(string dfuFile)
        {
            try
            {
                // Both paths wait five seconds before the DFU update starts.
                Thread.Sleep(5000);
                firmwareUpdate.UpdateFirmware(dfuFile, false);
            }
            catch (Exception ex)
            {
                // `percentage` holds whatever the progress handler last stored.
                ReportProgress(percentage, "Flash Failed");
                Thread.Sleep(1000);
                throw new Exception("Failed to Flash, " + ex.Message);
            }
        }

        /// <summary>
        /// Read DSP programming state from inverter 
        /// recieve DSP percentage until Timeout expires
        /// </summary>
        private void FlashingDsp(FlashG3ParameterArgs e)
        {
            var dspTimeout = 0;
            var dspDone = false;
            var dspErrorCount = 0;
            e.flashState = G3FlashState.FLASHSTATE_DSP;

            ReportProgress(0, "Flashing DSP program");

            // The loop ends when done or after 100 passes, so with a one-second sleep it runs for
            // at least about 100 seconds before it gives up.
            while (!dspDone && dspTimeout < DspProgrammingTimeout)
            {
                dspTimeout++;
                // A new parameter node with range 0 to 1000 is built on each pass.
                var readDspProgressFunctionNode = new ParameterNode(ParameterFunction.FwDspProgress.TORLERIOSerialID,
                "FwDspProgress", "", "", 0, "", false)
                {
                    ModbusID = ParameterFunction.FwDspProgress.ModbusId,
                    ModbusType = ModbusType.UINT16,
                    Min = 0,
                    Max = 1000
                };

                try
                {
                    torlerioCom.ReadParameters(readDspProgressFunctionNode, inverter);
                    percentage = (int)readDspProgressFunctionNode.GetRealValue(inverter.Protocol);

                    ReportProgress(percentage, "Flashing DSP program");
                    // The value is truncated before this test, so a reading of 99.9 becomes 99 and
                    // the loop polls again.
                    dspDone = percentage >= DspProgrammingTimeout;
                }
                catch
                {
                    // A failed read is counted and the loop keeps going, but the pass still uses
                    // up one iteration.
                    dspErrorCount++;
                }

                Thread.Sleep(1000);
            }

            if (dspDone)
            {
                ReportProgress(percentage, "Flash DSP Succeeded");
                Thread.Sleep(1000);
            }
            else
            {
                ReportProgress(percentage, "Flash DSP Failed");
                Thread.Sleep(1000);
                // `percentage` still holds the last successful reading when this exception is
                // thrown.
                throw new Exception("Failed to Flash DSP");
            }
        }

        /// <summary>
        /// Read GUI programming state from inverter 
        /// recieve GUI percentage until Timeout expires
        /// </summary>
        private void FlashingGui(FlashG3ParameterArgs e)
        {
            var guiTimeout = 0;
            var guiDone = false;

            // The GUI loop allows only 20 passes, so it gives up after roughly 20 seconds.
            var guiTimeoutLimit = 20;
            var guiErrorCount = 0;
            e.flashState = G3FlashState.FLASHSTATE_GUI;

            ReportProgress(0, "Flashing GUI program");

            while (!guiDone && guiTimeout < guiTimeoutLimit)
            {
                guiTimeout++;
                var readGUIProgressFunctionNode = new ParameterNode(ParameterFunction.FwGuiProgress.TORLERIOSerialID, "FwGuiProgress", "", "", 0,
                                                  "", false)
                {
                    ModbusID = ParameterFunction.FwGuiProgress.ModbusId,
                    ModbusType = ModbusType.UINT16,
                    Min = 0,
                    Max = 1000
                };

                try
                {
                    torlerioCom.ReadParameters(readGUIProgressFunctionNode, inverter);
                    // The value is converted through short here, not straight to int as in the DSP
                    // loop.
                    percentage = (short)readGUIProgressFunctionNode.GetRealValue(inverter.Protocol);
                    ReportProgress(percentage, "Flashing GUI program");

                    // The GUI loop uses the same threshold of 100 as the DSP loop.
                    guiDone = percentage >= DspProgrammingTimeout;
                }
                catch
                {
                    guiErrorCount++;
                }

                Thread.Sleep(1000);
            }

            if (guiDone)
            {
                ReportProgress(percentage, "Flash GUI Succeeded");
                Thread.Sleep(1000);
            }
            else
            {
                ReportProgress(percentage, "Flash GUI Failed");
                Thread.Sleep(1000);
                throw new Exception("Failed to Flash GUI");
            }
        }

        /// <summary>
        /// Write GUI, DSP and kernel firmware to USB(FAT) port of inverter
        /// </summary>
        private void CopyFwToTarget(FlashG3ParameterArgs e)
        {
            var contentCopied = false;

            try
            {
                var copGuiFwFile = e.CopGuiFwFile;
                var dspFwFile = e.DspFwFile;
                var dspKernelFile = e.DspKernelFile;

                // The first drive that is ready, removable and formatted with a name starting
                // "FAT" receives the files.
                var pathList = DriveInfo.GetDrives(); // Detection of removable drives mounted on windows machine.
                for (var index = 0; index < pathList.Count(); index++)
                {
                    // IsReady is tested first because reading DriveFormat on a drive that is not
                    // ready throws.
                    if (pathList[index].IsReady &&
                        pathList[index].DriveType == DriveType.Removable &&
                        pathList[index].DriveFormat.StartsWith("FAT"))
                    {
                        // For example, a drive named "E:\" gives the folder "E:\G3_FW\".
                        var savePath = pathList[index].Name + "G3_FW\\";

                        // CreateDirectory does nothing if the folder already exists.
                        Directory.CreateDirectory(savePath);

                        if (Directory.Exists(savePath))
                        {
                            // Each report happens before its copy, so the shown value lags one
                            // step: 10 is shown before the GUI copy, and 30 before the DSP copy.
                            percentage = 10;

                            if (!string.IsNullOrEmpty(copGuiFwFile))
                            {
                                ReportProgress(percentage, "Preparing");
                                // The destination names are fixed whatever the source is called,
                                // and existing files are overwritten.
                                File.Copy(copGuiFwFile, savePath + "GUI.dfu", true);
                                percentage = 30;
                            }

                            if (!string.IsNullOrEmpty(dspFwFile))
                            {
                                ReportProgress(percentage, "Preparing");
                                File.Copy(dspFwFile, savePath + "DSP.b00", true);
                                percentage = 60;
                            }

                            if (!string.IsNullOrEmpty(dspKernelFile))
                            {
                                ReportProgress(percentage, "Preparing");
                                File.Copy(dspKernelFile, savePath + "DSP_KERN.b00", true);
                                percentage = 90;
                            }

                            // The copy is marked done even when all three paths are empty, and the
                            // break stops at the first matching drive.
                            contentCopied = true;
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Any I/O error is replaced with a generic message and the cause is lost.
                throw new Exception("Failed to copy FW files to target");
            }

            // This check is outside the try, so its message is not replaced by the generic copy
            // error.
            if (!contentCopied) throw new Exception("Could not find target drive to copy FW files");
        }
    }
}
