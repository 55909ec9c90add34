/*
 * Runs a wizard dialog that writes Intel HEX firmware to an inverter's CoP, its DSP or both, over
 * the serial port of the given InverterVM. Install checks the chosen files and opens DETECTRESET,
 * whose background worker tries a plain sync, then a software reset through the reset parameter,
 * then, for CoP jobs, a hardware reset. Its completion moves on to PROGRAMCOP or PROGRAMDSP, or to
 * a manual reset page. Those pages run flash workers that report progress through bindable
 * properties and end on SUCCESS or FAIL. All page switches go through GoToPage, which asks the
 * dialog to show the page and then runs that page's opener. Fields carry state between steps: sync
 * args reused for flashing, two reset flags, the starting slave ID and a lock that keeps port
 * reconnects and page changes apart.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ZenvoRia;
using DorbeVex;
using DorbeVex.flashing;
using ZalroRio;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IntelHex;
using WelreLor;
using SinusManager.Model;
using SinusManager.Properties;
using SinusManager.View;

namespace SinusManager.ViewModel
{
    public class G2FlashWizardVM : ObservableObject
    {
        /// <summary>
        /// The window this VM is the DataContext of; GoToPage asks it to show pages, and Cancel and
        /// Next close it.
        /// </summary>
        private SinusManager.View.G2FlashWizardDialog dialog;

        private InverterVM comPort;

        private G2WizardPages currentPage;

        /// <summary>
        /// The inverter info copied in OpenDetectReset, either the live inverter or
        /// Globals.Default; Reconnect reopens the port with it.
        /// </summary>
        private IInverterInfo savedInfo;

        /// <summary>
        /// Replaced in the constructor by the saved Globals.SmartJob. OpenProgramDSP and the DSP
        /// completion narrow it to ONLY_DSP for a retry pass.
        /// </summary>
        private SmartFlashJobs selection = SmartFlashJobs.ONLY_COP;

        /// <summary>
        /// Created by the sync in the detect worker and reused by OpenProgramCoP, so the flash
        /// starts from the args that already synced. Without a sync it stays null and fresh args
        /// are built.
        /// </summary>
        private FlashCopParameterArgs flashCopArg = null;

        private FlashDSPParameterArgs flashDspArg = null;

        /// <summary>
        /// The concrete port found in Install; every detect, flash and reconnect step uses it, so
        /// it must be set before DETECTRESET.
        /// </summary>
        private TORLERIOComPort torlerioComPort = null;

        /// <summary>
        /// Set true only when the CoP synced after the hardware reset line. OpenProgramDSP checks
        /// it, and the detect worker clears it at its start.
        /// </summary>
        private bool didHWCopReset = false;

        /// <summary>
        /// Marks that one unsynced DSP failure was already retried through DETECTRESET, so the next
        /// failure goes to the manual page.
        /// </summary>
        private bool triedSWDspReset = false;

        /// <summary>
        /// The inverter ID taken at construction. GoToPage, both completion handlers and Reconnect
        /// write it back to comPort.
        /// </summary>
        private int slaveID = -1;

        /// <summary>
        /// Shared by Reconnect and the CoP completion, so a reconnect on a task and a page change
        /// never run at the same time.
        /// </summary>
        private readonly object _lockObj = new object();

        /// <summary>
        /// One-shot delay that re-enables Next 3 s after SUCCESS or FAIL is opened.
        /// </summary>
        private DispatcherTimer enableTimer = new DispatcherTimer();

        /// <summary>
        /// Builds every command before creating the dialog, so its bindings find them once it is
        /// shown. The dialog is shown modeless and owned by the main window.
        /// </summary>
        public G2FlashWizardVM(InverterVM comPort)
        {
            this.comPort = comPort;
            enableTimer.Tick += Enable_Tick;
            enableTimer.Interval = TimeSpan.FromMilliseconds(3000);
            // Captured once. Later steps restore this value, whatever the flash and reset steps
            // leave in comPort.
            slaveID = comPort.InverterID;
            OnPropertyChanged("InverterName");

            // Goes through SelectInstallation, so the saved job is written back to Settings and
            // saved on every open.
            SelectInstallation(Globals.SmartJob);
            // The CoP setter parses an existing file at once and may show an invalid-file message
            // during construction.
            CoPFilePath = Globals.CopFile;
            DSPFilePath = Globals.DSPFile;
            BackEnabled = false;
            NextText = (string)App.Current.FindResource("DiaInstall");
            SelectInstallationCmd = new RelayCommand<object>(new Action<object>(SelectInstallation));
            BackCmd = new RelayCommand(() => Back());
            CancelCmd = new RelayCommand(() => Cancel());
            NextCmd = new RelayCommand(() => Next());
            RestartCmd = new RelayCommand(() => Restart());
            Back_CoPResetCmd = new RelayCommand(() => Back_CoPReset());
            Next_CoPResetCmd = new RelayCommand(() => Next_CoPReset());
            Back_DSPResetCmd = new RelayCommand(() => Back_DSPReset());
            Next_DSPResetCmd = new RelayCommand(() => Next_DSPReset());
            SelectCOPFWFileCmd = new RelayCommand(() => SelectCOPFWFile());
            SelectDSPFWFileCmd = new RelayCommand(() => SelectDSPFWFile());
            dialog = new G2FlashWizardDialog();
            dialog.DataContext = this;
            dialog.Owner = MainWindow.instance;
            dialog.Show();

            // Checks the radio button that matches the loaded job, so the dialog opens with the
            // saved selection.
            switch (Selection)
            {
                case SmartFlashJobs.ONLY_COP:
                    dialog.OnlyCop_Radio.IsChecked = true;
                    break;

                case SmartFlashJobs.ONLY_DSP:
                    dialog.OnlyDSP_Radio.IsChecked = true;
                    break;

                case SmartFlashJobs.BOTH_COP_AND_DSP:
                    dialog.Both_Radio.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Parses each file the job needs and stores a path in Globals only when it parses. Any
        /// failure shows a message and leaves the wizard on START. When all needed files parse, it
        /// marks the VM busy, takes the port and starts the reset detection. For ONLY_COP the DSP
        /// file is not read, and the reverse holds for ONLY_DSP.
        /// </summary>
        private void Install()
        {
            bool hexValid = true;
            if (Selection == SmartFlashJobs.ONLY_COP || Selection == SmartFlashJobs.BOTH_COP_AND_DSP)
            {
                // The inner catch handles a parse error; this outer catch runs only if that inner
                // handler throws.
                try
                {
                    try
                    {
                        IntelHEX hexFile = IntelHEX.FromFile(CoPFilePath);
                        Globals.CopFile = CoPFilePath;
                    }
                    catch
                    {
                        hexValid = false;
                        MessageBoxTORLERIO.Show((string)Application.Current.FindResource("MsgInvalidHexFile"), (string)Application.Current.FindResource("MsgInvalidFile"), NFOBoxButton.OK, true);
                    }
                }
                catch
                {
                    hexValid = false;
                    MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("MsgErrorLoadingHexCOP"), (string)Application.Current.FindResource("MsgFileInputError"), NFOBoxButton.OK, true);
                }
            }
            if (Selection == SmartFlashJobs.ONLY_DSP || Selection == SmartFlashJobs.BOTH_COP_AND_DSP)
            {
                try
                {
                    List<HexData> hexFile = HexData.FromFile(DSPFilePath);
                    Globals.DSPFile = DSPFilePath;
                }
                catch
                {
                    hexValid = false;
                    MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("MsgErrorLoadingHexDSP"), (string)Application.Current.FindResource("MsgFileInputError"), NFOBoxButton.OK, true);
                }
            }

            // Both file checks run before this test, so with BOTH_COP_AND_DSP a bad CoP file and a
            // bad DSP file each show their own message.
            if (hexValid)
            {
                comPort.IsBusy = true;
                // The direct cast assumes the manager holds a TORLERIOComPort for this port name;
                // any other type throws InvalidCastException here.
                torlerioComPort = (TORLERIOComPort)ComPortManager.FindPort(comPort.Port);
                if (Globals.LogClearBeforeStart)
                    torlerioComPort.ClearLog();
                torlerioComPort.Status = ComStatus.FLASHING;
                // Both flags are cleared so each new installation starts with a first, unretried
                // attempt.
                didHWCopReset = false;
                triedSWDspReset = false;

                GoToPage(G2WizardPages.DETECTRESET);
            }
        }

        public RelayCommand<object> SelectInstallationCmd
        {
            get;
            private set;
        }

        /// <summary>
        /// The parameter is the command argument from the radio buttons and must unbox to
        /// SmartFlashJobs. The choice is stored in Globals and saved to Settings at once.
        /// </summary>
        private void SelectInstallation(object selection)
        {
            Selection = (SmartFlashJobs)selection;

            Globals.SmartJob = Selection;
            Settings.Default.SmartJob = Globals.SmartJob;
            Settings.Default.Save();
        }

        public RelayCommand SelectCOPFWFileCmd
        {
            get;
            private set;
        }

        /// <summary>
        /// Saves to Settings even when the dialog is cancelled, since SelectFWFile then returns the
        /// old path.
        /// </summary>
        private void SelectCOPFWFile()
        {
            CoPFilePath = SelectFWFile(CoPFilePath);
            Globals.CopFile = CoPFilePath;

            Settings.Default.CopFile = Globals.CopFile;
            Settings.Default.Save();
        }

        public RelayCommand SelectDSPFWFileCmd
        {
            get;
            private set;
        }

        private void SelectDSPFWFile()
        {
            DSPFilePath = SelectFWFile(DSPFilePath);
            Globals.DSPFile = DSPFilePath;

            Settings.Default.DSPFile = Globals.DSPFile;
            Settings.Default.Save();
        }

        /// <summary>
        /// Opens a HEX file picker and returns the chosen path, or the input path when the user
        /// cancels.
        /// </summary>
        private string SelectFWFile(string path)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (!string.IsNullOrEmpty(path))
            {
                // A path that is set but missing gives no start folder, and the dialog uses its
                // own default.
                if (File.Exists(path))
                {
                    dlg.InitialDirectory = Path.GetDirectoryName(path);
                }
            }
            else
            {
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // A new dialog's FileName is empty, so an empty input path comes back empty on
                // cancel.
                path = dlg.FileName;
            }

            dlg.Filter = "HEX Files (*.hex)|*.hex";
            if (dlg.ShowDialog() == true)
            {
                path = dlg.FileName;
            }
            return path;
        }

        /// <summary>
        /// Recomputes Next only on START, so later pages keep whatever button state their openers
        /// set.
        /// </summary>
        private void FileChanged()
        {
            if (CurrentPage == G2WizardPages.START)
            {
                bool hasDSP = !string.IsNullOrEmpty(DSPFilePath);
                bool hasCOP = !string.IsNullOrEmpty(CoPFilePath);
                // With ONLY_DSP and only a CoP path set, hasCOP is true but hasDSP is false, so
                // Next stays off. With both paths set, Next is on for every job. Only emptiness is
                // checked here; Install does the parsing.
                NextEnabled = (hasCOP && hasDSP) || (Selection == SmartFlashJobs.ONLY_COP && hasCOP) || (Selection == SmartFlashJobs.ONLY_DSP && hasDSP);
            }
        }

        /// <summary>
        /// Locks all three buttons and starts the sync/reset worker on the current job. Its
        /// completion re-enables Cancel and picks the next page.
        /// </summary>
        private void OpenDetectReset()
        {
            CurrentPage = G2WizardPages.DETECTRESET;
            // Buttons stay off until the completion routes to a page that turns them back on.
            NextEnabled = false;
            BackEnabled = false;
            CancelEnabled = false;
            BackgroundWorker worker = new BackgroundWorker()
            {
                WorkerReportsProgress = true
            };
            // A serial error in the reset is logged and ends it as unsuccessful, like a failed sync,
            // so the completion still gets the args and shows the manual reset page.
            worker.DoWork += (s, e) =>
            {
                try { WorkThreadSoftwareReset_DoWork(s, e); }
                catch (Exception ex) { torlerioComPort.Log(ex.Message, torlerioComPort.Inverterinfo, Globals.LogType.ERROR); }
            };
            worker.RunWorkerCompleted += WorkThreadSoftwareReset_RunWorkerCompleted;
            worker.ProgressChanged += WorkThreadSoftwareReset_ProgressChanged;

            //Copy Info
            IInverterInfo info = comPort.Inverter;
            // The same Inverter property is read as both info and sinus. With no inverter loaded,
            // both fall back: the info to Globals.Default and the parameter set to the sinus XML
            // from FileManager.
            TORLERIOSinus sinus = comPort.Inverter;
            if (info == null)
            {
                info = Globals.Default;
                sinus = SinusManager.Model.FileManager.ReadSinusXml();
            }
            // Kept for Reconnect, which restores this info after flashing.
            savedInfo = info;

            // The worker receives these args and hands them back as its result, carrying the reset
            // parameter and the Success flag.
            SinusManager.Model.ReadParameterArgs args = new SinusManager.Model.ReadParameterArgs(info, comPort, sinus.GetParameter(ParameterFunction.Reset), false, false);
            worker.RunWorkerAsync(args);
        }

        /// <summary>
        /// Runs on the worker thread and ends at the first method that succeeds: a plain sync, then
        /// a software reset plus sync, then for CoP jobs a hardware reset plus sync. Success in
        /// args sends the completion to a programming page, and failure sends it to a manual reset
        /// page. Progress strings go to DetectResetText.
        /// </summary>
        private void WorkThreadSoftwareReset_DoWork(object sender, DoWorkEventArgs e)
        {
            // Registers the job with ComPortManager; the completion removes it with the same args.
            ComPortManager.AddWorkerRunning("SoftwareReset", e.Argument, comPort, true);
            comPort.IsBusy = true;

            BackgroundWorker worker = sender as BackgroundWorker;
            SinusManager.Model.ReadParameterArgs args = (SinusManager.Model.ReadParameterArgs)e.Argument;
            // The result is set before any step can return or throw, so every exit path hands
            // these args to the completion.
            e.Result = args;

            args.Success = false;
            // Cleared on each pass, so a second DETECTRESET started from OpenProgramDSP cannot
            // loop back into another one.
            didHWCopReset = false;
            ParameterNode resetVariable;
            // First try: a plain sync, for a target that already waits for firmware.
            switch (Selection)
            {
                case ZenvoRia.SmartFlashJobs.ONLY_COP:
                case ZenvoRia.SmartFlashJobs.BOTH_COP_AND_DSP:
                    {
                        #region Cop Flash
                        copFlash flasher = Factory.CreateCopFlash(Globals.CopType);
                        worker.ReportProgress(0, (string)Application.Current.FindResource("TxtSyncingCOP"));
                        flashCopArg = new FlashCopParameterArgs(torlerioComPort, null, false, false);
                        flasher.DoSync(flashCopArg);
                        args.Success = flashCopArg.Success;
                        #endregion
                    }
                    break;
                case ZenvoRia.SmartFlashJobs.ONLY_DSP:
                    {
                        // On the retry after a failed unsynced DSP flash, the plain sync is
                        // skipped and Success stays false, so the software reset runs at once.
                        if (!triedSWDspReset)
                        {
                            #region DSP Flash
                            worker.ReportProgress(0, (string)Application.Current.FindResource("TxtSyncingDSP"));
                            TexasDSP flasher = new TexasDSP();
                            flashDspArg = new FlashDSPParameterArgs(torlerioComPort, null);
                            flasher.DoSync(flashDspArg);
                            args.Success = flashDspArg.Success;
                            #endregion
                        }
                    }
                    break;
            }
            if (args.Success) //Normal procedure, do not need to Software Reset
                return;
            // Uses the reset parameter carried in the args when it is a ParameterNode; otherwise
            // builds one from the Reset function IDs with a 0 to 65535 range.
            resetVariable = args.Target == null ? null : args.Target as ZenvoRia.ParameterNode;
            if (resetVariable == null)
                resetVariable = new ZenvoRia.ParameterNode(ParameterFunction.Reset.TORLERIOSerialID, (string)Application.Current.FindResource("TxtReset"), "", "", 0, "", false)
                {
                    ModbusID = ParameterFunction.Reset.ModbusId,
                    Min = 0,
                    Max = 65535
                };

            //TARGET COP NOT SYNCED: DETECTRESET
            worker.ReportProgress(0, (string)Application.Current.FindResource("TxtDetectSoftwareReset"));
            // The port is reopened in reading mode so parameters can be read and written after the
            // sync attempt.
            Thread.Sleep(2000);

            torlerioComPort.Close();
            torlerioComPort.ConnectForReading(args.InverterInfo);
            torlerioComPort.OpenCOMPort(false);
            bool softResetPossible = true;
            try
            {
                //CHECK IF IT IS HIGHER THAN 4.28 (NOT NEEDED FOR ARM-based inverters)
                ParameterNode copVar = new ZenvoRia.ParameterNode(ParameterFunction.FWCop.TORLERIOSerialID, "Cop FW", "", "", 2, "", false)
                {
                    ModbusID = ParameterFunction.FWCop.ModbusId,
                    Min = 0,
                    Max = 65535,
                    ModbusDecimals = 2
                };
                torlerioComPort.ReadParameters(copVar, args.InverterInfo);
                // The node is declared with ModbusDecimals 2, and its RealValue is compared with
                // 4.28. A lower version throws into the catch below, just like a failed read, and
                // skips the software reset.
                if (copVar.RealValue < 4.28) //ARM based inverters does not have lower firmware version.
                    throw new Exception("Cop firmware below 4.28 does not support SW reset");

                // Reads the current reset word; the mask below is applied to this value.
                torlerioComPort.ReadParameters(resetVariable, args.InverterInfo);
            }
            catch
            {
                //COP AND STARTUP BLOCKED, CANNOT APPLY SOFTWARE RESET
                worker.ReportProgress(0, (string)Application.Current.FindResource("TxtErrorSoftwareReset"));
                Thread.Sleep(1000);
                softResetPossible = false;
            }

            // When the software reset is not possible, control falls through to the hardware reset
            // section, which only CoP jobs take.
            if (softResetPossible)
            {
                #region Software Reset
                int currentRes = 0;
                // Picks the mask for the job; check &= mask then clears every bit that is zero in
                // the mask and keeps the rest of the read word.
                switch (Selection)
                {
                    case ZenvoRia.SmartFlashJobs.BOTH_COP_AND_DSP:
                        currentRes = 64766;
                        break;
                    case ZenvoRia.SmartFlashJobs.ONLY_COP:
                        currentRes = 65022;
                        break;
                    case ZenvoRia.SmartFlashJobs.ONLY_DSP:
                        currentRes = 65278;
                        break;
                }
                // If the read word is 65535 and the job is ONLY_COP, check becomes 65535 & 65022 =
                // 65022 and that value is written. Bits already clear in the read word stay clear.
                ushort check = (ushort)resetVariable.GetRealValue(args.InverterInfo.Protocol);
                check &= (ushort)currentRes;
                resetVariable.SetRealValue(args.InverterInfo.Protocol, check);

                //START FLASHING
                worker.ReportProgress(0, (string)Application.Current.FindResource("TxtSoftResetDetected"));
                try
                {
                    torlerioComPort.SetParameter(resetVariable, args.InverterInfo, false);
                }
                catch
                {
                    // A failed write ends the worker with Success false, so the completion shows
                    // the manual reset page and skips the hardware reset.
                    return;
                }

                worker.ReportProgress(0, (string)Application.Current.FindResource("TxtWaitingFive"));
                // The target gets 5 s after the write before the second sync attempt.
                Thread.Sleep(5000);

                // Second try: the same sync as the first, now after the software reset.
                switch (Selection)
                {
                    case ZenvoRia.SmartFlashJobs.ONLY_COP:
                    case ZenvoRia.SmartFlashJobs.BOTH_COP_AND_DSP:
                        {
                            #region Cop Flash
                            copFlash flasher = Factory.CreateCopFlash(Globals.CopType);
                            worker.ReportProgress(0, (string)Application.Current.FindResource("TxtSyncingCOP"));
                            flashCopArg = new FlashCopParameterArgs(torlerioComPort, null, false, false);
                            flasher.DoSync(flashCopArg);
                            args.Success = flashCopArg.Success;
                            #endregion
                        }
                        break;
                    case ZenvoRia.SmartFlashJobs.ONLY_DSP:
                        {
                            #region DSP Flash
                            worker.ReportProgress(0, (string)Application.Current.FindResource("TxtSyncingDSP"));
                            TexasDSP flasher = new TexasDSP();
                            flashDspArg = new FlashDSPParameterArgs(torlerioComPort, null);
                            flasher.DoSync(flashDspArg);
                            args.Success = flashDspArg.Success;
                            #endregion
                        }
                        break;
                }
                #endregion
                if (args.Success)
                    return;
            }

            //HARDWARE COP RESET
            switch (Selection)
            {
                // Last resort for CoP jobs only; ONLY_DSP ends here with Success still false.
                case ZenvoRia.SmartFlashJobs.BOTH_COP_AND_DSP:
                case ZenvoRia.SmartFlashJobs.ONLY_COP:
                    {
                        worker.ReportProgress(0, (string)Application.Current.FindResource("TxtSendHardwareReset"));
                        // The port must be fully closed before the reset lines are driven, so this
                        // polls every 50 ms with no timeout.
                        if (torlerioComPort.SerialPort.IsOpen)
                        {
                            torlerioComPort.Close();
                            while (torlerioComPort.SerialPort.IsOpen)
                            {
                                Thread.Sleep(50);
                            }
                        }
                        torlerioComPort.HardwareCopReset(); //Doing the reset via HW lines

                        worker.ReportProgress(0, (string)Application.Current.FindResource("TxtWaitingFive"));
                        Thread.Sleep(5000);
                        #region Cop Flash
                        copFlash flasher = Factory.CreateCopFlash(Globals.CopType);
                        flashCopArg = new FlashCopParameterArgs(torlerioComPort, null, false, false);
                        flasher.DoSync(flashCopArg);
                        args.Success = flashCopArg.Success;
                        #endregion
                        // Only a sync won this way sets the flag, which makes OpenProgramDSP rerun
                        // reset detection for the DSP before flashing it.
                        didHWCopReset = flashCopArg.Success;
                    }
                    break;
            }
        }

        /// <summary>
        /// A null UserState leaves the text unchanged; the percentage is not shown on this page.
        /// </summary>
        private void WorkThreadSoftwareReset_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
                DetectResetText = (string)e.UserState;
        }

        /// <summary>
        /// Runs on the UI thread once the worker ends and routes to the next page by job and
        /// Success. Cancel is always re-enabled here, but Next and Back stay as the target page
        /// sets them.
        /// </summary>
        private void WorkThreadSoftwareReset_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Restores the constructor's slave ID before any page change, as GoToPage and
            // Reconnect also do.
            comPort.InverterID = slaveID;
            SinusManager.Model.ReadParameterArgs args = (SinusManager.Model.ReadParameterArgs)e.Result;
            ComPortManager.RemoveWorkerRunning(args);
            CancelEnabled = true;

            if (args.Success)
            {
                switch (Selection)
                {
                    case ZenvoRia.SmartFlashJobs.ONLY_COP:
                    case ZenvoRia.SmartFlashJobs.BOTH_COP_AND_DSP:
                        GoToPage(G2WizardPages.PROGRAMCOP);
                        break;
                    case ZenvoRia.SmartFlashJobs.ONLY_DSP:
                        // An ONLY_DSP pass may be a narrowed retry of a BOTH job, so Selection is
                        // put back from the saved job before the DSP page. This also saves the job
                        // to Settings again.
                        SelectInstallation(Globals.SmartJob);
                        GoToPage(G2WizardPages.PROGRAMDSP);
                        break;
                }
                
            }
            else
            {
                // No sync reached the target, so the user gets the manual reset page for the chip
                // being flashed.
                switch (Selection)
                {
                    case ZenvoRia.SmartFlashJobs.ONLY_COP:
                    case ZenvoRia.SmartFlashJobs.BOTH_COP_AND_DSP:
                        GoToPage(G2WizardPages.COPRESET);
                        break;
                    case ZenvoRia.SmartFlashJobs.ONLY_DSP:
                        SelectInstallation(Globals.SmartJob);
                        GoToPage(G2WizardPages.DSPRESET);
                        break;
                }
            }
        }

        #region COP Reset Page

        public RelayCommand Back_CoPResetCmd
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns to START, so the user can change files or the job before trying again.
        /// </summary>
        private void Back_CoPReset()
        {
            GoToPage(G2WizardPages.START);
        }

        public RelayCommand Next_CoPResetCmd
        {
            get;
            private set;
        }

        /// <summary>
        /// Moves straight to CoP programming after the user reset the device by hand.
        /// </summary>
        private void Next_CoPReset()
        {
            GoToPage(G2WizardPages.PROGRAMCOP);
        }

        public RelayCommand Back_DSPResetCmd
        {
            get;
            private set;
        }

        private void Back_DSPReset()
        {
            GoToPage(G2WizardPages.START);
        }

        public RelayCommand Next_DSPResetCmd
        {
            get;
            private set;
        }

        /// <summary>
        /// Pulses the hardware reset, gives the target 1 s on the UI thread, then starts the DSP
        /// flash.
        /// </summary>
        private void Next_DSPReset()
        {
            torlerioComPort.HardwareReset(); //Doing the reset via HW lines
            Thread.Sleep(1000);
            GoToPage(G2WizardPages.PROGRAMDSP);
        }
        #endregion

        #region ProgramCOP

        /// <summary>
        /// Parses the CoP HEX file again and starts the shared CoP flash worker with it. The args
        /// come from the earlier sync when there is one, with verify set from Globals.CopVerifyData
        /// and flash and start turned on. If parsing fails, only a message is shown and no worker
        /// starts.
        /// </summary>
        private void OpenProgramCoP()
        {
            CurrentPage = G2WizardPages.PROGRAMCOP;
            NextEnabled = false;
            BackEnabled = false;
            CancelEnabled = false;
            BackgroundWorker worker = new BackgroundWorker()
            {
                WorkerReportsProgress = true
            };
            worker.DoWork += WorkerThreads.workThreadFlashCop_DoWork;
            worker.RunWorkerCompleted += WorkThreadFlashCop_RunWorkerCompleted;
            worker.ProgressChanged += WorkThreadFlashCop_ProgressChanged;
            try
            {
                IntelHEX hexFile = IntelHEX.FromFile(CoPFilePath);

                copFlash cop = Factory.CreateCopFlash(Globals.CopType);
                // Reuses the sync's args so the flash runs on the link it already set up; without
                // a sync, fresh args are created.
                FlashCopParameterArgs args = flashCopArg == null? new FlashCopParameterArgs(null, null, true, true): flashCopArg;
                args.COMPort = torlerioComPort;
                args.Target =  hexFile;
                args.Verify = Globals.CopVerifyData;
                args.Flash = true;
                args.StartDevice = true;
                comPort.IsBusy = true;
                // The completion removes this registration with the same args object.
                ComPortManager.AddWorkerRunning("workThreadFlashCop_DoWork", args, comPort, true);
                worker.RunWorkerAsync(args);
            }
            catch
            {
                MessageBoxTORLERIO.Show((string)Application.Current.FindResource("MsgInvalidHexFile"), (string)Application.Current.FindResource("MsgInvalidFile"), NFOBoxButton.OK, true);
            }
        }

        /// <summary>
        /// With UserState "Writing" at 40 %, the text becomes "Writing 40% " followed by the
        /// TxtDone resource. The bar value is updated even when UserState is null.
        /// </summary>
        private void WorkThreadFlashCop_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
                ProgressCoPText = e.UserState.ToString() + " " + e.ProgressPercentage + "% " + (string)Application.Current.FindResource("TxtDone");
            ProgressCoPValue = e.ProgressPercentage;
        }

        /// <summary>
        /// Restores the slave ID, removes the job registration and reconnects the port. Under the
        /// lock it then routes to SUCCESS, to PROGRAMDSP for a BOTH job or to FAIL.
        /// </summary>
        private void WorkThreadFlashCop_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            comPort.InverterID = slaveID;
            FlashCopParameterArgs args = (FlashCopParameterArgs)e.Result;
            ComPortManager.RemoveWorkerRunning(args);
            CancelEnabled = true;

            // Reconnect runs on a task and takes _lockObj. The page change below takes the same
            // lock, so the two never overlap, and whichever locks first runs first. After a
            // successful Both flash it runs here first instead, so it cannot close and reopen the
            // port in the middle of the DSP flash. 1000000 ms is about 16.7 minutes; if TryEnter
            // times out, no page change happens.
            if (args.Success && Selection == ZenvoRia.SmartFlashJobs.BOTH_COP_AND_DSP)
                Reconnect();
            else
                Task.Factory.StartNew(() => Reconnect());
            if (Monitor.TryEnter(_lockObj, 1000000))
            {
                try
                {
                    if (args.Success)
                    {
                        switch (Selection)
                        {
                            case ZenvoRia.SmartFlashJobs.ONLY_COP:
                            case ZenvoRia.SmartFlashJobs.ONLY_DSP:
                                GoToPage(G2WizardPages.SUCCESS);
                                break;
                            case ZenvoRia.SmartFlashJobs.BOTH_COP_AND_DSP:
                                // Holds the UI thread for 1 s after the synchronous Reconnect
                                // before the DSP step starts.
                                Thread.Sleep(1000);
                                GoToPage(G2WizardPages.PROGRAMDSP);
                                break;
                        }
                    }
                    else
                        GoToPage(G2WizardPages.FAIL);
                }
                finally
                {
                    Monitor.Exit(_lockObj);
                }
            }
        }

        #endregion

        #region ProgramDSP

        /// <summary>
        /// Starts the DSP flash worker on the DSP HEX file, reusing the DSP sync args when a sync
        /// created them. A CoP reached only through the hardware reset sends the flow back through
        /// reset detection first.
        /// </summary>
        private void OpenProgramDSP()
        {
            // The job is narrowed to ONLY_DSP for the detect pass, and the detect completion later
            // restores Selection from Globals.SmartJob. Because the worker clears didHWCopReset,
            // the next visit here takes the else branch.
            if (didHWCopReset)
            {
                Selection = SmartFlashJobs.ONLY_DSP;
                GoToPage(G2WizardPages.DETECTRESET);
            }
            else
            {
                CurrentPage = G2WizardPages.PROGRAMDSP;
                NextEnabled = false;
                BackEnabled = false;
                CancelEnabled = false;
                BackgroundWorker worker = new BackgroundWorker()
                {
                    WorkerReportsProgress = true
                };
                worker.DoWork += WorkerThreads.workThreadFlashDSP_DoWork;
                worker.RunWorkerCompleted += WorkThreadFlashDsp_RunWorkerCompleted;
                worker.ProgressChanged += WorkThreadFlashDsp_ProgressChanged;

                List<HexData> hexFile = HexData.FromFile(DSPFilePath);
                // Reuses the args from a DSP sync in the detect worker, if that ran; otherwise
                // fresh args.
                FlashDSPParameterArgs args = flashDspArg == null ? new FlashDSPParameterArgs(null, null) : flashDspArg;
                args.COMPort = torlerioComPort;
                args.Target = hexFile;

                comPort.IsBusy = true;
                ComPortManager.AddWorkerRunning("workThreadFlashDSP_DoWork", args, comPort, true);
                worker.RunWorkerAsync(args);
            }
        }

        private void WorkThreadFlashDsp_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
                ProgressDSPText = e.UserState.ToString() + " " + e.ProgressPercentage + "% " + (string)Application.Current.FindResource("TxtDone");
            ProgressDSPValue = e.ProgressPercentage;
        }

        /// <summary>
        /// Routes a finished DSP flash: success resets the device and shows SUCCESS. A synced
        /// failure goes to the manual page. An unsynced failure gets one automatic retry through
        /// DETECTRESET, and the second one goes to the manual page.
        /// </summary>
        private void WorkThreadFlashDsp_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            FlashDSPParameterArgs args = (FlashDSPParameterArgs)e.Result;
            ComPortManager.RemoveWorkerRunning(args);
            CancelEnabled = true;

            // The hardware reset is framed by 500 ms waits on the UI thread before SUCCESS is
            // shown.
            if (args.Success)
            {
                Thread.Sleep(500);
                torlerioComPort.HardwareReset(); //Doing the reset via HW lines
                Thread.Sleep(500);
                GoToPage(G2WizardPages.SUCCESS);
            }
            else
            {
                // Synced is cleared so these reused args do not carry the flag into the next
                // attempt.
                if (args.Synced) //DSP was not restarted:
                {
                    args.Synced = false;
                    GoToPage(G2WizardPages.DSPRESET);
                }
                else
                {
                    if (triedSWDspReset) //We failed the second time.
                    {
                        GoToPage(G2WizardPages.DSPRESET);
                    }
                    else
                    {
                        // First unsynced failure: the flag makes the retried detect worker skip
                        // the plain DSP sync and go straight to the software reset.
                        triedSWDspReset = true;
                        Selection = SmartFlashJobs.ONLY_DSP;
                        GoToPage(G2WizardPages.DETECTRESET);
                    }
                }
            }

            // Runs for every outcome after the page change, clearing IsBusy after another 500 ms
            // on the UI thread.
            Thread.Sleep(500);
            comPort.IsBusy = false;
            // On success the inverter's own window is closed through its CloseCmd.
            if (args.Success) //close InverterWindow on success
            {
                comPort.CloseCmd.Execute(null);
            }
        }
        #endregion

        #region ProgramSuccess

        /// <summary>
        /// Shows the success page with Back as Restart, disables Cancel and starts the 3 s timer
        /// that turns Exit on.
        /// </summary>
        private void OpenSuccess()
        {
            CurrentPage = G2WizardPages.SUCCESS;
            enableTimer.Start();
            BackEnabled = true;
            CancelEnabled = false;
            SystemSounds.Beep.Play();
        }

        public RelayCommand RestartCmd
        {
            get;
            private set;
        }

        /// <summary>
        /// Re-enables Cancel, which SUCCESS and FAIL turned off, and returns to START.
        /// </summary>
        private void Restart()
        {
            CancelEnabled = true;
            GoToPage(G2WizardPages.START);
        }
        #endregion

        #region ProgramFail

        /// <summary>
        /// Clears the busy state, shows a modal failure message and plays the error sound. Exit is
        /// turned on by the timer 3 s after it starts.
        /// </summary>
        private void OpenFail()
        {
            IsInstalling = false;
            comPort.IsBusy = false;
            CurrentPage = G2WizardPages.FAIL;
            enableTimer.Start();
            BackEnabled = true;
            CancelEnabled = false;
            MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("MsgFlashingFailed"), (string)Application.Current.FindResource("MsgFail"), NFOBoxButton.OK, true);
            SystemSounds.Hand.Play();
        }

        #endregion

        public RelayCommand BackCmd
        {
            get;
            private set;
        }

        /// <summary>
        /// Acts only on the manual reset pages, SUCCESS and FAIL; on the other pages Back does
        /// nothing.
        /// </summary>
        private void Back()
        {

            switch (CurrentPage)
            {
                case G2WizardPages.COPRESET:
                case G2WizardPages.DSPRESET:
                case G2WizardPages.SUCCESS:
                case G2WizardPages.FAIL:
                    CancelEnabled = true;
                    GoToPage(G2WizardPages.START);
                    break;
            }
        }

        public RelayCommand CancelCmd
        {
            get;
            private set;
        }

        /// <summary>
        /// Closes the dialog only; running workers and the port's busy state are left as they are.
        /// </summary>
        private void Cancel()
        {
            dialog.Close();
        }

        public RelayCommand NextCmd
        {
            get;
            private set;
        }

        /// <summary>
        /// One button drives the flow: Install on START, programming from the manual reset pages,
        /// and closing on SUCCESS and FAIL.
        /// </summary>
        private void Next()
        {
            switch (CurrentPage)
            {
                case G2WizardPages.COPRESET:
                    GoToPage(G2WizardPages.PROGRAMCOP);
                    break;
                case G2WizardPages.DSPRESET:
                    // Same steps as Next_DSPReset, but through comPort.torlerioComPort rather than the
                    // torlerioComPort field.
                    comPort.torlerioComPort.HardwareReset(); //Doing the reset via HW lines
                    System.Threading.Thread.Sleep(1000);
                    GoToPage(G2WizardPages.PROGRAMDSP);
                    break;
                case G2WizardPages.SUCCESS:
                case G2WizardPages.FAIL:
                    dialog.Close();
                    break;
                // On START the button caption is Install, and validation plus reset detection
                // begin here.
                case G2WizardPages.START:
                    Install();
                    break;
            }
        }

        /// <summary>
        /// Restores the constructor's slave ID on the saved info, the VM and the port's info. It
        /// then closes and reopens the port in reading mode with savedInfo. Both waits poll every
        /// 50 ms with no timeout, and the extra 2 s passes before IsBusy is cleared. Exceptions are
        /// logged, not rethrown, because nothing observes the task it mostly runs on.
        /// </summary>
        private void Reconnect()
        {
            // If the lock is not taken within 1000000 ms, none of this runs and IsBusy stays as it
            // was.
            if (Monitor.TryEnter(_lockObj, 1000000))
            {
                try
                {
                    // The same ID goes into every copy of the info that this VM reaches before the
                    // port is reopened.
                    savedInfo.InverterID = slaveID;
                    comPort.InverterID = slaveID;
                    comPort.torlerioComPort.Inverterinfo.InverterID = slaveID;
                    torlerioComPort.Close();
                    while (torlerioComPort.SerialPort.IsOpen)
                    {
                        Thread.Sleep(50);
                    }
                    // Reopens with the info saved in OpenDetectReset and also sets that info as
                    // the port's Inverterinfo.
                    torlerioComPort.ConnectForReading(savedInfo);
                    torlerioComPort.Inverterinfo = savedInfo;
                    torlerioComPort.OpenCOMPort(false);
                    while (!torlerioComPort.SerialPort.IsOpen)
                    {
                        Thread.Sleep(50);
                    }
                    Thread.Sleep(2000);
                    comPort.IsBusy = false;

                    // If the VM has an inverter and the manager returns an info panel for it, the
                    // firmware shown there is refreshed.
                    InverterInfoPanelVM vm = comPort.Inverter == null ? null : ComPortManager.GetInverterInfoPanel(comPort.Inverter);
                    if (vm != null)
                        vm.UpdateFW();
                }
                catch(Exception e)
                {
                    torlerioComPort.Log(e.Message, torlerioComPort.Inverterinfo, Globals.LogType.ERROR);
                }
                finally
                {
                    Monitor.Exit(_lockObj);
                }
            }
        }
        /// <summary>
        /// The only place pages change. It restores the slave ID, resets the button captions and
        /// asks the dialog for the page. It then sets each page's state and calls its opener, which
        /// may start a worker.
        /// </summary>
        private void GoToPage(G2WizardPages page)
        {
            //Set variables
            comPort.InverterID = slaveID;
            // Captions go back to Back, Next and Cancel on every switch; START, SUCCESS and FAIL
            // then override some of them below.
            BackText = (string)Application.Current.FindResource("DiaBack");
            NextText = (string)Application.Current.FindResource("DiaNext");
            CancelText = (string)Application.Current.FindResource("DiaCancel");

            //Open
            dialog.GoToPage(page);
            // Each case runs after the dialog has been asked to show the page, so openers such as
            // OpenDetectReset start their work after that request.
            switch (page)
            {
                case G2WizardPages.START:
                    IsInstalling = false;
                    CurrentPage = G2WizardPages.START;
                    // START shows Install instead of Next; Next's enabled state is left as it was
                    // here.
                    NextText = (string)Application.Current.FindResource("DiaInstall");
                    break;
                case G2WizardPages.DETECTRESET:
                    IsInstalling = true;
                    OpenDetectReset();
                    break;
                case G2WizardPages.COPRESET:
                    IsInstalling = false;
                    CancelEnabled = true;
                    CurrentPage = G2WizardPages.COPRESET;
                    break;
                case G2WizardPages.DSPRESET:
                    IsInstalling = false;
                    // DetectResetText is put back to its starting text when this page opens.
                    DetectResetText = (string)Application.Current.FindResource("DiaStarting");
                    CancelEnabled = true;
                    CurrentPage = G2WizardPages.DSPRESET;
                    break;
                case G2WizardPages.PROGRAMCOP:
                    IsInstalling = true;
                    ProgressCoPValue = 0;
                    ProgressCoPText = (string)Application.Current.FindResource("DiaStarting");
                    OpenProgramCoP();
                    break;
                case G2WizardPages.PROGRAMDSP:
                    IsInstalling = true;
                    ProgressDSPValue = 0;
                    ProgressDSPText = (string)Application.Current.FindResource("DiaStarting");
                    OpenProgramDSP();
                    break;
                case G2WizardPages.SUCCESS:
                    // SUCCESS and FAIL both set the port to DONE, ending the FLASHING status that
                    // Install set.
                    torlerioComPort.Status = ComStatus.DONE;
                    IsInstalling = false;
                    BackText = (string)Application.Current.FindResource("DiaRestart");
                    NextText = (string)Application.Current.FindResource("DiaExit");
                    OpenSuccess();
                    break;
                case G2WizardPages.FAIL:
                    torlerioComPort.Status = ComStatus.DONE;
                    IsInstalling = false;
                    BackText = (string)Application.Current.FindResource("DiaRestart");
                    NextText = (string)Application.Current.FindResource("DiaExit");
                    OpenFail();
                    break;
            }
        }

        #region Properties
        /// <summary>
        /// Fires once, 3000 ms after OpenSuccess or OpenFail start the timer. It turns on Next,
        /// shown as Exit there, and stops the timer.
        /// </summary>
        private void Enable_Tick(object sender, EventArgs e)
        {
            NextEnabled = true;
            enableTimer.Stop();
        }

        private string coPFilePath = "";

        public string CoPFilePath
        {
            get
            {
                return coPFilePath;
            }
            set
            {
                // The value is kept even if the file does not parse; an existing file that fails
                // only shows a message. Empty or missing paths are not checked here, and Install
                // parses again before flashing.
                coPFilePath = value;
                if (!string.IsNullOrEmpty(coPFilePath))
                {
                    if (File.Exists(coPFilePath))
                    {
                        try
                        {
                            IntelHEX hexFile = IntelHEX.FromFile(coPFilePath);
                        }
                        catch
                        {
                            MessageBoxTORLERIO.Show((string)Application.Current.FindResource("MsgInvalidHexFile"), (string)Application.Current.FindResource("MsgInvalidFile"), NFOBoxButton.OK, true);
                        }
                    }
                }
                FileChanged();
                OnPropertyChanged("CoPFilePath");
                OnPropertyChanged("CoPFilePathShort");
            }
        }

        /// <summary>
        /// Computed on every read; the CoPFilePath setter raises its change notice so bindings
        /// refresh.
        /// </summary>
        public string CoPFilePathShort
        {
            get
            {
                return SinusManager.Model.DataManager.ShortenPathName(CoPFilePath, 45);
            }
        }

        private string dspFilePath = "";

        public string DSPFilePath
        {
            get
            {
                return dspFilePath;
            }
            set
            {
                // Unlike CoPFilePath, the DSP path is not parsed here; Install checks it with
                // HexData.FromFile.
                dspFilePath = value;
                FileChanged();
                this.OnPropertyChanged("DSPFilePath");
                this.OnPropertyChanged("DSPFilePathShort");
            }
        }

        public string DSPFilePathShort
        {
            get
            {
                return SinusManager.Model.DataManager.ShortenPathName(DSPFilePath, 45);
            }
        }

        /// <summary>
        /// These field initializers look up their resources before the constructor body runs, and
        /// FindResource throws if a key is missing.
        /// </summary>
        private string detectResetText = (string)Application.Current.FindResource("DiaStarting");

        public string DetectResetText
        {
            get
            {
                return detectResetText;
            }
            set
            {
                detectResetText = value;
                this.OnPropertyChanged("DetectResetText");
            }
        }

        private string progressCoPText = (string)Application.Current.FindResource("DiaStarting");

        public string ProgressCoPText
        {
            get
            {
                return progressCoPText;
            }
            set
            {
                progressCoPText = value;
                this.OnPropertyChanged("ProgressCoPText");
            }
        }

        private bool isInstalling = false;

        public bool IsInstalling
        {
            get
            {
                return isInstalling;
            }
            set
            {
                isInstalling = value;
                OnPropertyChanged("IsInstalling");
            }
        }

        private int progressCoPValue = 0;

        public int ProgressCoPValue
        {
            get
            {
                return this.progressCoPValue;
            }
            set
            {
                this.progressCoPValue = value;
                this.OnPropertyChanged("ProgressCoPValue");
            }
        }

        private string progressDSPText = (string)Application.Current.FindResource("DiaStarting");

        public string ProgressDSPText
        {
            get
            {
                return progressDSPText;
            }
            set
            {
                progressDSPText = value;
                this.OnPropertyChanged("ProgressDSPText");
            }
        }

        private int progressDSPValue = 0;

        public int ProgressDSPValue
        {
            get
            {
                return this.progressDSPValue;
            }
            set
            {
                this.progressDSPValue = value;
                this.OnPropertyChanged("ProgressDSPValue");
            }
        }

        /// <summary>
        /// GoToPage and the Open methods set this; Back, Next and FileChanged branch on it.
        /// </summary>
        public G2WizardPages CurrentPage
        {
            get
            {
                return currentPage;
            }
            set
            {
                currentPage = value;
                OnPropertyChanged("CurrentPage");
            }
        }

        /// <summary>
        /// Turned off while workers run, recomputed by FileChanged on START and turned on again by
        /// the timer after SUCCESS or FAIL.
        /// </summary>
        private bool nextEnabled = true;

        public bool NextEnabled
        {
            get
            {
                return this.nextEnabled;
            }
            set
            {
                this.nextEnabled = value;
                this.OnPropertyChanged("NextEnabled");
            }
        }

        private string nextText = (string)Application.Current.FindResource("DiaNext");

        public string NextText
        {
            get
            {
                return this.nextText;
            }
            set
            {
                this.nextText = value;
                this.OnPropertyChanged("NextText");
            }
        }

        private bool backEnabled = true;

        public bool BackEnabled
        {
            get
            {
                return this.backEnabled;
            }
            set
            {
                this.backEnabled = value;
                this.OnPropertyChanged("BackEnabled");
            }
        }

        private string backText = (string)Application.Current.FindResource("DiaBack");

        public string BackText
        {
            get
            {
                return this.backText;
            }
            set
            {
                this.backText = value;
                this.OnPropertyChanged("BackText");
            }
        }

        private bool cancelEnabled = true;

        public bool CancelEnabled
        {
            get
            {
                return this.cancelEnabled;
            }
            set
            {
                this.cancelEnabled = value;
                this.OnPropertyChanged("CancelEnabled");
            }
        }

        private string cancelText = (string)Application.Current.FindResource("DiaCancel");

        public string CancelText
        {
            get
            {
                return this.cancelText;
            }
            set
            {
                this.cancelText = value;
                this.OnPropertyChanged("CancelText");
            }
        }


        /// <summary>
        /// The setter rechecks whether Next can be enabled. Narrowing to ONLY_DSP does not touch
        /// Globals.SmartJob, which is where SelectInstallation restores it from.
        /// </summary>
        public SmartFlashJobs Selection
        {
            get
            {
                return selection;
            }
            set
            {
                selection = value;
                FileChanged();
                this.OnPropertyChanged("Selection");
            }
        }

        /// <summary>
        /// Read from the InverterVM; the constructor raises its change notice once.
        /// </summary>
        public string InverterName
        {
            get
            {
                return this.comPort.Name;
            }
        }

        /// <summary>
        /// Forwarded from the main view model; this VM raises no change notice for it.
        /// </summary>
        public double LoadAnimAngle
        {
            get
            {
                return SinusManager.ViewModel.MainViewModel.instance.LoadAnimAngle;
            }
        }

        public SinusManager.ViewModel.MainViewModel MainViewModel
        {
            get
            {
                return SinusManager.ViewModel.MainViewModel.instance;
            }
        }
        #endregion
    }
}
