/*
 * Backs the information panel of one inverter, which is either a live connection (InverterVM) or a
 * saved file (InverterFileVM). SetUp must run before the panel is used. It stores the inverter,
 * reads the firmware texts, builds the start, stop and tune command lists with their default
 * selections, and builds the firmware version list for files only. The constructor creates the
 * RelayCommands once, and they hand the work to ComPortManager, FileManager or the inverter view
 * model; several act only on live inverters. The rename and ID dialogs are held in static fields,
 * so every panel shares them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenvoRia;
using ZalroRio;
using SinusManager.Model;
using SinusManager.View;
using System;
using Version = ZenvoRia.Version;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SinusManager.ViewModel
{
    public class InverterInfoPanelVM : ObservableObject
    {
        /// <summary>
        /// Set only by SetUp and null until then. Members such as Location, Print and Tune
        /// dereference it without a check, so SetUp must come first.
        /// </summary>
        InverterBaseVM inverter;
        public InverterBaseVM Inverter
        {
            get { return inverter; }
        }

        /// <summary>
        /// True from construction until SetUp finishes. VersionChanged does nothing while it is
        /// set, so filling and selecting the version list cannot trigger a firmware change.
        /// </summary>
        bool setup;

        ComboBoxVM<Version> fwVersions;

        /// <summary>
        /// These texts stay "N/A" until UpdateFW reads them from a connected inverter. UpdateFW
        /// leaves them unchanged for file inverters.
        /// </summary>
        string coPFW = "N/A";
        string dsPFW = "N/A";
        string guiFW = "N/A";
        string inverterType = "";

        /// <summary>
        /// Creates every command except VersionChangedCmd, which SetUp adds only for file
        /// inverters.
        /// </summary>
        public InverterInfoPanelVM()
        {
            setup = true;
            OpenGraphCmd = new RelayCommand(() => OpenGraph());
            OpenRenameDialogCmd = new RelayCommand(() => OpenRenameDialog());
            OpenInverterIDCmd = new RelayCommand(() => OpenInverterIDDialog());
            CloseRenameDialogCmd = new RelayCommand(() => CloseRenameDialog());
            GetAllParametersCmd = new RelayCommand(() => GetAllParameters());
            SendAllParametersCmd = new RelayCommand(() => SendAllParameters());
            CopyAllParametersFromCmd = new RelayCommand(() => CopyAllParametersFrom());
            CopyAllParametersToCmd = new RelayCommand(() => CopyAllParametersTo());
            OpenModbusCmd = new RelayCommand(() => OpenModbus());
            OpenLogCmd = new RelayCommand(() => OpenLog());
            PrintCmd = new RelayCommand(() => Print());
            CloseCmd = new RelayCommand(() => Close());
            SaveCmd = new RelayCommand(() => Save());
            StartCmd = new RelayCommand(() => Start());
            StopCmd = new RelayCommand(() => Stop());
            TuneCmd = new RelayCommand(() => Tune());
            EraseElogCmd = new RelayCommand(() => EraseElog());
            ExternModeCmd = new RelayCommand(() => ExternMode());
            LocalModeCmd = new RelayCommand(() => LocalMode());
            OpenChangeFWDialogCmd = new RelayCommand(() => OpenChangeFWDialog());
            FactoryResetCmd = new RelayCommand(() => FactoryReset());
        }

        public void SetUp(InverterBaseVM inverter)
        {
            setup = true;
            // Must be assigned before UpdateFW, which reads the Inverter property.
            this.inverter = inverter;
            TORLERIOSinus sinus = inverter.Inverter;

            UpdateFW();

            // Shows "unknown" when the model has no HWConfig parameter; otherwise it shows the
            // parameter's own text.
            InverterType = sinus.GetParameter(ParameterFunction.HWConfig) == null ? "unknown" : sinus.GetParameter(ParameterFunction.HWConfig).ToString();
            StartCommands = new ComboBoxVM<Command>(sinus.Commands);
            StopCommands = new ComboBoxVM<Command>(sinus.StopCommands);
            TuneCommands = new ComboBoxVM<Command>(sinus.TuneCommands);

            // Tuning is offered when at least one tune command exists, and stopping only when
            // there is more than one stop command. With exactly one stop command, that entry is
            // still selected but the list stays disabled.
            TuneCommands.IsEnabled = tuneCommands.Count > 0;
            StopCommands.IsEnabled = StopCommands.Count > 1;

            // Written to the field directly, so TuneBtnEnabled raises no change notification at
            // this point.
            tuneBtnEnabled = TuneCommands.IsEnabled;

            // SelectedTuneIndex must be a valid index into TuneCommands. It is read only when that
            // list is non-empty.
            if (TuneCommands.IsEnabled)
                TuneCommands.Selection = TuneCommands.ValueToItem(sinus.TuneCommands[sinus.SelectedTuneIndex]);

            // The default start command is the next to last one: with five commands, index 3 is
            // chosen. The list must therefore hold at least two entries.
            StartCommands.Selection = StartCommands.ValueToItem(sinus.Commands[sinus.Commands.Count - 2]);
            // SelectedStopIndex is used without the enable check, so StopCommands needs at least
            // one entry here.
            StopCommands.Selection = StopCommands.ValueToItem(sinus.StopCommands[sinus.SelectedStopIndex]);

            // Extern mode is offered only when a FWCop parameter exists and its value is above
            // 420. A value of 421 enables the button; 420 or a missing parameter disables it.
            if (sinus.GetParameter(ParameterFunction.FWCop) != null && sinus.GetParameter(ParameterFunction.FWCop).Value > 420)
                ExternBtnEnabled = true;
            else
                ExternBtnEnabled = false;

            // The Image setter ignores the value and only raises a change. The getter reads
            // ComPortManager.CurrentInverterVM.
            Image = inverter.Image;

            // Only file inverters get a version list and the VersionChanged command.
            if (inverter is InverterFileVM)
            {
                VersionChangedCmd = new RelayCommand(() => VersionChanged());

                var versionItems = new ObservableCollection<CmbBoxItem<Version>>();

                // Starts as an empty item, which stays selected if no version matches the model's
                // firmware.
                var selVersion = new CmbBoxItem<Version>();
                foreach (var v in TORLERIOSinus.Versions)
                {
                    var vi = new CmbBoxItem<Version>(v);
                    // With a model, the last version whose Fw equals the model's firmware wins.
                    // Without a model, each pass overwrites the choice, so the last version in the
                    // list ends up selected.
                    if (inverter.Inverter != null)
                    {
                        if (v.Fw == inverter.Inverter.Fw)
                        {
                            selVersion = vi;
                        }
                    }
                    else
                    {
                        selVersion = vi;
                    }
                    versionItems.Add(vi);
                }

                FWVersions = new ComboBoxVM<Version>(versionItems);
                // Runs while setup is still true, so a VersionChanged call triggered by this
                // selection is ignored.
                fwVersions.Select(selVersion);
            }

            // Cached here for Status to read later. UpdateStatus only raises the notification; it
            // does not look the parameter up again.
            StatusNode = sinus.GetParameter(ParameterFunction.StatusNoAck);
            DspNode = sinus.GetParameter(ParameterFunction.FWDsp);

            // Cleared only after every list and selection is in place, so that version changes
            // made later by the user reach VersionChanged.
            setup = false;

            // OnPropertyChange needed
            OnPropertyChanged("SettingsVM");
            // Inverter has no setter, so bindings to it refresh only through this manual
            // notification.
            OnPropertyChanged("Inverter");

            UpdateStatus();
        }

        public ComboBoxVM<Version> FWVersions
        {
            get
            {
                return fwVersions;
            }
            set
            {
                fwVersions = value;
                OnPropertyChanged(nameof(FWVersions));
            }
        }

        public SettingsVM SettingsVM
        {
            get
            {
                // Read from the main view model on every access; nothing is stored in this panel.
                return MainViewModel.instance.SettingsVM;
            }
        }

        public string Name
        {
            get
            {
                // Returns the literal text "NULL" before SetUp. The setter has no such guard and
                // needs an inverter.
                if (inverter != null)
                { 
                    return inverter.Name;
                }
                return "NULL";
            }
            set
            {
                inverter.Name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// These file details fall back to "" when there is no model or the value is null. They
        /// raise no change on their own, so callers refresh them with UpdateFileInfo.
        /// </summary>
        public string Location
        {
            get
            {
                return inverter.Inverter == null ? "" : inverter.Inverter.FileName ?? "";
            }
        }
        public string SaveDate
        {
            get
            {
                return inverter.Inverter == null ? "" : inverter.Inverter.SaveDate ?? "";
            }
        }
        public string AppVersion
        {
            get
            {
                return inverter.Inverter == null ? "" : inverter.Inverter.AppVersion ?? "";
            }
        }
        /// <summary>
        /// Re-announced at the end of UpdateFW when no read has failed.
        /// </summary>
        public string FW
        {
            get
            {
                return inverter.Inverter == null ? "" : inverter.Inverter.Fw.ToString() ?? "";
            }
        }

        public string CoPFW
        {
            get => coPFW;
            set
            {
                coPFW = value;
                OnPropertyChanged(nameof(CoPFW));
            }
        }
        public string DsPFW
        {
            get => dsPFW;
            set
            {
                dsPFW = value;
                OnPropertyChanged(nameof(DsPFW));
            }
        }
        public string GUIFW
        {
            get => guiFW;
            set
            {
                guiFW = value;
                OnPropertyChanged(nameof(GUIFW));
            }
        }

        public string InverterType
        {
            get => inverterType;
            set
            {
                inverterType = value;
                OnPropertyChanged(nameof(InverterType));
            }
        }

        /// <summary>
        /// Text of the cached status node, or "" when the inverter has none. Views read it again
        /// only after UpdateStatus.
        /// </summary>
        public string Status
        {
            get
            {
                if (StatusNode != null)
                    return StatusNode.ToString();
                return "";
            }
        }

        public void UpdateStatus()
        {
            OnPropertyChanged("Status");
        }

        /// <summary>
        /// Re-announces the three file-detail properties, which have no setters of their own.
        /// </summary>
        public void UpdateFileInfo()
        {
            OnPropertyChanged(nameof(Location));
            OnPropertyChanged(nameof(SaveDate));
            OnPropertyChanged(nameof(AppVersion));
        }

        public void UpdateFW()
        {
            try
            {
                // Only a live inverter with a torlerio port is read. For any other inverter the
                // three texts keep their previous values, but FW is still re-announced.
                if (Inverter is InverterVM
                    && ((InverterVM)Inverter).torlerioComPort != null)
                {
                    ParameterNode copNode = Inverter.Inverter.GetParameter(ParameterFunction.FWCop);
                    ParameterNode dspNode = Inverter.Inverter.GetParameter(ParameterFunction.FWDsp);
                    // The GUI firmware node and the three beta nodes are looked up by parameter
                    // code. Any node the model lacks is skipped below.
                    ParameterNode guiNode = Inverter.Inverter.GetParameter("E0081");
                    ParameterNode copBetaNode = Inverter.Inverter.GetParameter("E0116");
                    ParameterNode dspBetaNode = Inverter.Inverter.GetParameter("E0117");
                    ParameterNode guiBetaNode = Inverter.Inverter.GetParameter("E0118");
                    InverterVM vm = (InverterVM)Inverter;

                    if (copNode != null)
                    {
                        // The node is read through the port before ToString is taken, so the text
                        // reflects that read.
                        vm.torlerioComPort.ReadParameters(copNode, Inverter.Inverter, false, true);

                        CoPFW = copNode.ToString();

                        if(copBetaNode != null)
                        {
                            vm.torlerioComPort.ReadParameters(copBetaNode, Inverter.Inverter, false, true);
                            // The beta text is appended after a dot: a main text of 512 and a beta
                            // text of 7 give "512.7". Without a beta node the main text stands
                            // alone.
                            CoPFW += "." + copBetaNode.ToString();
                        }
                    }

                    if (dspNode != null)
                    {
                        vm.torlerioComPort.ReadParameters(dspNode, Inverter.Inverter, false, true);

                        DsPFW = dspNode.ToString();
                        if (dspBetaNode != null)
                        {
                            vm.torlerioComPort.ReadParameters(dspBetaNode, Inverter.Inverter, false, true);
                            DsPFW += "." + dspBetaNode.ToString();
                        }
                    }

                    if (guiNode != null)
                    {
                        vm.torlerioComPort.ReadParameters(guiNode, Inverter.Inverter, false, true);

                        GUIFW = guiNode.ToString();

                        if(guiBetaNode != null)
                        {
                            vm.torlerioComPort.ReadParameters(guiBetaNode, Inverter.Inverter, false, true);
                            GUIFW += "." + guiBetaNode.ToString();
                        }
                    }
                }
                OnPropertyChanged(nameof(FW));
            }
            catch (Exception ex)
            {
                // A failed read is logged to the same port when there is one and dropped
                // otherwise. Texts set before the failure stay as they are, and FW is not
                // re-announced.
                if (Inverter is InverterVM && ((InverterVM)Inverter).torlerioComPort != null)
                    ((InverterVM)Inverter).torlerioComPort.Log(ex.Message, Inverter.Inverter);
            }
        }

        /// <summary>
        /// Set by SetUp from the model; null when the model lacks the parameter.
        /// </summary>
        public ParameterNode StatusNode { get; set; }
        public ParameterNode DspNode { get; set; }

        private RelayCommand openRenameDialogCmd;
        public RelayCommand OpenRenameDialogCmd
        {
            get { return openRenameDialogCmd; }
            private set
            {
                openRenameDialogCmd = value;
            }
        }

        /// <summary>
        /// Static, so shared by every panel. CloseRenameDialog, Rename and ChangeInverterID close
        /// whichever dialog was opened last by any instance, so one must have been opened first.
        /// </summary>
        private static RenameDialog renameDialog;
        private static InverterIDDialog inverterIDDialog;
        public void OpenRenameDialog()
        {
            // A new dialog is created each time and bound to this panel, so its buttons reach
            // Rename and CloseRenameDialogCmd. ShowDialog blocks until the dialog closes.
            renameDialog = new RenameDialog();
            renameDialog.NewName = Name;
            renameDialog.Owner = MainWindow.instance;
            renameDialog.DataContext = this;
            renameDialog.ShowDialog();
        }

        private RelayCommand openInverterIDCmd;
        public RelayCommand OpenInverterIDCmd
        {
            get { return openInverterIDCmd; }
            private set
            {
                openInverterIDCmd = value;
            }
        }

        public void OpenInverterIDDialog()
        {
            // Bound to this panel so the dialog can call ChangeInverterID; it is modal, like the
            // rename dialog.
            inverterIDDialog = new InverterIDDialog();
            inverterIDDialog.Owner = MainWindow.instance;
            inverterIDDialog.DataContext = this;
            inverterIDDialog.ShowDialog();
        }

        RelayCommand versionChangedCmd;
        public RelayCommand VersionChangedCmd
        {
            get
            {
                return versionChangedCmd;
            }
            private set
            {
                versionChangedCmd = value;
            }
        }
        public void VersionChanged()
        {
            // Acts only after SetUp has finished and only for files, passing the selected version
            // to ChangeFW.
            if (!setup && (Inverter is InverterFileVM))
            {
                ComPortManager.ChangeFW(Inverter, FWVersions.Value);
                // The changed file has a panel of its own, which the main page then shows.
                MainViewModel.instance.RefreshInverter();
            }
        }

        RelayCommand openLogCmd;
        public RelayCommand OpenLogCmd
        {
            get { return openLogCmd; }
            private set
            {
                openLogCmd = value;
            }
        }

        public void OpenLog()
        {
            // Only live inverters have a log to open; for files nothing happens.
            if(Inverter is InverterVM)
                ((InverterVM)Inverter).ComPort.OpenLog();
        }

        RelayCommand printCmd;
        public RelayCommand PrintCmd
        {
            get { return printCmd; }
            private set
            {
                printCmd = value;
            }
        }

        public void Print()
        {
            // Delegates to the inverter view model, so SetUp must have run.
            inverter.Print();
        }

        private RelayCommand openChangeFWDialogCmd;
        public RelayCommand OpenChangeFWDialogCmd
        {
            get { return openChangeFWDialogCmd; }
            private set
            {
                openChangeFWDialogCmd = value;
            }
        }

        public void OpenChangeFWDialog()
        {
            // Files too: ChangeFW, which the dialog runs, changes only files.
            if (Inverter != null)
            {
                Inverter.OpenChangeFWDialog();
                // Called after the modal dialog returns, whether or not anything was changed.
                MainViewModel.instance.RefreshInverter();
            }
        }


        RelayCommand closeRenameDialogCmd;
        public RelayCommand CloseRenameDialogCmd
        {
            get { return closeRenameDialogCmd; }
            private set
            {
                closeRenameDialogCmd = value;
            }
        }
        void CloseRenameDialog()
        {
            // Closes the shared dialog without renaming anything.
            renameDialog.Close();
        }

        public void Rename(string newName)
        {
            // Any other inverter kind is ignored, and the dialog stays open.
            if (Inverter is InverterVM || Inverter is InverterFileVM)
            {
                // Entering the default name back stores an empty name instead, and that empty
                // value is the one saved below.
                if (newName == Inverter.DefaultName)
                {
                    Name = "";
                    newName = "";
                }
                Name = newName;

                Inverter.Name = newName;
                renameDialog.Close();
                // Only live inverters persist the name, keyed by serial number and file path. File
                // inverters are renamed without this call.
                if (Inverter is InverterVM)
                    ComPortManager.dataManager.SaveInverterName(((InverterVM)Inverter).SerialNumber, newName, ((InverterVM)Inverter).FilePath);
            }
        }

        public void ChangeInverterID(int newID)
        {
            // The ID is written to the info object, the model and the view model so that all three
            // agree. The cast requires a live InverterVM.
            Inverter.Inverter.Inverterinfo.InverterID = newID;
            Inverter.Inverter.InverterID = newID;
            ((InverterVM)Inverter).InverterID = newID;

            inverterIDDialog.Close();
        }

        RelayCommand openModbusCmd;
        public RelayCommand OpenModbusCmd
        {
            get { return openModbusCmd; }
            private set
            {
                openModbusCmd = value;
            }
        }
        
        public void OpenModbus()
        {
            // Uses ComPortManager's current inverter rather than this panel's Inverter, and only
            // when that inverter is live.
            if (ComPortManager.CurrentInverterVM is InverterVM)
                CustomCmdModbusVM.Open(((InverterVM)ComPortManager.CurrentInverterVM).ComPort);
        }

        RelayCommand copyAllParametersFromCmd;
        public RelayCommand CopyAllParametersFromCmd
        {
            get { return copyAllParametersFromCmd; }
            private set
            {
                copyAllParametersFromCmd = value;
            }
        }

        RelayCommand copyAllParametersToCmd;
        public RelayCommand CopyAllParametersToCmd
        {
            get { return copyAllParametersToCmd; }
            private set
            {
                copyAllParametersToCmd = value;
            }
        }

        RelayCommand getAllParametersCmd;
        public RelayCommand GetAllParametersCmd
        {
            get { return getAllParametersCmd; }
            private set
            {
                getAllParametersCmd = value;
            }
        }

        RelayCommand sendAllParametersCmd;
        public RelayCommand SendAllParametersCmd
        {
            get { return sendAllParametersCmd; }
            private set
            {
                sendAllParametersCmd = value;
            }
        }

        RelayCommand closeCmd;
        public RelayCommand CloseCmd
        {
            get { return closeCmd; }
            private set
            {
                closeCmd = value;
            }
        }

        RelayCommand saveCmd;
        public RelayCommand SaveCmd
        {
            get { return saveCmd; }
            private set
            {
                saveCmd = value;
            }
        }

        RelayCommand factoryResetCmd;
        public RelayCommand FactoryResetCmd
        {
            get { return factoryResetCmd; }
            private set
            {
                factoryResetCmd = value;
            }
        }

        public void CopyAllParametersFrom()
        {
            // Asks the user for the source inverter, with a caption built from a localized format
            // string and this panel's Name. A null result means no copy is made.
            InverterBaseVM from = ComPortManager.CopyDialog(
                string.Format((string)Application.Current.FindResource("DiaCopyAllFrom"), Name),
                ComPortManager.CurrentInverterVM);
            if (from != null)
            {
                ComPortManager.CopyTo(from, ComPortManager.CurrentInverterVM);
            }
        }

        public void CopyAllParametersTo()
        {
            // Same dialog in the reverse direction: the current inverter is copied to the chosen
            // one.
            InverterBaseVM to = ComPortManager.CopyDialog(
                string.Format((string)Application.Current.FindResource("DiaCopyAllTo"), Name),
                ComPortManager.CurrentInverterVM);
            if (to != null)
            {
                ComPortManager.CopyTo(ComPortManager.CurrentInverterVM, to);
            }
        }

        public void GetAllParameters()
        {
            // Delegated entirely to ComPortManager; this panel passes no argument.
            ComPortManager.GetAllParameters();
        }
        public void SendAllParameters()
        {
            ComPortManager.SendAllParameters();
        }

        public void Close()
        {
            ComPortManager.CloseInverter();
        }

        public void Save()
        {
            // Saves whichever inverter kind this panel shows.
            FileManager.SaveInverterFile(Inverter);
        }
        public void FactoryReset()
        {
            // The factory reset is sent only to live inverters.
            if (Inverter is InverterVM)
                ComPortManager.FactoryReset((InverterVM)Inverter);
        }

        private ComboBoxVM<Command> startCommands;
        private ComboBoxVM<Command> stopCommands;
        private ComboBoxVM<Command> tuneCommands;
        private bool externBtnEnabled;
        private bool tuneBtnEnabled;

        public ComboBoxVM<Command> StartCommands
        {
            get
            {
                return startCommands;
            }
            set
            {
                startCommands = value;
                OnPropertyChanged(nameof(StartCommands));
            }
        }

        public ComboBoxVM<Command> StopCommands
        {
            get
            {
                return stopCommands;
            }
            set
            {
                stopCommands = value;
                OnPropertyChanged(nameof(StopCommands));
            }
        }

        public ComboBoxVM<Command> TuneCommands
        {
            get
            {
                return tuneCommands;
            }
            set
            {
                tuneCommands = value;
                OnPropertyChanged(nameof(TuneCommands));
            }
        }

        public bool ExternBtnEnabled
        {
            get
            {
                return externBtnEnabled;
            }
            set
            {
                externBtnEnabled = value;
                OnPropertyChanged(nameof(ExternBtnEnabled));
            }
        }

        public bool TuneBtnEnabled
        {
            get
            {
                return tuneBtnEnabled;
            }
            set
            {
                tuneBtnEnabled = value;
                OnPropertyChanged(nameof(TuneBtnEnabled));
            }
        }

        RelayCommand startCmd;
        public RelayCommand StartCmd
        {
            get { return startCmd; }
            private set
            {
                startCmd = value;
            }
        }

        void Start()
        {
            // Sends the start command chosen in the list on a command thread. SetUp provides the
            // selection this needs.
            if (Inverter is InverterVM)
                ComPortManager.StartCommandThread(new SendCommandArgs((InverterVM)Inverter, startCommands.Selection.Value, CommandType.START));
        }

        RelayCommand stopCmd;
        public RelayCommand StopCmd
        {
            get { return stopCmd; }
            private set
            {
                stopCmd = value;
            }
        }

        void Stop()
        {
            // Sends the selected stop command, in the same way as Start.
            if (Inverter is InverterVM)
                ComPortManager.StartCommandThread(new SendCommandArgs((InverterVM)Inverter, stopCommands.Selection.Value, CommandType.STOP));
        }

        private RelayCommand openGraphCmd;
        public RelayCommand OpenGraphCmd
        {
            get { return openGraphCmd; }
            private set
            {
                openGraphCmd = value;
            }
        }

        private void OpenGraph()
        {
            // Like OpenModbus, this acts on ComPortManager's current inverter, not on this
            // panel's.
            if(ComPortManager.CurrentInverterVM is InverterVM)
                ((InverterVM)ComPortManager.CurrentInverterVM).OpenGraph();
        }

        RelayCommand tuneCmd;
        public RelayCommand TuneCmd
        {
            get { return tuneCmd; }
            private set
            {
                tuneCmd = value;
            }
        }

        void Tune()
        {
            // Tuning needs a parameter group named Motor; without one the command does nothing.
            ParameterGroup pg = Inverter.Inverter.GetNodeByName<ParameterGroup>("Motor");
            if(pg == null)
            { return; }

            // Unsaved Motor changes require an extra confirmation first. Any answer other than Yes
            // stops the tune, so up to two Yes answers are needed.
            if (pg.Modified)
                if (MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("MsgTuneParaWarning"), (string)Application.Current.FindResource("TxtContinueQ"), NFOBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;

            if (MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("MsgTuneConfigWarning"), (string)Application.Current.FindResource("TxtConfirmTune"), NFOBoxButton.YesNo, false) != MessageBoxResult.Yes)
                return;

            // The cast expects a live InverterVM, and TuneCommands must have a selection.
            ComPortManager.StartCommandThread(new SendCommandArgs((InverterVM)Inverter, tuneCommands.Selection.Value, CommandType.TUNE));
        }

        RelayCommand eraseElogCmd;
        public RelayCommand EraseElogCmd
        {
            get { return eraseElogCmd; }
            private set
            {
                eraseElogCmd = value;
            }
        }

        void EraseElog()
        {
            // Sent as a generic command built from the EraseElogg value; the cast expects a live
            // inverter.
            ComPortManager.StartCommandThread(new SendCommandArgs((InverterVM)Inverter, new Command((int)Commands.EraseElogg), CommandType.OTHER));
        }

        RelayCommand externModeCmd;
        public RelayCommand ExternModeCmd
        {
            get { return externModeCmd; }
            private set
            {
                externModeCmd = value;
            }
        }

        void ExternMode()
        {
            if (Inverter is InverterVM)
            {
                // The mode command is sent only after the warning is confirmed with Yes.
                if (MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("MsgExternMode"), (string)Application.Current.FindResource("TxtWarning"), NFOBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    ComPortManager.StartCommandThread(new SendCommandArgs((InverterVM)Inverter, new Command(0x2), CommandType.OTHER), true);
                }
            }
        }

        RelayCommand localModeCmd;
        public RelayCommand LocalModeCmd
        {
            get { return localModeCmd; }
            private set
            {
                localModeCmd = value;
            }
        }

        void LocalMode()
        {
            if (Inverter is InverterVM)
            {
                if (MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("MsgLocalMode"), (string)Application.Current.FindResource("TxtWarning"), NFOBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Same flow as ExternMode, with a different command value.
                    ComPortManager.StartCommandThread(new SendCommandArgs((InverterVM)Inverter, new Command(1), CommandType.OTHER), true);
                }
            }
        }

        public BitmapImage Image
        {
            // Shows the image of ComPortManager's current inverter rather than this panel's. The
            // setter discards its value and only prompts bindings to read again.
            get => ComPortManager.CurrentInverterVM.Image;
            set
            {
                OnPropertyChanged(nameof(Image));
            }
        }
    }
}
