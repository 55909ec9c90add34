/*
 * Runs a dialog wizard that flashes an inverter's firmware in three steps: COP main, then GUI,
 * then DSP, each of which can be installed or skipped. Install builds a FirmwareJobDescription for
 * the current Selection and starts one of two BackgroundWorkers. The COP main worker converts a
 * chosen Intel HEX file to DFU and writes it over USB DFU; the other worker asks the inverter over
 * its COM port to update GUI or DSP and then follows the progress records the inverter sends. Both
 * workers share the progress and completion handlers, which fill the log and progress bar and, on
 * success, move Selection on until the FINISHED page. After each flash the worker blocks until the
 * inverter has restarted, the port is open again and the version panel has been refreshed, while
 * the version read from the HEX file is compared with each version the inverter reports.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using IntelHex;
using WelreLor;
using ZenvoRia;
using TORLERIODfuse;
using DorbeVex;
using ZalroRio;
using SinusManager.Model;
using SinusManager.View;
using SinusManager.Properties;

namespace SinusManager.ViewModel
{
    public class OptimalFlashWizardVM : ObservableObject
    {
        /// <summary>
        /// Byte offsets into the HEX file's raw data where the CoPFilePath setter reads the major
        /// and minor version, each as a 16-bit little-endian value.
        /// </summary>
        const int CopMainFwMajorVersionAdress = 2464;
        const int CopMainFwMinorVersionAdress = 2468;
        /// <summary>
        /// Name of the DFU file written to the temp folder; any existing file of this name is
        /// deleted before each conversion.
        /// </summary>
        private const string FwCopMainFile = "COP_main.dfu";
        /// <summary>
        /// USB IDs passed to FindDevice to detect the target once it is in DFU mode.
        /// </summary>
        private const ushort DfuVendorId = 0x0483;
        private const ushort DfuProductId = 0xDF11;
        private OptimalFlashWizardDialog dialog;
        /// <summary>
        /// Runs GUI and DSP jobs, while backgroundWorkerCopMain runs COP main jobs; both report to
        /// the same progress and completion handlers.
        /// </summary>
        private BackgroundWorker backgroundWorker = new BackgroundWorker();
        private BackgroundWorker backgroundWorkerCopMain = new BackgroundWorker();
        /// <summary>
        /// Job built by Install and passed to the worker as its argument; the same object is the
        /// key removed from ComPortManager's running list in RunWorkerCompleted.
        /// </summary>
        private FirmwareJobDescription job;
        /// <summary>
        /// Monitor node holding only the Status parameter, used after each restart to start
        /// monitoring the inverter again.
        /// </summary>
        private MonitorNode statusMonitor;

        /// <summary>
        /// Current wizard step; NULL only until the constructor selects COP.
        /// </summary>
        private WizardInstallationOption selection = WizardInstallationOption.NULL;
        private WizardPage wizPage = WizardPage.START;
        /// <summary>
        /// One-shot timer that sets IsEnabled back to true one tick after IsInstalling becomes
        /// false, then stops itself.
        /// </summary>
        private DispatcherTimer enableTimer = new DispatcherTimer();

        public OptimalFlashWizardVM(InverterVM comPort)
        {
            enableTimer.Tick += new EventHandler(Enable_Tick);
            enableTimer.Interval = TimeSpan.FromMilliseconds(1);
            // Selecting COP first makes it the first step and sets its skip tooltip.
            SelectInstallation(WizardInstallationOption.COP);
            ComPort = comPort;
            // Set before CoPFilePath so that the path setter's CheckFW call has the inverter's
            // versions to compare against; with no panel, CheckFW leaves the three labels empty.
            InverterInfoPanel = ComPortManager.GetInverterInfoPanel(comPort.Inverter);
            OnPropertyChanged(nameof(InverterName));
            // Assigning through the setter parses the last used HEX file and fills MainFW and
            // DevFW.
            CoPFilePath = Globals.OptimalCopFile;

            SelectInstallationCmd = new RelayCommand<object>(SelectInstallation);
            CancelCmd = new RelayCommand(() => Cancel());
            StartCmd = new RelayCommand(() => Start());
            SkipCmd = new RelayCommand(() => Skip());
            InstallCmd = new RelayCommand(() => Install());
            SelectFWFileCmd = new RelayCommand(()=> SelectFWFile());
            BackCmd = new RelayCommand(() => Back());

            // Both workers share the progress and completion handlers; only their DoWork differs.
            backgroundWorkerCopMain.WorkerReportsProgress = true;
            backgroundWorkerCopMain.DoWork += new DoWorkEventHandler(BackgroundWorkerCopMain_DoWork);
            backgroundWorkerCopMain.ProgressChanged += new ProgressChangedEventHandler(BackgroundWorker_ProgressChanged);
            backgroundWorkerCopMain.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);

            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(BackgroundWorker_DoWork);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(BackgroundWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);
            // The dialog binds to this view model and is shown modeless over the main window.
            dialog = new OptimalFlashWizardDialog
            {
                DataContext = this,
                Owner = MainWindow.instance
            };
            dialog.Show();

            // Built from the inverter's firmware, its Status parameter and its basic settings, so
            // WaitForRestartAndUpdateFW can resume monitoring without the original inverter
            // object.
            statusMonitor = new MonitorNode();
            statusMonitor.Fw = comPort.FirmwareVersion;
            statusMonitor.Parameters.Clear();
            statusMonitor.Parameters.Add(comPort.Inverter.GetParameter(ParameterFunction.Status));
            BasicInverterInfo.CopySettings(comPort.Inverter, statusMonitor);
        }


        #region private methods


        /// <summary>
        /// Switches to the INSTALLING page, disables the UI through IsInstalling and runs job on
        /// the worker for the current Selection; with a NULL selection no worker starts.
        /// </summary>
        private void StartNextJob()
        {
            this.WizardPage = WizardPage.INSTALLING;
            IsInstalling = true;
            if (Selection == WizardInstallationOption.GUI || Selection == WizardInstallationOption.DSP)
            {
                backgroundWorker.RunWorkerAsync(job);
            }
            else if (Selection == WizardInstallationOption.COP)
            {
                backgroundWorkerCopMain.RunWorkerAsync(job);
            }
        }


        /// <summary>
        /// Joins MainFW and DevFW into a decimal, so "2" and "5" become 2.5, and labels the COP,
        /// GUI and DSP steps by comparing it with each version the info panel reports. Nothing
        /// changes when there is no panel or the joined text does not parse.
        /// </summary>
        private void CheckFW()
        {
            if (InverterInfoPanel != null)
            {
                double otherFW;

                if (double.TryParse(MainFW + "." + DevFW, NumberStyles.Float, CultureInfo.InvariantCulture, out otherFW))
                {
                    COPText = CheckFW(InverterInfoPanel.CoPFW, otherFW);
                    GUIText = CheckFW(InverterInfoPanel.GUIFW, otherFW);
                    DSPText = CheckFW(InverterInfoPanel.DsPFW, otherFW);
                }
            }
        }

        /// <summary>
        /// Returns an empty label when otherFW is higher or inverterFW does not parse, " (Same
        /// version)" when equal, and " (Newer version)" when the inverter's is higher; with otherFW
        /// 2.5, inverter versions 2.3, 2.5 and 2.7 give empty, same and newer.
        /// </summary>
        private string CheckFW(string inverterFW, double otherFW)
        {
            double newFw;
            if (double.TryParse(inverterFW, NumberStyles.Float, CultureInfo.InvariantCulture, out newFw))
            {
                if (otherFW > newFw)
                {
                    return "";
                }
                else if (otherFW == newFw)
                {
                    return " (Same version)";
                }
                else
                {
                    return " (Newer version)";
                }
            }
            return "";
        }

        /// <summary>
        /// Runs on the worker thread after a flash and blocks until the inverter is back: a short
        /// pause, two more seconds for GUI jobs, then an attempt to open the COM port every 250 ms
        /// with no limit.
        /// </summary>
        private void WaitForRestartAndUpdateFW()
        {
            Thread.Sleep(250);
            if (Selection == WizardInstallationOption.GUI)
            {
                Thread.Sleep(2000);
            }

            while (!comPort.torlerioComPort.IsOpen)
            {
                Thread.Sleep(250);
                comPort.torlerioComPort.OpenCOMPort(false);
            }

            Thread.Sleep(500);
            // Monitoring of the Status parameter is restarted only once the port is open again.
            ComPort.torlerioComPort.Monitoring(statusMonitor, 10000, true);
            Thread.Sleep(100);


            // UpdateFW is retried until it does not throw, with a 250 ms pause after every attempt
            // including the last, so this also waits without limit while the inverter does not
            // answer.
            if (InverterInfoPanel != null)
            {
                bool done = false;
                while (!done)
                {
                    try
                    {
                        InverterInfoPanel.UpdateFW();
                        done = true;
                    }
                    catch { }
                    Thread.Sleep(250);
                }
            }

        }

        #endregion private methods

        #region commands

        public RelayCommand StartCmd { get; private set; }

        /// <summary>
        /// Entry from the start page always begins with the COP step.
        /// </summary>
        private void Start()
        {
            Selection = WizardInstallationOption.COP;
            this.WizardPage = WizardPage.BEGININSTALL;
        }

        public RelayCommand SkipCmd { get; private set; }

        /// <summary>
        /// Skipping moves on exactly as a successful install does, just without flashing or the
        /// beep.
        /// </summary>
        private void Skip()
        {
            OpenNextBeginInstallPage();
        }

        /// <summary>
        /// Advances the wizard from COP to GUI to DSP on the BEGININSTALL page, and after DSP shows
        /// the FINISHED page. Called by Skip and, on success, by RunWorkerCompleted.
        /// </summary>
        private void OpenNextBeginInstallPage()
        {
            if (Selection != WizardInstallationOption.DSP)
            {
                this.WizardPage = WizardPage.BEGININSTALL;
                if (Selection == WizardInstallationOption.COP)
                {
                    // Blocks the calling thread, polling every 50 ms, until the serial port is
                    // open; then the COP version the inverter now reports becomes MainFW and
                    // DevFW, so that text must contain a dot or the index access throws.
                    if (InverterInfoPanel != null)
                    {
                        while (!InverterInfoPanel.Inverter.torlerioComPort.SerialPort.IsOpen)//wait for open port after cop.main upgrade
                        {
                            Thread.Sleep(50);
                        }
                        string[] temp = InverterInfoPanel.CoPFW.Split('.');
                        MainFW = temp[0];
                        DevFW = temp[1];
                    }
                    Selection = WizardInstallationOption.GUI;
                }
                else if (Selection == WizardInstallationOption.GUI)
                {
                    Selection = WizardInstallationOption.DSP;
                }
            }
            else
            {
                this.WizardPage = WizardPage.FINISHED;
                IsFinished = true;
            }
        }

        public RelayCommand InstallCmd { get; private set; }
        
        /// <summary>
        /// Marks the port busy and builds a job for the current Selection; only the COP job carries
        /// a source file, while GUI and DSP jobs name just the COM port.
        /// </summary>
        private void Install()
        {
            comPort.IsBusy = true;
            switch (Selection)
            {
                case WizardInstallationOption.COP:
                    job = new FirmwareJobDescription
                    {
                        ComPortName = comPort.Port,
                        SourceFile1 = CoPFilePath,
                        Type = JobType.FlashCopMain
                    };
                    break;
                case WizardInstallationOption.DSP:
                    job = new FirmwareJobDescription
                    {
                        ComPortName = comPort.Port,
                        Type = JobType.FlasDsp
                    };
                    break;
                case WizardInstallationOption.GUI:
                    job = new FirmwareJobDescription
                    {
                        ComPortName = comPort.Port,
                        Type = JobType.FlashCopGui
                    };
                    break;
            }

            StartNextJob();
        }

        public RelayCommand<object> SelectInstallationCmd { get; private set; }

        /// <summary>
        /// The command parameter must be a WizardInstallationOption value; anything else throws on
        /// the cast.
        /// </summary>
        private void SelectInstallation(object selection)
        {
            Selection = (WizardInstallationOption)selection;
        }

        public RelayCommand CancelCmd { get; private set; }

        private void Cancel()
        {
            dialog.Close();
        }

        public RelayCommand BackCmd { get; private set; }

        /// <summary>
        /// Clears the log, progress and the installing and finished flags for another attempt; the
        /// page itself is not changed here.
        /// </summary>
        private void Back()
        {
            IsInstalling = false;
            IsFinished = false;
            InstallLog = "";
            ProgressText = (string)Application.Current.FindResource("DiaStarting");
            ProgressValue = 0;
        }

        public RelayCommand SelectFWFileCmd { get; private set; }

        /// <summary>
        /// Starts the file dialog in the folder of the current file when that file exists. A chosen
        /// file is stored in Globals, applied through CoPFilePath so its version is parsed, and
        /// saved in the user settings for later sessions.
        /// </summary>
        private void SelectFWFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            if(!string.IsNullOrEmpty(coPFilePath))
            {
                if(File.Exists(CoPFilePath))
                {
                    dialog.InitialDirectory = Path.GetDirectoryName(CoPFilePath);
                }
            }
            else
            {
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                CoPFilePath = dialog.FileName;
            }
            dialog.Filter = "HEX Files (*.hex)|*.hex";

            if (dialog.ShowDialog() == true)
            {
                Globals.OptimalCopFile = dialog.FileName;
                CoPFilePath = Globals.OptimalCopFile;
                Properties.Settings.Default.OptimalCopFile = Globals.OptimalCopFile;
                Properties.Settings.Default.Save();
            }
        }

        #endregion commands

        #region Background Worker

        /// <summary>
        /// Flashes COP main over USB DFU: converts the HEX file to a temp DFU file, puts the
        /// inverter into DFU mode if needed, erases and writes every data chunk block by block,
        /// detaches, then waits for the restart. Any exception reaches RunWorkerCompleted as
        /// e.Error.
        /// </summary>
        void BackgroundWorkerCopMain_DoWork(object sender, DoWorkEventArgs e)
        {
            // Registered with the job as key; RemoveWorkerRunning(job) in the completed handler
            // undoes this.
            ComPortManager.AddWorkerRunning("Flash Optimal COP", e.Argument, comPort);

            e.Result = e.Argument;

            comPort.IsBusy = true;
            var worker = sender as BackgroundWorker;
            var description = (FirmwareJobDescription)e.Argument;
            worker.ReportProgress(0, (string)Application.Current.FindResource("LogStartingCop")+"\r\n");
            string target_file_copmain = Path.Combine(Path.GetTempPath(), FwCopMainFile);
            worker.ReportProgress(0, (string)Application.Current.FindResource("LogCopiedTo")+$"{target_file_copmain}\r\n");
            if (File.Exists(target_file_copmain))
                File.Delete(target_file_copmain);
            STDFUFilesWrapper.ConvertHexToDfu(description.SourceFile1, target_file_copmain);
            FirmwareUpdate installer = new FirmwareUpdate();
            IntPtr device = IntPtr.Zero;
            DfuFile dfudatafile = null;
            List<MappingSector> mappingTable = null;
            ushort maxWriteBlockSize = 0;
            int packageProceeded;
            uint totalPackages;

            // If the device is not already in DFU mode
            // send the reset command
            if (!installer.FindDevice(DfuVendorId, DfuProductId))
            {
                // A COM port is only needed here, because the switch to DFU mode is requested over
                // it.
                if (string.IsNullOrEmpty(description.ComPortName))
                    throw new ArgumentException("No COM port specified!");

                worker.ReportProgress(0, (string)Application.Current.FindResource("LogFlashSendCopFw"));

                TORLERIOComPort port = (TORLERIOComPort)ComPortManager.FindPort(description.ComPortName);
                G3InverterInfo Inverter = new G3InverterInfo(); // dummy inverter!!!
                try
                {
                    // A failed reset request is only logged; the DFU check below decides whether
                    // the job goes on.
                    ResetHelper.ReadAndSendResetRquest(port, Inverter, ResetRequest.CopFwUpdateReq);
                }
                catch (Exception ex)
                {
                    worker.ReportProgress(0, "! " + ex.Message);
                }
            }

            // Inform user
            worker.ReportProgress(0, (string)Application.Current.FindResource("LogFlashCOP"));
            // first phase: Upgrading COP!
            worker.ReportProgress(0, (string)Application.Current.FindResource("LogDetectDevice"));


            // Be sure that we have a device!
            System.Threading.Thread.Sleep(3000); // we must wait for the inverter to enter in DFU mode
            // The device is checked once more with no retry; if it is still missing the job ends
            // through e.Error.
            if (!installer.FindDevice(DfuVendorId, DfuProductId))
            {
                worker.ReportProgress(0, (string)Application.Current.FindResource("LogCouldNotFindDFU"));
                throw new Exception("Could not find device in DFU mode!");
            }

            // Load the DFU File
            worker.ReportProgress(0, (string)Application.Current.FindResource("LogLoadDFU"));
            dfudatafile = DfuFile.FromFile(target_file_copmain);

            worker.ReportProgress(0, string.Format((string)Application.Current.FindResource("LogDFUParsed"), dfudatafile.TotalElementSize.ToString()));

            // Opening the device fills mappingTable and maxWriteBlockSize by ref; the erase uses
            // the first and the block split below uses the second.
            worker.ReportProgress(0, (string)Application.Current.FindResource("LogOpenDevice"));
            // Open the device
            device = installer.OpenDFU_Device(ref mappingTable, ref maxWriteBlockSize);

            worker.ReportProgress(0, (string)Application.Current.FindResource("LogPerformPartialErase"));
            // Only the areas covered by the DFU data are erased, using the device's sector map.
            installer.PartialErase(device, dfudatafile.Data, mappingTable);

            worker.ReportProgress(0, (string)Application.Current.FindResource("LogPartialEraseComplete"));

            System.Threading.Thread.Sleep(500);


            // totalPackages rounds each chunk up to whole blocks: chunks of 1000 and 300 bytes
            // with 256-byte blocks give 4 + 2 = 6.
            packageProceeded = 0;
            // Progress Calculation

            totalPackages = (uint)dfudatafile.Data.Sum(c => (c.ElementSize + maxWriteBlockSize - 1) / maxWriteBlockSize);

            worker.ReportProgress(0, string.Format((string)Application.Current.FindResource("LogTotalBlocks"), totalPackages.ToString()));

            foreach (DfuDataChunk chunk in dfudatafile.Data)
            {
                // Runs once per block counted in totalPackages. Skip/Take hands the last pass
                // whatever bytes remain, so 1000 bytes with a 256-byte block size give blocks of
                // 256, 256, 256 and 232.
                for (uint i = 0; i * maxWriteBlockSize < chunk.ElementSize; i++)
                {
                    byte[] block = chunk.ElementData.Skip((int)maxWriteBlockSize * (int)i).Take((int)maxWriteBlockSize).ToArray();
                    // The percentage counts blocks already written and is taken before the write,
                    // widened to long so 100 times the count cannot overflow int; after 3 of 6
                    // blocks it reports 50, and the bar reaches 100 only with the restart message.
                    worker.ReportProgress((int)(((100 * (long)packageProceeded) / totalPackages)), string.Format("Writing block# {0} Address: 0x{1:X} Size: {2}bytes", i, chunk.ElementAddress + i * maxWriteBlockSize, block.Length));
                    // The call gets the chunk's base address with the block index and block size;
                    // the logged address shows base plus index times block size.
                    installer.WriteBlock(device, chunk.ElementAddress, block, i, maxWriteBlockSize);
                    packageProceeded += 1;
                }
            }


            // we need to wait for the inverter to restart in normal mode before continuing...
            worker.ReportProgress(100, (string)Application.Current.FindResource("DiaRestarting"));
            // Leaves DFU mode using the boot start address stored in the DFU file.
            installer.Detach(device, dfudatafile.BootStartAdress);
            worker.ReportProgress(100, (string)Application.Current.FindResource("LogWaitCopRestart"));
            WaitForRestartAndUpdateFW();
            worker.ReportProgress(100, (string)Application.Current.FindResource("LogProgramCopComplete"));
            // Busy is cleared here only on success; after an exception ShowErrorAndAbort clears
            // it.
            comPort.IsBusy = false;
        }

        /// <summary>
        /// Runs a GUI or DSP update: the inverter gets the matching reset request over the COM
        /// port, then progress and error records are read from the port buffer until completion or
        /// until 10 seconds pass without a readable record.
        /// </summary>
        void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ComPortManager.AddWorkerRunning("Flash Optimal", e.Argument, comPort);

            e.Result = e.Argument;

            comPort.IsBusy = true;

            // Timeout and retries are global and are lowered to 2000 and 1 for this job; both the
            // exception path and the normal end restore them.
            var oldTimeOut = Globals.TimeOut;
            var oldRetries = Globals.Retries;
            Globals.TimeOut = 2000;
            Globals.Retries = 1;

            var worker = sender as BackgroundWorker;
            var description = (FirmwareJobDescription)e.Argument;


            if (string.IsNullOrEmpty(description.ComPortName))
                throw new ArgumentException("No COM port specified!");

            TORLERIOComPort port = (TORLERIOComPort)ComPortManager.FindPort(description.ComPortName);
            G3InverterInfo Inverter = new G3InverterInfo(); // dummy inverter!!!
            // Connects the port with a placeholder inverter info and opens it before any parameter
            // is read.
            port.ConnectForReading(Inverter);
            port.OpenCOMPort(false);

            if (description.Type == JobType.FlashCopGui)
            {
                worker.ReportProgress(0, (string)Application.Current.FindResource("LogStartCopGUIUpgrade")+"\r\n");
            }
            else if (description.Type == JobType.FlasDsp)
            {
                worker.ReportProgress(0, (string)Application.Current.FindResource("LogStartDSPUpgrade")+"\r\n");
            }

            // Nodes built from the known serial and Modbus IDs; they are read only to log the
            // versions and reset register before the reset request.
            ParameterNode copVersion = new ParameterNode(ParameterFunction.FWCop.TORLERIOSerialID, "Cop Version", "", "", 0, "", true) { ModbusID = ParameterFunction.FWCop.ModbusId };
            ParameterNode dspVersion = new ParameterNode(ParameterFunction.FWDsp.TORLERIOSerialID, "DSP Version", "", "", 0, "", true) { ModbusID = ParameterFunction.FWDsp.ModbusId };
            ParameterNode reset = new ParameterNode(ParameterFunction.Reset.TORLERIOSerialID, "Reset", "", "", 0, "", true) { ModbusID = ParameterFunction.Reset.ModbusId };

            worker.ReportProgress(0, (string)Application.Current.FindResource("LogReadFWVersions") + dspVersion.Value.ToString());
            try
            {
                port.ReadParameters(copVersion, Inverter);

                worker.ReportProgress(0, (string)Application.Current.FindResource("LogCOPVersion") + ((ushort)copVersion.Value).ToString());
                port.ReadParameters(dspVersion, Inverter);
                worker.ReportProgress(0, (string)Application.Current.FindResource("LogDSPVersion") + dspVersion.Value.ToString());
                port.ReadParameters(reset, Inverter);
                // The reset register is logged in hex.
                worker.ReportProgress(0, (string)Application.Current.FindResource("LogReset") + ((ushort)reset.Value).ToString("X"));
                if (description.Type == JobType.FlashCopGui)
                {
                    worker.ReportProgress(0, (string)Application.Current.FindResource("LogFlashSendGuiFw"));
                    ResetHelper.ReadAndSendResetRquest(port, Inverter, ResetRequest.GuiFwUpdateReq);
                }
                else if (description.Type == JobType.FlasDsp)
                {
                    worker.ReportProgress(0, (string)Application.Current.FindResource("LogFlashSendDspFw"));
                    ResetHelper.ReadAndSendResetRquest(port, Inverter, ResetRequest.DspFwUpdateReq);
                }
            }
            catch (Exception ex)
            {
                // The timeout and retries are restored and the port is closed before the error is
                // passed on to RunWorkerCompleted.
                Globals.TimeOut = oldTimeOut;
                Globals.Retries = oldRetries;
                port.Close();
                throw ex;
            }


            // Holds the last EINFO percentage so error lines keep the bar where it was.
            int progressNumber = 0;
            // Time of the last successful buffer read; the loop ends when 10 seconds pass without
            // one.
            DateTime lastErrorTime = DateTime.Now;


            while (true)
            {
                try
                {
                    RawParameter raw = port.ReadParameterFromBuffer();
                    lastErrorTime = DateTime.Now;
                    if (raw.ID == "EERRO")
                    {
                        // The high byte is the error code and the low byte the operation, so
                        // 0x0203 gives error code 2 and operation 3.
                        FirmwareError ferror = (FirmwareError)(raw.Value >> 8);
                        int operation = raw.Value & 255;
                        worker.ReportProgress(progressNumber, string.Format((string)Application.Current.FindResource("LogCode"), ferror, operation));
                    }
                    if (raw.ID == "EINFO")
                    {
                        progressNumber = raw.Value;
                        worker.ReportProgress(progressNumber);
                    }
                    // A value of 100 in any record read ends the loop as complete.
                    if (raw.Value == 100)
                    {
                        if (description.Type == JobType.FlashCopGui)
                            worker.ReportProgress(100, "\r\n"+(string)Application.Current.FindResource("LogProgramGUIComplete"));
                        else if (description.Type == JobType.FlasDsp)
                            worker.ReportProgress(100, "\r\n"+(string)Application.Current.FindResource("LogProgramDSPComplete"));
                        break; // done!
                    }
                }
                catch (Exception ex)
                {
                    // Read errors are logged at the current progress and the loop continues; only
                    // the timeout below stops it.
                    worker.ReportProgress(progressNumber, ex.Message);
                }

                var span = DateTime.Now - lastErrorTime;
                if (span.TotalSeconds >= 10)
                {
                    worker.ReportProgress(100,(string)Application.Current.FindResource("LogNoResponseClosing"));
                    break;
                }
            }
            // DSP jobs wait one extra second before the restart wait.
            if (description.Type == JobType.FlasDsp)
            {
                System.Threading.Thread.Sleep(1000);
            }
            // Restored before the restart wait, so reconnecting and refreshing use the previous
            // settings.
            Globals.TimeOut = oldTimeOut;
            Globals.Retries = oldRetries;
            WaitForRestartAndUpdateFW();
            comPort.IsBusy = false;
        }

        /// <summary>
        /// Handles reports from both workers on the UI thread. Every report updates the bar and its
        /// text, but only reports that carry a string add a log line, so EINFO updates move just
        /// the bar.
        /// </summary>
        void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressText = string.Format((string)Application.Current.FindResource("LogProgress"), e.ProgressPercentage);
            ProgressValue = e.ProgressPercentage;
            if (e.UserState is string)
            {
                InstallLog += e.UserState.ToString() + Environment.NewLine;
            }
        }

        /// <summary>
        /// An error from either DoWork aborts the wizard with a message; success beeps and moves to
        /// the next step.
        /// </summary>
        void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ComPortManager.RemoveWorkerRunning(job);
            IsInstalling = false;
            if (e.Error != null)
            {
                ShowErrorAndAbort(e.Error.Message);
            }
            else
            {
                System.Media.SystemSounds.Beep.Play();
                OpenNextBeginInstallPage();
            }
        }

        /// <summary>
        /// Shows the error over the main window, clears the finished, installing and busy flags and
        /// closes the wizard dialog.
        /// </summary>
        private void ShowErrorAndAbort(string error)
        {
            MessageBoxTORLERIO.Show(MainWindow.instance, error, Application.Current.FindResource("MsgError") as string, NFOBoxButton.OK);
            isFinished = false;
            IsInstalling = false;
            comPort.IsBusy = false;
            Cancel();
        }
        #endregion Background Worker

        /// <summary>
        /// Re-enables the UI one timer tick after installing ends, then stops the timer so it fires
        /// once.
        /// </summary>
        void Enable_Tick(object sender, EventArgs e)
        {
            IsEnabled = true;
            enableTimer.Stop();
        }

        #region Properties


        private string coPFilePath = "";
        /// <summary>
        /// Setting the path parses the file when it exists, and the two bytes at each version
        /// offset form a little-endian number, so bytes 0x05 and 0x01 give 5 + 256 = 261. An
        /// unreadable file shows an invalid HEX message but the path is still kept. Change notices
        /// for both path properties are raised in every case.
        /// </summary>
        public String CoPFilePath
        {
            get { return coPFilePath; }
            set
            {
                coPFilePath = value;

                if (!string.IsNullOrEmpty(coPFilePath))
                {
                    if (System.IO.File.Exists(coPFilePath))
                    {
                        try
                        {
                            IntelHEX hex = IntelHEX.FromFile(coPFilePath);
                            MainFW = (hex.RawData[CopMainFwMajorVersionAdress] + (hex.RawData[CopMainFwMajorVersionAdress + 1] << 8)).ToString();
                            DevFW = (hex.RawData[CopMainFwMinorVersionAdress] + (hex.RawData[CopMainFwMinorVersionAdress + 1] << 8)).ToString();
                            CheckFW();
                        }
                        catch
                        {
                            MessageBoxTORLERIO.Show((string)Application.Current.FindResource("MsgInvalidHexFile"),(string)Application.Current.FindResource("MsgInvalidFile"), NFOBoxButton.OK);
                        }
                    }
                }
                OnPropertyChanged(nameof(CoPFilePath));
                OnPropertyChanged(nameof(CoPFilePathShort));
            }
        }

        /// <summary>
        /// Display form of the path, shortened to 45 characters; its change notice comes from the
        /// CoPFilePath setter.
        /// </summary>
        public string CoPFilePathShort => DataManager.ShortenPathName(CoPFilePath, 45);

        /// <summary>
        /// Major and minor version text, taken from the HEX file or, after the COP step, from the
        /// inverter; CheckFW joins them as major.minor.
        /// </summary>
        private string mainFW = "0";
        public String MainFW
        {
            get { return mainFW; }
            set
            {
                mainFW = value;
                OnPropertyChanged(nameof(MainFW));
            }
        }

        private string devFW = "0";
        public String DevFW
        {
            get { return devFW; }
            set
            {
                devFW = value;
                OnPropertyChanged(nameof(DevFW));
            }
        }

        /// <summary>
        /// Labels set by CheckFW for each step: empty, or a same-version or newer-version note.
        /// </summary>
        private string copText = "";
        public string COPText
        {
            get
            {
                return copText;
            }
            set
            {
                copText = value;
                OnPropertyChanged(nameof(COPText));
            }
        }

        private string guiText = "";
        public string GUIText
        {
            get
            {
                return guiText;
            }
            set
            {
                guiText = value;
                OnPropertyChanged(nameof(GUIText));
            }
        }

        private string dspText = "";
        public string DSPText
        {
            get
            {
                return dspText;
            }
            set
            {
                dspText = value;
                OnPropertyChanged(nameof(DSPText));
            }
        }

        private string installLog = "";
        public string InstallLog
        {
            get
            {
                return installLog;
            }
            set
            {
                installLog = value;
                OnPropertyChanged(nameof(InstallLog));
            }
        }


        /// <summary>
        /// Tooltip text for the skip button, set by the Selection setter.
        /// </summary>
        private string toolTipSkip = "";
        public string ToolTipSkip
        {
            get
            {
                return toolTipSkip;
            }
            set
            {
                toolTipSkip = value;
                OnPropertyChanged(nameof(ToolTipSkip));
            }
        }

        /// <summary>
        /// Initial progress text from resources; Back restores the same text.
        /// </summary>
        private string progressText = (string)Application.Current.FindResource("DiaStarting");
        public string ProgressText
        {
            get
            {
                return progressText;
            }
            set
            {
                progressText = value;
                OnPropertyChanged(nameof(ProgressText));
            }
        }

        private int progressValue = 0;
        public int ProgressValue
        {
            get
            {
                return progressValue;
            }
            set
            {
                progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }

        private InverterVM comPort;
        public InverterVM ComPort
        {
            get { return comPort; }
            set
            {
                comPort = value;
                OnPropertyChanged(nameof(ComPort));
            }
        }

        private InverterInfoPanelVM inverterInfoPanel = null;
        public InverterInfoPanelVM InverterInfoPanel
        {
            get { return inverterInfoPanel; }
            set
            {
                inverterInfoPanel = value;
                OnPropertyChanged(nameof(InverterInfoPanel));
            }
        }

        private bool isInstalling = false;
        /// <summary>
        /// Setting true disables the UI at once; setting false re-enables it through enableTimer a
        /// tick later rather than directly.
        /// </summary>
        public bool IsInstalling
        {
            get { return isInstalling; }
            set
            {
                isInstalling = value;
                if (isInstalling)
                    IsEnabled = false;
                else
                    enableTimer.Start();
                OnPropertyChanged(nameof(IsInstalling));
            }
        }

        private bool isFinished = false;
        public bool IsFinished
        {
            get { return isFinished; }
            set
            {
                isFinished = value;
                OnPropertyChanged(nameof(IsFinished));
            }
        }

        public string InverterName
        {
            get { return comPort.Name; }
        }

        /// <summary>
        /// Also sets the skip tooltip for COP, GUI and DSP; NULL keeps the previous tooltip.
        /// </summary>
        public WizardInstallationOption Selection
        {
            get { return selection; }
            set
            {
                selection = value;
                switch (selection)
                {
                    case WizardInstallationOption.COP:
                        ToolTipSkip = "Skip Installing COP";
                        break;
                    case WizardInstallationOption.DSP:
                        ToolTipSkip = "Skip Installing DSP";
                        break;
                    case WizardInstallationOption.GUI:
                        ToolTipSkip = "Skip Installing GUI";
                        break;
                }
                OnPropertyChanged(nameof(Selection));
            }
        }


        private bool isEnabled = true;
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Page shown by the dialog, starting at START and set to BEGININSTALL, INSTALLING or
        /// FINISHED by the commands and OpenNextBeginInstallPage.
        /// </summary>
        public WizardPage WizardPage
        {
            get { return wizPage; }
            set
            {
                wizPage = value;
                OnPropertyChanged(nameof(WizardPage));
            }
        }

        #endregion Properties
    }
}
