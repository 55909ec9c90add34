/*
 * Connects serial ports and gateway nodes to inverter view models. Ports are found at start-up and
 * again on a scan timer. Inverters on a port are identified by probing one ID after another.
 * Parameter reads and writes, copies, commands, resets, COM-setting changes and identification
 * each run on their own BackgroundWorker; most register their argument object through
 * AddWorkerRunning and release it from a RunWorkerCompleted handler, which keeps the shared
 * WorkersRunning count, the per-port counter and the wait cursor in step. Per-inverter panels sit
 * in dictionaries keyed by the TORLERIOSinus object, the Current* properties all resolve through
 * CurrentInverterVM, and Initialize needs ComPortPanel assigned first because it calls
 * comPortPanel.UpdatePanel.
 */
using Microsoft.Win32;
using WelreLor;
using ZenvoRia;
using ZalroRio;
using static DorteVik.SIProtocol;
using SinusManager.Model;
using SinusManager.View;
using SinusManager.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using FileMode = System.IO.FileMode;

namespace SinusManager
{
    internal static class ComPortManager
    {
        /// <summary>
        /// Known ports: serial ports found by name, plus gateway nodes added when they connect.
        /// FindPort searches this list by Name, and Scan_Tick adds new names and drops closed ports
        /// whose name has vanished.
        /// </summary>
        private static List<TORLERIOComPort> comPorts = new List<TORLERIOComPort>();

        private static ComPortPanelVM comPortPanel;
        /// <summary>
        /// Info panels, tab bars and log dialogs are keyed by the model object, not by a port name.
        /// When ChangeFW swaps an inverter's TORLERIOSinus, the old keys must be removed and new
        /// entries built.
        /// </summary>
        private static Dictionary<TORLERIOSinus, InverterInfoPanelVM> inverterInfoPanels = new Dictionary<TORLERIOSinus, InverterInfoPanelVM>();
        private static Dictionary<TORLERIOSinus, ParamTabBarVM> paramTabBars = new Dictionary<TORLERIOSinus, ParamTabBarVM>();
        private static Dictionary<TORLERIOComPort, LogDialogVM> logDialogs = new Dictionary<TORLERIOComPort, LogDialogVM>();

        /// <summary>
        /// Backing field for CurrentInverterVM. CurrentInverter, CurrentComPort, ParamTabBar,
        /// InverterInfoPanel and CurrentParamFrame are all derived from it.
        /// </summary>
        private static InverterBaseVM currentInverterVM;

        /// <summary>
        /// scanTimer re-reads the port list every Globals.ScanInterval ms. refreshTimer drives
        /// auto-refresh at RefreshRate. cursorLoadingTimer fires once, 200 ms after a worker
        /// registers, to show the wait cursor.
        /// </summary>
        private static DispatcherTimer scanTimer = new DispatcherTimer();
        private static DispatcherTimer refreshTimer = new DispatcherTimer();
        private static DispatcherTimer cursorLoadingTimer = new DispatcherTimer();

        /// <summary>
        /// Non-null while the tuning dialog is open. StartCommandThread opens it only when this is
        /// null, and BackgroundCommandSender_RunWorkerCompleted closes it and clears it again.
        /// </summary>
        private static LoadingDialog loadingDialog;

        /// <summary>
        /// Long-lived worker that runs Background_DoStatusMonitoring. Its loop keeps going for as
        /// long as checkStatus is true.
        /// </summary>
        private static BackgroundWorker statusWorker = new BackgroundWorker();
        private static bool checkStatus = true;

        /// <summary>
        /// Record kept for each registered worker: a label and the slot whose port counter was
        /// raised. RemoveWorkerRunning uses the stored slot to lower the same port's counter.
        /// </summary>
        struct WorkerStruct
        {
            string text;

            public string Text
            {
                get { return text; }
                set { text = value; }
            }
            SinusManager.ViewModel.ComSlotVM comPort;

            public SinusManager.ViewModel.ComSlotVM ComPort
            {
                get { return comPort; }
                set { comPort = value; }
            }
        }

        /// <summary>
        /// Registered workers, keyed by the worker's argument object. Each DoWork also stores that
        /// object in e.Result, so the completion handler can find the entry again. Registering the
        /// same object twice is ignored.
        /// </summary>
        private static Dictionary<object, WorkerStruct> _workers = new Dictionary<object, WorkerStruct>();
        private static int workersRunning = 0;

        #region Properties

        public static List<TORLERIOComPort> ComPorts
        {
            get { return comPorts; }
        }
        public static TORLERIOGateway Gateway { get; } = new TORLERIOGateway();
        public static Dictionary<TORLERIOSinus, ParamTabBarVM> ParamTabBars 
        { 
            get { return paramTabBars; } 
        }

        /// <summary>
        /// Null when no inverter view model is selected or when the selected one has no model
        /// attached.
        /// </summary>
        public static TORLERIOSinus CurrentInverter
        {
            get
            {
                if (CurrentInverterVM == null)
                    return null;
                else if (CurrentInverterVM.Inverter != null)
                    return CurrentInverterVM.Inverter;
                else return null;
            }
        }
        /// <summary>
        /// The port object of the selected inverter view model, or null under the same conditions
        /// as CurrentInverter.
        /// </summary>
        public static TORLERIOComPort CurrentComPort
        {
            get
            {
                if (CurrentInverterVM == null)
                    return null;
                else if (CurrentInverterVM.torlerioComPort != null)
                    return CurrentInverterVM.torlerioComPort;
                else
                    return null;
            }
        }

        public static Dictionary<TORLERIOComPort, LogDialogVM> LogDialogs
        {
            get { return logDialogs; }
            set { logDialogs = value; }
        }

        /// <summary>
        /// The frame open in the current inverter's tab bar. Null when there is no current inverter
        /// or it has no tab bar yet.
        /// </summary>
        public static ParamFrameVM CurrentParamFrame
        {
            get 
            {
                if (ParamTabBar == null) return null;
                return ParamTabBar.CurrentParamFrame; 
            }
        }

        public static InverterBaseVM CurrentInverterVM
        {
            get { return currentInverterVM; }
            set { currentInverterVM = value; }
        }

        /// <summary>
        /// Only InverterVM instances carry COM settings. File-based inverters and an empty
        /// selection give null.
        /// </summary>
        public static ComSettingsVM CurrentComSettings
        {
            get
            {
                if (CurrentInverterVM != null && CurrentInverterVM is InverterVM)
                    return ((InverterVM)CurrentInverterVM).ComPort.ComSettings;
                else
                    return null;
            }
        }
        /// <summary>
        /// Each assignment of zero raises WorkersDoneEvent, whether or not the value changed. This
        /// includes the clamp in RemoveWorkerRunning. Each assignment also asks MainViewModel to
        /// refresh its worker display, even when called from a worker thread.
        /// </summary>
        public static int WorkersRunning
        {
            get { return workersRunning; }
            set 
            { 
                workersRunning = value;
                if (workersRunning == 0)
                {
                    WorkersDoneEvent?.Invoke(null, null);
                }
                MainViewModel.instance.UpdateWorkersRunning();
            }
        }
        /// <summary>
        /// A single delegate field exposed through a settable property. Assigning replaces all
        /// handlers, while += on the property combines through get and set.
        /// </summary>
        private static EventHandler workersDoneEvent;

        public static EventHandler WorkersDoneEvent
        {
            get { return workersDoneEvent; }
            set { workersDoneEvent = value; }
        }

        public static ComPortPanelVM ComPortPanel
        {
            get { return comPortPanel; }
            set { comPortPanel = value; }
        }
        public static DataManager dataManager { get; set; }

        /// <summary>
        /// The getter returns null unless the current inverter has a panel. The setter stores under
        /// CurrentInverter, so a current inverter must be selected; a null key makes Dictionary
        /// throw.
        /// </summary>
        public static InverterInfoPanelVM InverterInfoPanel
        {
            get
            {
                if (CurrentInverter == null) return null;
                else if (inverterInfoPanels.ContainsKey(CurrentInverter))
                    return inverterInfoPanels[CurrentInverter];
                else
                    return null;
            }
            set
            {
                inverterInfoPanels[CurrentInverter] = value;
            }
        }
        /// <summary>
        /// Lookup for any inverter, not just the current one. Returns null when no panel has been
        /// built for it.
        /// </summary>
        public static InverterInfoPanelVM GetInverterInfoPanel(TORLERIOSinus inverter)
        {
            if (!inverterInfoPanels.ContainsKey(inverter))
                return null;
            else
                return inverterInfoPanels[inverter];
        }

        /// <summary>
        /// Same rules as InverterInfoPanel: null on read without a current inverter or entry, and
        /// the setter needs a current inverter.
        /// </summary>
        public static ParamTabBarVM ParamTabBar
        {
            get
            {
                if (CurrentInverter == null) return null;
                else if (!paramTabBars.ContainsKey(CurrentInverter))
                    return null;
                else
                    return paramTabBars[CurrentInverter];
            }
            set
            {
                paramTabBars[CurrentInverter] = value;
            }
        }

        /// <summary>
        /// Writing stores the flag in Globals and starts or stops refreshTimer. Starting is skipped
        /// when the timer already runs, so toggling on twice does not restart its interval.
        /// </summary>
        public static bool AutoRefresh
        {
            get
            {
                return Globals.AutoRefresh;
            }
            set
            {
                Globals.AutoRefresh = value;
                if (Globals.AutoRefresh)
                {
                    if (!refreshTimer.IsEnabled)
                        refreshTimer.Start();
                }
                else
                {
                    refreshTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Milliseconds between refresh ticks. The timer's Interval is updated right away, so a
        /// running timer picks up the new rate.
        /// </summary>
        public static int RefreshRate
        {
            get
            {
                return Globals.RefreshRate;
            }
            set
            {
                Globals.RefreshRate = value;
                refreshTimer.Interval = TimeSpan.FromMilliseconds(Globals.RefreshRate);
            }
        }
        #endregion

        /// <summary>
        /// Sets up managers, ports, the gateway, the three timers and the status worker. It must be
        /// called once, after ComPortPanel is set, because comPortPanel.UpdatePanel is used
        /// directly.
        /// </summary>
        public static void Initialize()
        {
            MainViewModel.instance.AppState = AppState.STARTPAGE;
            dataManager = new DataManager();

            // Names are cleaned the same way as in GetSerialPortNames. Duplicates are not removed
            // here, unlike in Scan_Tick's list.
            string[] ports = GetSerialPortNames();
            TORLERIOComPort[] torlerioComPorts = new TORLERIOComPort[ports.Length];

            for (int i = 0; i < ports.Length; i++)
            {
                torlerioComPorts[i] = new TORLERIOComPort(ports[i]);
                ComPorts.Add(torlerioComPorts[i]);
            }

            comPortPanel.UpdatePanel(ComPorts);
            // Each gateway node that connects joins the panel as a port.
            Gateway.NodeConnected += (s, node) => Application.Current.Dispatcher.Invoke(delegate
            {
                ComPorts.Add(node);
                comPortPanel.UpdatePanel(ComPorts);
            });
            try { Gateway.Start(System.Net.IPAddress.Any); } catch (System.Net.Sockets.SocketException) { } // port taken: no gateway nodes
            // Only the scan timer is always started. The refresh timer starts here only when
            // auto-refresh is already on, and the cursor timer is started per worker by
            // AddWorkerRunning.
            scanTimer.Tick += Scan_Tick;
            scanTimer.Interval = TimeSpan.FromMilliseconds(Globals.ScanInterval);
            scanTimer.Start();
            refreshTimer.Tick += Refresh_Tick;
            refreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshRate);
            if (AutoRefresh)
                refreshTimer.Start();
            cursorLoadingTimer.Interval = TimeSpan.FromMilliseconds(200);
            cursorLoadingTimer.Tick += CursorLoadingTimer_Tick;

            // Progress reporting must be enabled before Background_DoStatusMonitoring calls
            // ReportProgress. Otherwise BackgroundWorker throws InvalidOperationException.
            statusWorker.WorkerReportsProgress = true;
            statusWorker.DoWork += Background_DoStatusMonitoring;
            statusWorker.RunWorkerAsync(new IdentifyArgs(null, null, 0));
        }

        /// <summary>
        /// Opens a port (identifies the inverters on it), identifies a new inverter or opens an already identified inverter.
        /// </summary>
        /// <param name="comSlot">The selected port or inverter</param>
        public static void OpenComSlot(ComSlotVM comSlot)
        {
            // A slot that is busy, for example during an identify scan or a new-inverter read,
            // ignores further opens.
            if (comSlot.IsBusy)
                return;
            // For a port, settings saved for that port name are used when present, otherwise
            // Globals.Default. The identify scan then starts at Globals.IdentifyStart.
            if (comSlot is ComPortVM)
            {
                ComPortVM comPort = (ComPortVM)comSlot;
                BasicInverterInfo info = Globals.Default;
                if (DataManager.ComPortData.ContainsKey(comPort.torlerioComPort.Name))
                {
                    info = DataManager.ComPortData[comPort.torlerioComPort.Name].GetBasicInverterInfo();
                }
                info.ComPort = comPort.torlerioComPort.Name;
                StartBackgroundIdentifyPort(new IdentifyArgs(info, comPort, Globals.IdentifyStart));
            }
            else if (comSlot is InverterVM && !((InverterVM)comSlot).IsComplete)
            {
                // An InverterVM that is not yet complete is read in full first. The wait cursor is
                // set at once, and BackgroundNewInverter_DoWork does the read with the saved or
                // default settings and this inverter's ID.
                InverterVM inverter = (InverterVM)comSlot;
                Application.Current.Dispatcher.Invoke(delegate
                {
                    MainWindow.instance.Cursor = Cursors.Wait;
                });
                BackgroundWorker reader = new BackgroundWorker();
                reader.DoWork += BackgroundNewInverter_DoWork;
                reader.RunWorkerCompleted += BackgroundNewInverter_RunWorkerCompleted;
                BasicInverterInfo info = Globals.Default;
                if (DataManager.ComPortData.ContainsKey(comSlot.Port))
                {
                    info = DataManager.ComPortData[comSlot.Port].GetBasicInverterInfo();
                }
                if (inverter.ComPort.torlerioComPort != null)
                    info.ComPort = inverter.ComPort.torlerioComPort.Name;
                info.InverterID = inverter.InverterID;
                reader.RunWorkerAsync(new ReadParameterArgs(info, comSlot, false, false));
            }
            else if (comSlot is InverterBaseVM)
            {
                InverterBaseVM inverter = (InverterBaseVM)comSlot;
                if (inverter.ComState != default(ComState))
                {
                    SetUpInverter(inverter);
                }
                OpenInverter(inverter);
                ComPortPanelVM.UnselectAll();
                comSlot.IsSelected = true;
            }
        }

        /// <summary>
        /// Linear search over ComPorts by exact Name. Returns the first match, or null when none
        /// matches.
        /// </summary>
        public static WelreLor.IWelreLor FindPort(string name)
        {
            if (ComPorts.Count == 0)
                return null;
            foreach (TORLERIOComPort n in ComPorts)
            {
                if (name == n.Name) return n;
            }
            return null;
        }
        /// <summary>
        /// The guard checks the model list, but the search walks the panel's ComPorts and compares
        /// each VM's Port with the name.
        /// </summary>
        public static ComPortVM FindComPortVM(string name)
        {
            if (ComPorts.Count == 0)
                return null;
            foreach (ComPortVM n in ComPortPanel.ComPorts)
            {
                if (n.Port == name) return n;
            }
            return null;
        }
        /// <summary>
        /// If COM0COM-ports are present, they will show up with a /-character instead of C.
        /// This function will remove these.
        /// </summary>
        /// <returns></returns>
        public static string[] GetSerialPortNames()
        {
            // Each name that does not start with '/' is cut to 6 characters, and every non-digit
            // after the third character is removed. For example, "COM12ab" becomes "COM12a" and
            // then "COM12"; "COM3" is left as it is.
            string[] ports = SerialPort.GetPortNames();
            for (int i = 0; i < ports.Length; i++)
            {
                if (ports[i][0] == '/') continue;
                if (ports[i].Length > 6) ports[i] = ports[i].Substring(0, 6);
                for (int j = 3; j < ports[i].Length; j++)
                {
                    if (!Char.IsDigit(ports[i][j]))
                    {
                        ports[i] = ports[i].Remove(j, 1);
                        // Stepping j back after Remove keeps the next character, which has shifted
                        // into position j, from being skipped.
                        j--;
                    }
                }
            }
            return ports;
        }
        /// <summary>
        /// This one gets the ports a little bit smarter.
        /// </summary>
        /// <returns></returns>
        private static List<String> GetRealSerialPortNames()
        {
            // Uses the same cleanup as GetSerialPortNames, then removes duplicates while keeping
            // first-seen order. For example, "COM3" and "COM3x" both clean to "COM3", so the
            // second is traced and dropped.
            string[] ports = SerialPort.GetPortNames();
            //C0COM-portsVM will show up with a / instead of C, we simply remove this.
            for (int i = 0; i < ports.Length; i++)
            {
                if (ports[i][0] == '/') continue;
                // This is useful on Linux when used with hardware ports that might look similar to XX12345
                if (ports[i].Length > 6) ports[i] = ports[i].Substring(0, 6);
                for (int j = 3; j < ports[i].Length; j++)
                {
                    if (!Char.IsDigit(ports[i][j]))
                    {
                        ports[i] = ports[i].Remove(j, 1);
                        j--;
                    }
                }
            }
            List<String> cleanedPorts = new List<string>();
            foreach (String s in ports)
            {
                // Here add = true means the name is new and will be added. A name that repeats
                // after cleanup is traced and dropped.
                bool add = true;
                foreach (String cp in cleanedPorts)
                {
                    if (cp == s)
                    {
                        Trace.WriteLine("DUPLICATE | " + cp);
                        add = false;
                        break;
                    }
                }
                if (add)
                {
                    cleanedPorts.Add(s);
                }
            }
            return cleanedPorts;
        }

        /// <summary>
        /// Create a new simulated port, emulating an inverter.
        /// </summary>
        /// <param name="name">Name of the port (probably NEW)</param>
        /// <param name="version">Version of the inverter</param>
        public static void NewInverterFile(string name, ZenvoRia.Version version)
        {
            // Builds a file inverter from the definition for the given version. Every parameter is
            // set to its default and marked modified, and FWCop is set to the first selectable
            // version. Any failure is shown with the MsgXMLParseErr title and nothing is added.
            try
            {
                TORLERIOSinus inverter = FileManager.GetNFOSinus(name, name, version);
                InverterFileVM inverterFile;
                foreach (ParameterNode p in inverter.GetAllParameters<ParameterNode>())
                {
                    p.Modified = true;
                    p.RealValue = p.DefaultValue;
                }
                // A second pass over the parameters returned by GetParameters, setting their
                // values to default as well.
                foreach (ParameterNode p in inverter.GetParameters<ParameterNode>())
                    p.RealValue = p.DefaultValue;
                inverter.GetParameter(ParameterFunction.FWCop).Value = inverter.SelectableVersion[0].Fw; //Default
                inverter.Name = name;
                inverter.Modified = true;

                // The simulated port must exist before SetUpInverter so that the panels are set up
                // with the new file VM.
                inverterFile = ComPortPanel.AddSimulatedPort(inverter, null);
                SetUpInverter(inverterFile);
            }
            catch (Exception e)
            {
                MessageBoxTORLERIO.Show(e.Message, (string)Application.Current.FindResource("MsgXMLParseErr"), NFOBoxButton.OK, true);
                return;
            }
        }

        /// <summary>
        /// Marks the inverter OK and OPENED and builds its info panel and tab bar if missing.
        /// Existing panels are kept, so calling it twice is harmless to them.
        /// </summary>
        public static void SetUpInverter(InverterBaseVM inverter)
        {
            inverter.Status = SyncStatus.OK;
            inverter.ComState = ComState.OPENED;
            if (!inverterInfoPanels.ContainsKey(inverter.Inverter))
            {
                inverterInfoPanels.Add(inverter.Inverter, new InverterInfoPanelVM());
                inverterInfoPanels[inverter.Inverter].SetUp(inverter);
            }
            if (!ParamTabBars.ContainsKey(inverter.Inverter))
            {
                ParamTabBars.Add(inverter.Inverter, new ParamTabBarVM());
                ParamTabBars[inverter.Inverter].SetUp(inverter);
            }
        }
        /// <summary>
        /// Open the inverter if it exists and have been opened before.
        /// </summary>
        /// <param name="inverter"></param>
        private static void OpenInverter(InverterBaseVM inverter)
        {
            // The frame name must be captured before CurrentInverterVM changes, because
            // ParamTabBar resolves through the current inverter. When KeepParamGroup is set, the
            // same frame then reopens on the new inverter.
            string paramFrameName = "";
            if (Globals.KeepParamGroup && CurrentInverterVM != null && ParamTabBar != null && ParamTabBar.CurrentParamFrame != null)
            {
                paramFrameName = ParamTabBar.CurrentParamFrame.Name;
            }
            CurrentInverterVM = inverter;

            if (!inverterInfoPanels.ContainsKey(inverter.Inverter))
            {
                inverterInfoPanels.Add(inverter.Inverter, new InverterInfoPanelVM());
                inverterInfoPanels[inverter.Inverter].SetUp(inverter);
            }


            MainViewModel.instance.GoToMainPage();

            // A new tab bar is set up fresh. An existing one reopens the remembered frame name,
            // which is empty unless KeepParamGroup kept it.
            if (!ParamTabBars.ContainsKey(inverter.Inverter))
            {
                ParamTabBars.Add(inverter.Inverter, new ParamTabBarVM());
                ParamTabBars[inverter.Inverter].SetUp(inverter);
            }
            else
            {
                ParamTabBars[inverter.Inverter].OpenTab(paramFrameName);
            }
            // If no frame ended up open and frames are not being kept, the parameter page is
            // emptied so the previous inverter's frame is not left showing.
            if (ParamTabBars[inverter.Inverter].CurrentParamFrame == null && !Globals.KeepParamGroup)
                MainViewModel.instance.ClearParamPage();
            MainViewModel.instance.RefreshInverter();
        }

        /// <summary>
        /// The show-method to open "CopyParametersDialog".
        /// </summary>
        /// <param name="text">The text to dsiplay</param>
        /// <param name="inverter">The inverter copied from</param>
        /// <param name="paramFrame">The parameter frame to copy, or null for all</param>
        public static InverterBaseVM CopyDialog(string text, InverterBaseVM inverter, ParamFrameVM paramFrame = null)
        {
            // Offers as targets the other inverters whose firmware matches according to CompareFW
            // and that are complete or file-based. With a frame given, a target must also have a
            // frame of the same Name. Returns the chosen view model, or null on cancel or when no
            // target exists, in which case a message is shown.
            CopyParametersDialog copyDialog = new CopyParametersDialog();
            copyDialog.Owner = MainWindow.instance;
            copyDialog.DialogText = text;

            ObservableCollection<CmbBoxItem<object>> copyTargets = new ObservableCollection<CmbBoxItem<object>>();

            foreach (InverterBaseVM i in ComPortPanel.AllInverters)
            {
                if (inverter.CompareFW(i))
                {
                    if (paramFrame != null) //ParamFrame
                    {
                        // The candidate's ParamTabBars entry is read directly, so a complete or
                        // file inverter is expected to have been set up already.
                        if (i.Inverter != inverter.Inverter && i.IsCompleteOrFile)
                        {
                            //Does the target has the given paramframe?
                            foreach (KeyValuePair<string, ParamFrameVM> par in ParamTabBars[i.Inverter].ParamFrames)
                            {
                                if (par.Value.Name == paramFrame.Name)
                                {
                                    CmbBoxItem<object> n = new CmbBoxItem<object>(i);
                                    copyTargets.Add(n);
                                    break;
                                }
                            }
                        }
                    }
                    else //All (Default)
                    {
                        if (i.Inverter != inverter.Inverter && i.IsCompleteOrFile)
                        {
                            CmbBoxItem<object> n = new CmbBoxItem<object>(i);
                            copyTargets.Add(n);
                        }
                    }
                }
            }
            if (copyTargets.Count > 0)
            {
                copyDialog.ComboBoxItems = copyTargets;
                copyDialog.SelectedItem = copyTargets[0];
                copyDialog.Update();
                // ShowDialog returns a nullable bool. Only an explicit false counts as cancel
                // here.
                if (copyDialog.ShowDialog() != false)
                {
                    CmbBoxItem<object> selected = copyDialog.SelectedItem;
                    return (InverterBaseVM)(selected.Value);
                }
            }
            else
                MessageBoxTORLERIO.Show((String)Application.Current.FindResource("MsgNoCopyDesc"), (String)Application.Current.FindResource("MsgNoCopy"), NFOBoxButton.OK, false);
            return null;
        }
        /// <summary>
        /// The actual copy-method.
        /// </summary>
        /// <param name="from">Inverter copied From</param>
        /// <param name="to">Inverter copied To</param>
        public static void CopyTo(ParamFrameVM from, InverterBaseVM to)
        {
            // Copies one frame in the background. BackgroundCopyParameters_DoWork sees FromFrame
            // set and copies into the target's frame of the same Name.
            BackgroundWorker copyWorker = new BackgroundWorker();
            copyWorker.DoWork += BackgroundCopyParameters_DoWork;
            copyWorker.RunWorkerCompleted += Generic_RunWorkerCompleted;
            copyWorker.RunWorkerAsync(new CopyParameterArgs(from, to));
        }
        /// <summary>
        /// The actual copy-method.
        /// </summary>
        /// <param name="from">Inverter copied From</param>
        /// <param name="to">Inverter copied To</param>
        public static void CopyTo(InverterBaseVM from, InverterBaseVM to)
        {
            // Copies the whole inverter in the background, frame by frame, except the "Counters"
            // frame.
            BackgroundWorker copyWorker = new BackgroundWorker();
            copyWorker.DoWork += BackgroundCopyParameters_DoWork;
            copyWorker.RunWorkerCompleted += Generic_RunWorkerCompleted;
            copyWorker.RunWorkerAsync(new CopyParameterArgs(from, to));
        }
        /// <summary>
        /// Reads one node of the current inverter in the background. Nothing is read for file
        /// inverters, a null target or no selection. Inverter ID 95 is refused with the
        /// MsgNoReadBroadCast message, and non-file selections are cast to InverterVM.
        /// </summary>
        public static void GetParameters(ParamNodeVM target, bool onlyUnmodified)
        {
            if (CurrentInverterVM == null)
                return;
            if (CurrentInverterVM is InverterFileVM)
                return;
            if (target == null)
                return;
            if (((InverterVM)CurrentInverterVM).InverterID == 95)
            {
                MessageBoxTORLERIO.Show(MainWindow.instance,
                    (String)Application.Current.FindResource("MsgNoReadBroadCast"),
                    (String)Application.Current.FindResource("MsgComError"), NFOBoxButton.OK, true);
                return;
            }
            BackgroundWorker reader = new BackgroundWorker();
            reader.DoWork += BackgroundParameterReader_DoWork;
            reader.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
            // With onlyUnmodified true, the worker does not ask for the wait cursor. Refresh_Tick
            // and read-backs after a write pass true, so they stay quiet.
            reader.RunWorkerAsync(new ReadParameterArgs(CurrentInverter, CurrentInverterVM, target, onlyUnmodified, false));
        }
        /// <summary>
        /// Reads the whole current inverter. A current inverter must be selected, because
        /// IsComplete is read from it. Incomplete inverters are skipped until
        /// BackgroundNewInverter_DoWork has finished.
        /// </summary>
        public static void GetAllParameters()
        {
            if (CurrentInverterVM is InverterFileVM)
                return;
            if (!CurrentInverterVM.IsComplete)
                return;
            BackgroundWorker reader = new BackgroundWorker();
            reader.DoWork += BackgroundParameterReader_DoWork;
            reader.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
            reader.RunWorkerAsync(new ReadParameterArgs(CurrentInverter, CurrentInverterVM, CurrentInverter, false, false));
        }

        /// <summary>
        /// Writes a node of the current inverter. For group nodes, each visible child except the
        /// target itself is confirmed first, with onlyModified passed on. The write then runs in
        /// the background, and BackgroundWorker_RunWorkerCompleted handles the read-back.
        /// </summary>
        public static void SendParameters(ParamNodeVM target, bool onlyModified)
        {
            if (CurrentInverterVM is InverterFileVM)
                return;
            if (target == null)
                return;
            if (!(target is ParamTextNodeVM || target is ParamComboNodeVM || target is ParamErrorNodeVM) || target.Nodes != null)
            {
                foreach (ParamNodeVM node in target.Nodes) //Visible children
                {
                    if (node == target) continue; //Shall not be double checked.. 
                    node.ConfirmParameter(onlyModified);
                }
            }
            BackgroundWorker writer = new BackgroundWorker();
            writer.DoWork += BackgroundParameterWriter_DoWork;
            writer.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
            writer.RunWorkerAsync(new ReadParameterArgs(CurrentInverter, CurrentInverterVM, target, false, true));
        }
        /// <summary>
        /// Writes the whole current inverter. The same preconditions as GetAllParameters apply: a
        /// current, complete, non-file inverter.
        /// </summary>
        public static void SendAllParameters()
        {
            if (CurrentInverterVM is InverterFileVM)
                return;
            if (!CurrentInverterVM.IsComplete)
                return;
            BackgroundWorker writer = new BackgroundWorker();

            writer.DoWork += BackgroundParameterWriter_DoWork;
            writer.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
            writer.RunWorkerAsync(new ReadParameterArgs(CurrentInverter, CurrentInverterVM, CurrentInverter, false, true));
        }

        private static void SendCommand(SendCommandArgs a, IWelreLor n)
        {
            // Before a DigitalSetpoint command, Mode is read back from the device. If it differs
            // from the value shown, the value is updated and the command is aborted with an
            // exception so the user can retry. Only when it matches is the setpoint written,
            // before the command.
            if (a.CommandToSend.value == (int)Commands.DigitalSetpoint)
            {
                ParameterNode mode = a.Inverter.GetParameter(ParameterFunction.Mode);
                if (mode == null) throw new Exception("Can't find parameter Mode!");
                double origVal = mode.RealValue;
                n.ReadParameters(mode, a.InverterInfo, false, true, true);
                if (origVal != mode.RealValue)
                {
                    throw new Exception("The Control\\Mode you have selected differ from that of the inverter.\r\nValue is now updated, please try again.");
                }
                n.SetParameter(DigitalSetpoint.GetDigitalSetpoint(a.Inverter), a.InverterInfo, false);
            }
            // After the command, a 200 ms pause comes before Status is read again. EraseElogg also
            // re-reads the "E-logg" group, so the view shows the cleared log.
            n.SendCommand(a.CommandToSend, a.InverterInfo);
            Thread.Sleep(200);
            n.ReadParameters(a.Inverter.GetParameter(ParameterFunction.Status), a.InverterInfo, false, true, true);
            if (a.CommandToSend.value == (int)Commands.EraseElogg)
                n.ReadParameters(a.Inverter.GetNodeByName<ParameterGroup>("E-logg"), a.InverterInfo, false, true, true);
        }

        #region Shortkeys
        /// <summary>
        /// F5 and F6 act on the current frame. Ctrl+S, Ctrl+P and Ctrl+R check only the left Ctrl
        /// key, and save and print also need the main page. F1 does nothing.
        /// </summary>
        public static void KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F1: //HELP
                    break;
                case Key.F5: //Get parameters
                    if (CurrentParamFrame != null)
                    {
                        CurrentParamFrame.GetParameters();
                    }
                    break;
                case Key.F6: //Send parameters
                    if (CurrentParamFrame != null)
                        CurrentParamFrame.SendParameters();
                    break;
                case Key.S: //Save
                    // The wait cursor is set for any S key press and cleared after the save call.
                    // Without Ctrl held, it just flickers.
                    Mouse.OverrideCursor = Cursors.Wait;
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) && CurrentInverterVM != null && MainViewModel.instance.AppState == AppState.MAINPAGE)
                        FileManager.SaveInverterFile(CurrentInverterVM);
                    Mouse.OverrideCursor = null;
                    break;
                case Key.P: //Print
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) && InverterInfoPanel != null && MainViewModel.instance.AppState == AppState.MAINPAGE)
                        InverterInfoPanel.Print();
                    break;
                case Key.R: //Auto-refresh
                    if (Keyboard.IsKeyDown(Key.LeftCtrl))
                        AutoRefresh = !AutoRefresh;
                    break;
                default:
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Reopens each inverter on the port whose saved settings differ from the ones in use. The
        /// work runs in the background and is released through Generic_RunWorkerCompleted.
        /// </summary>
        public static void ChangeCOMSettings(ComPortVM comPort)
        {
            BackgroundWorker comSettingChange = new BackgroundWorker();
            comSettingChange.DoWork += BackgroundChangeCOMSettings_DoWork;
            comSettingChange.RunWorkerCompleted += Generic_RunWorkerCompleted;
            comSettingChange.RunWorkerAsync(new NFOArgs(comPort));
        }

        /// <summary>
        /// A null inverter means the current one. Any non-file inverter returns without change.
        /// </summary>
        public static void ChangeFW(InverterBaseVM inverter, ZenvoRia.Version vers)
        {
            if (inverter == null) inverter = CurrentInverterVM;
            // Only file inverters can change firmware. The TORLERIOSinus object is replaced, so the
            // dictionaries keyed by the old object are emptied and rebuilt for the new one.
            if (!(inverter is InverterFileVM)) return;
            TORLERIOSinus oldInverter = inverter.Inverter;
            // Builds the definition for the new version with empty names. The old values are then
            // copied over without clearing, and the inverter is marked modified.
            TORLERIOSinus newInverter = FileManager.GetNFOSinus("", "", vers);
            // The file's values go over to the new definition, as when a file is opened.
            newInverter.CopyValues(oldInverter, false);
            inverter.Inverter = newInverter;
            inverter.Inverter.Modified = true;
            CurrentInverterVM = inverter;
            inverterInfoPanels.Remove(oldInverter);
            paramTabBars.Remove(oldInverter);
            if (!inverterInfoPanels.ContainsKey(inverter.Inverter))
            {
                inverterInfoPanels.Add(inverter.Inverter, new InverterInfoPanelVM());
            }
            if (!paramTabBars.ContainsKey(inverter.Inverter))
            {
                MainViewModel.instance.ClearParamPage();
                paramTabBars.Add(inverter.Inverter, new ParamTabBarVM());
            }
            // SetUp runs on both panels even if the entries already existed, so they always
            // reflect the new definition.
            paramTabBars[inverter.Inverter].SetUp(inverter);
            inverterInfoPanels[inverter.Inverter].SetUp(inverter);
        }

        /// <summary>
        /// Closes the given inverter, or the current one when none is given. With askForSave,
        /// FileManager.CloseInverterFile may stop the close, in which case false is returned and
        /// nothing is removed. On success, the panels, the slot and the serial port are closed.
        /// </summary>
        public static bool CloseInverter(InverterBaseVM inverter = null, bool askForSave = true)
        {
            bool success = false;
            if (inverter == null) inverter = CurrentInverterVM;
            bool remove = false;
            if (inverter != null)
            {
                if (inverter.Inverter != null)
                {
                    if (!askForSave || FileManager.CloseInverterFile(inverter))
                    {
                        success = true;
                        paramTabBars.Remove(inverter.Inverter);
                        inverterInfoPanels.Remove(inverter.Inverter);
                        comPortPanel.ClosePort(inverter);
                        if (CurrentInverterVM == inverter) remove = true;

                        ComPortPanel.RemovePort(inverter);
                        if (inverter is InverterVM && ((InverterVM)inverter).torlerioComPort != null)
                        {
                            ((InverterVM)inverter).torlerioComPort.Close();
                        }
                    }
                }
            }
            //Remove it after, cause they trigger stuff
            if (remove)
            {
                MainViewModel.instance.GoToStartPage();
                MainViewModel.instance.ClearParamPage();
            }
            return success;
        }

        /// <summary>
        /// True when no port object was found. An InverterVM that has a port logs
        /// MsgInvalidPortText at debug level. Callers set e.Result first, so their completion
        /// handlers still receive the arguments.
        /// </summary>
        private static bool IsPortMissing(NFOArgs a, IWelreLor n)
        {
            if (n == null)
            {
                if (a.ComSlot is InverterVM && ((InverterVM)a.ComSlot).torlerioComPort != null)
                {
                    ((InverterVM)a.ComSlot).torlerioComPort.Log((String)Application.Current.FindResource("MsgInvalidPortText"), a.InverterInfo, Globals.LogType.DEBUG);
                }
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Walks the identified slots from the end. If CloseInverter removes the entry at i, the
        /// entries not yet visited keep their indices. Each close may ask to save.
        /// </summary>
        public static void CloseAllOnPort(string port)
        {
            for (int i = comPortPanel.IdentifiedPorts.Count - 1; i >= 0; i--)
            {
                if (comPortPanel.IdentifiedPorts[i].Port == port)
                {
                    CloseInverter(comPortPanel.IdentifiedPorts[i], true);
                }
            }
        }

        /// <summary>
        /// Needs a Yes from the user and a Reset parameter in the model. The worker is given
        /// CurrentInverterVM as its slot, so logging and the worker record use the current
        /// selection, and FactoryReset_RunWorkerCompleted then re-reads all parameters.
        /// </summary>
        public static void FactoryReset(InverterVM inverter)
        {
            if (MessageBoxTORLERIO.Show(MainWindow.instance,
                String.Format((String)Application.Current.FindResource("MsgFactoryResetText"),
                    inverter.Name, inverter.Port, inverter.InverterID),
                (String)Application.Current.FindResource("MsgFactoryReset"), NFOBoxButton.YesNo, false) != MessageBoxResult.Yes) return;
            if (inverter.Inverter == null) return;
            ParameterNode reset = inverter.Inverter.GetParameter(ParameterFunction.Reset);
            if (reset == null) return;

            BackgroundWorker resetter = new BackgroundWorker();
            resetter.DoWork += BackgroundResetInverter_DoWork;
            resetter.RunWorkerCompleted += FactoryReset_RunWorkerCompleted;
            resetter.RunWorkerAsync(new ReadParameterArgs(inverter.Inverter, CurrentInverterVM, reset, false, false));
        }
        public static void StartCommandThread(SendCommandArgs arg, bool changeMode = false)
        {
            
            // A status text containing "Fail" blocks every command with a message. The lookup
            // expects an info panel for this InverterVM's model.
            if (inverterInfoPanels[((InverterVM)arg.ComSlot).Inverter].StatusNode.ToString().Contains("Fail"))
            {
                MessageBoxTORLERIO.Show((string)Application.Current.FindResource("MsgFixErrorTryAgain"), (string)Application.Current.FindResource("MsgInverterNotReady"),
                    NFOBoxButton.OK, false);
            }
            else
            {
                #region Tuning Loading-GIF
                // The loading dialog is opened for TUNE commands, except "Confirm Parameters" and
                // "Parameter Calculation", and only when none is already open.
                if (loadingDialog == null && arg.CommandType == CommandType.TUNE && arg.CommandToSend.Name != "Confirm Parameters" && arg.CommandToSend.Name != "Parameter Calculation")
                {
                    loadingDialog = new LoadingDialog
                    {
                        Text = (string)Application.Current.FindResource("DiaTuning"),
                        Description = (string)Application.Current.FindResource("DiaTuningDescription"),
                        Owner = MainWindow.instance,
                        DataContext = MainViewModel.instance
                    };
                    loadingDialog.Show();
                }
                #endregion
                BackgroundWorker bg = new BackgroundWorker();
                // With changeMode, the command's value is sent as a mode change through GoToMode
                // instead of as a command.
                if (changeMode)
                    bg.DoWork += BackgroundExtMode_DoWork;
                else
                    bg.DoWork += BackgroundCommandSender_DoWork;
                bg.RunWorkerCompleted += BackgroundCommandSender_RunWorkerCompleted;
                bg.RunWorkerAsync(arg);
            }
        }
        
        public static void AddWorkerRunning(string workerName, Object e, SinusManager.ViewModel.ComSlotVM comSlot, bool loadCursor = true)
        {
            // A null or already registered key is ignored, so a recursive worker that registers
            // the same argument again does not count twice. The single & still evaluates both
            // sides, but on bool values the result is the same as &&.
            if (e != null && !_workers.ContainsKey(e))
            {
                _workers.Add(e, new WorkerStruct() { ComPort = comSlot, Text = workerName});
                if (comSlot != null && comSlot.torlerioComPort != null)
                {
                    comSlot.torlerioComPort.WorkersRunning++;
                }
                WorkersRunning++;
                if (!cursorLoadingTimer.IsEnabled & loadCursor)
                {
                    cursorLoadingTimer.Start();
                }
            }
        }

        public static void RemoveWorkerRunning(Object e)
        {
            // Mirrors AddWorkerRunning: lowers both counters and drops the entry. When the global
            // count reaches zero or below, it is clamped to 0 and the arrow cursor is restored
            // through the dispatcher, since this can run on a worker thread.
            if (e != null && _workers.ContainsKey(e))
            {
                WorkersRunning--;
                if (_workers[e].ComPort != null && _workers[e].ComPort.torlerioComPort != null)
                    _workers[e].ComPort.torlerioComPort.WorkersRunning--;
                _workers.Remove(e);
                if (WorkersRunning <= 0)
                {
                    WorkersRunning = 0;
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        MainWindow.instance.Cursor = Cursors.Arrow;
                    });
                }
            }
        }

        #region backgoundWork

        private static void BackgroundParameterWriter_DoWork(object sender, DoWorkEventArgs e)
        {
            // Registering comes before the port check, so the completion handler's
            // RemoveWorkerRunning always has an entry to release. Hidden parameters are written
            // only when ShowHiddenParameters is on.
            ReadParameterArgs a = (ReadParameterArgs)e.Argument;
            IWelreLor nfoCom = FindPort(a.InverterInfo.ComPort);

            e.Result = a;
            AddWorkerRunning("BackgroundParameterWriter_DoWork", e.Argument, a.ComSlot);
            if (IsPortMissing(a, nfoCom))
            {
                return;
            }
            try
            {
                nfoCom.SetParameter(a.Target, a.InverterInfo, !Globals.ShowHiddenParameters);
                nfoCom.Status = ComStatus.DONE;
                a.Success = true;
            }
            catch (Exception ex)
            {
                a.ComSlot.torlerioComPort.Log((String)Application.Current.FindResource("LogComFailed"), a.InverterInfo, Globals.LogType.ERROR);
                a.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.MESSAGE);
            }
        }

        private static void BackgroundCommandSender_DoWork(object sender, DoWorkEventArgs e)
        {
            SendCommandArgs a = (SendCommandArgs)e.Argument;
            // Non-InverterVM slots return before e.Result is set or the worker is registered.
            if (a.ComSlot as InverterVM == null) return;
            IWelreLor nfoCom = FindPort(a.InverterInfo.ComPort);

            e.Result = a;

            InverterVM inverter = a.ComSlot as InverterVM;
            ComPortVM comPort = inverter.ComPort;
            AddWorkerRunning("BackgroundCommandSender_DoWork", e.Argument, a.ComSlot);
            if (IsPortMissing(a, nfoCom))
            {
                return;
            }
            try
            {
                SendCommand(a, nfoCom);
                // A command sent without an exception is a success; a tune succeeds only when it ends.
                a.Success = a.CommandType != CommandType.TUNE;

                // After sending, a 500 ms pause comes before the first status check. For non-TUNE
                // commands it is just a fixed delay before the worker ends.
                Thread.Sleep(500);
                bool wait = true;
                // For TUNE commands the worker stays here until the status text no longer contains
                // "Tuning", which sets Success. The loop also ends without success if
                // the serial port closes or the port is flagged as disconnected, without power, or
                // USB-disconnected. The status is looked at every 100 ms. For other command types the
                // loop is skipped entirely.
                while (wait && a.CommandType == CommandType.TUNE)
                {
                    if (!(a.ComSlot.torlerioComPort.IsOpen && !comPort.HasDisconnected && !comPort.NoPower) || comPort.UsbDisconnected)
                    {
                        wait = false;
                    }
                    else
                    {

                        if (!inverterInfoPanels[((InverterVM)a.ComSlot).Inverter].Status.Contains("Tuning"))
                        {
                            a.Success = true;
                            wait = false;
                        }
                    }
                    Thread.Sleep(100);
                }
            }
            catch (DorteVik.UnexpectedResponseException ex)
            {
                a.ComSlot.torlerioComPort.Log((String)Application.Current.FindResource("LogStartCmdFail"), inverter.Inverter, Globals.LogType.ERROR);
                a.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.MESSAGE);
                return;
            }
            catch (Exception ex)
            {
                a.ComSlot.torlerioComPort.Log((String)Application.Current.FindResource("LogCantSend") + ": " + ex.Message, inverter.Inverter, Globals.LogType.DEBUG);
                a.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.MESSAGE);
            }
        }

        /// <summary>
        /// Switches the inverter's mode, taking the command's numeric value as a MODE. Success is
        /// set only when GoToMode returns without throwing.
        /// </summary>
        private static void BackgroundExtMode_DoWork(object sender, DoWorkEventArgs e)
        {
            SendCommandArgs a = (SendCommandArgs)e.Argument;
            if (a.ComSlot as InverterVM == null) return;
            InverterVM inverter = a.ComSlot as InverterVM;
            IWelreLor nfoCom = FindPort(a.InverterInfo.ComPort);

            e.Result = a;
            AddWorkerRunning("BackgroundExtMode_DoWork", e.Argument, a.ComSlot);
            if (IsPortMissing(a, nfoCom))
            {
                return;
            }
            try
            {
                nfoCom.GoToMode(a.InverterInfo, (MODE)a.CommandToSend.value);
                nfoCom.Status = ComStatus.DONE;

                a.Success = true;
            }
            catch (Exception ex)
            {
                a.ComSlot.torlerioComPort.Log((String)Application.Current.FindResource("LogComFailed"), inverter.Inverter, Globals.LogType.DEBUG);
                a.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.MESSAGE);
            }
        }

        private static void StartBackgroundIdentifyPort(IdentifyArgs args)
        {
            BackgroundWorker Identify = new BackgroundWorker();
            Identify.DoWork += BackgroundIdentifyPort_DoWork;
            Identify.RunWorkerCompleted += BackgroundIdentifyPort_RunWorkerCompleted;
            Identify.RunWorkerAsync(args);
        }

        /// <summary>
        /// Probes one inverter ID per call. For the current a.ID it reads the COP version and, if
        /// that answers, the DSP version. It then creates a view model for a newly identified ID
        /// and calls itself with the next ID until Globals.IdentifyStop. All calls share the same e
        /// and arguments.
        /// </summary>
        private static void BackgroundIdentifyPort_DoWork(object sender, DoWorkEventArgs e)
        {
            IdentifyArgs a = (IdentifyArgs)e.Argument;
            IWelreLor nfoCom = FindPort(a.InverterInfo.ComPort);
            e.Result = a;
            a.ComSlot.IsBusy = true;

            if (IsPortMissing(a, nfoCom))
            {
                return;
            }

            // Only the first ID registers the worker. The recursive calls reuse e.Argument, and
            // RemoveWorkerRunning at the end releases it once.
            if (a.ID == Globals.IdentifyStart)
            {
                AddWorkerRunning("BackgroundIdentifyPort_DoWork", e.Argument, a.ComSlot);
            }

            if (!nfoCom.IsOpen)
            {
                nfoCom.ConnectForReading(a.InverterInfo);
                nfoCom.OpenCOMPort(true);
            }
            if (nfoCom.IsOpen)
            {
                // Temporary nodes carry only the serial and Modbus IDs of the two firmware
                // parameters. They are used to ask the device at a.ID for its versions.
                a.COPVersion = new ParameterNode(ParameterFunction.FWCop.TORLERIOSerialID, "Cop Version", "", "", 0, "", true) { ModbusID = ParameterFunction.FWCop.ModbusId };
                a.DSPVersion = new ParameterNode(ParameterFunction.FWDsp.TORLERIOSerialID, "DSP Version", "", "", 0, "", true) { ModbusID = ParameterFunction.FWDsp.ModbusId };

                a.InverterInfo.InverterID = a.ID;
                // A COP answer puts the ID in Found. A further DSP answer puts it in Identified.
                // Failure on either read leaves the ID out of the later lists without stopping the
                // scan.
                try
                {
                    nfoCom.ReadParameters(a.COPVersion, a.InverterInfo, false, true, true);
                    a.Found.Add(a.ID);
                    nfoCom.ReadParameters(a.DSPVersion, a.InverterInfo, false, true, true);
                    a.Identified.Add(a.ID);
                    a.IsCurrentIdentified = true;
                }
                catch
                {
                }


            }
            // If the port still could not be opened, the scan ends here. Busy is cleared and the
            // worker released, with no further IDs probed.
            if (!nfoCom.IsOpen)
            {
                ((TORLERIOComPort)nfoCom).Log((String)Application.Current.FindResource("LogBusyPort"), null, Globals.LogType.DEBUG);
                RemoveWorkerRunning(e.Result);
                a.ComSlot.IsBusy = false;
            }
            else
            {
                if (a.Identified.Count > 0)
                {
                    //Check if the inverter already exist at this port.
                    List<int> idsOnPort = new List<int>();
                    // IDs already shown under this port are skipped, so rescanning a port does not
                    // add duplicates.
                    foreach (InverterVM i in ComPortPanel.IdentifiedPorts)
                    {
                        if (i.Port == a.ComSlot.Port)
                        {
                            idsOnPort.Add(i.InverterID);
                        }
                    }
                    if (a.IsCurrentIdentified)
                    {
                        int j = a.ID;
                        bool skip = false;
                        foreach (int id in idsOnPort)
                            if (j == id)
                            {
                                skip = true;
                                break;
                            }
                        if (!skip)
                        {
                            a.InverterInfo.InverterID = j;
                            InverterVM invVM = new InverterVM((ComPortVM)a.ComSlot, j);
                            Application.Current.Dispatcher.Invoke(delegate
                            {
                                ComPortPanel.AddPort(invVM);
                            });
                            // A COP version of 0 is treated as unknown: the first known version's
                            // firmware is used. The inverter ID then comes from the definition's
                            // InverterId parameter instead of the scanned ID.
                            a.InverterInfo.Fw = a.COPVersion.RealValue == 0 ? TORLERIOSinus.Versions[0].Fw : a.COPVersion.Value;
                            TORLERIOSinus i = FileManager.GetNFOSinus("", "", TORLERIOSinus.GetVersion(a.COPVersion.Value), a.InverterInfo);
                            if (a.COPVersion.RealValue == 0)
                                i.Inverterinfo.InverterID = (int)i.GetParameter(ParameterFunction.InverterId).RealValue;
                            var HWC = i.GetParameter(ParameterFunction.HWConfig);
                            try
                            {
                                // HWConfig's text is passed to the view model as the serial
                                // number. A Modbus slave exception or timeout marks the slot
                                // NoPower instead of IDENTIFIED.
                                nfoCom.ReadParameters(HWC);

                                invVM.SetUpInverter(HWC.ToString(), i); //Sets the serialnumber
                                invVM.ComState = ComState.IDENTIFIED;
                            }
                            catch (Exception ex)
                            {
                                if (ex is Modbus.SlaveException || ex is TimeoutException)
                                {
                                    a.ComSlot.torlerioComPort.Log(Application.Current.FindResource("LogComFailed")?.ToString() ?? "", a.ComSlot is InverterVM ? ((InverterVM)a.ComSlot).Inverter : null, Globals.LogType.DEBUG);
                                    a.ComSlot.NoPower = true;
                                }
                                a.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.MESSAGE);
                            }
                        }
                    }
                }
                if (a.ID >= Globals.IdentifyStop)
                {
                    a.ComSlot.torlerioComPort.Log(String.Format((String)Application.Current.FindResource("LogIdentifyComplete"), Globals.IdentifyStart, Globals.IdentifyStop), a.ComSlot is InverterVM ? ((InverterVM)a.ComSlot).Inverter : null, Globals.LogType.MESSAGE);
                    if (a.Identified.Count > 0)
                    {
                        string s = "";
                        // The suffix is "s" when more than one ID was identified.
                        if (a.Identified.Count > 1)
                            s = "s";
                        a.ComSlot.torlerioComPort.Log(string.Format((string)Application.Current.FindResource("LogIdentiedSlaves"), s, String.Join(", ", a.Identified)), a.ComSlot is InverterVM ? ((InverterVM)a.ComSlot).Inverter : null, Globals.LogType.MESSAGE);
                    }
                    if (a.Found.Count > 0)
                    {
                        string r = "";
                        string s = "";
                        // Lists IDs that answered COP but not DSP. For example, Found {1,2,5} with
                        // Identified {1} gives r "2, 5" and s "s". Found {1,2} with Identified {1}
                        // gives r "2" and s "".
                        foreach (int i in a.Found)
                        {
                            if (!a.Identified.Contains(i))
                            {
                                if (r != "")
                                {
                                    r += ", ";
                                    s = "s";
                                }
                                r += i.ToString();
                            }
                        }
                        if (r != "")
                        {
                            a.ComSlot.torlerioComPort.Log(string.Format((string)Application.Current.FindResource("LogSlaveNoResponse"), s, r), a.ComSlot is InverterVM ? ((InverterVM)a.ComSlot).Inverter : null, Globals.LogType.ERROR);
                        }
                    }
                    else if (a.Identified.Count == 0)
                    {
                        a.ComSlot.torlerioComPort.Close();
                        a.ComSlot.torlerioComPort.Log(String.Format((String)Application.Current.FindResource("LogNoInverters"), Globals.IdentifyStart, Globals.IdentifyStop), a.ComSlot is InverterVM ? ((InverterVM)a.ComSlot).Inverter : null, Globals.LogType.ERROR);
                    }
                    a.ComSlot.IsBusy = false;
                    RemoveWorkerRunning(e.Result);
                }
                else
                {
                    // Each next ID adds a call frame on this same worker thread. A range of 1 to
                    // 3, for example, nests three calls deep.
                    a.ID++;
                    BackgroundIdentifyPort_DoWork(sender, e); //CALL self
                }
            }
        }

        private static void BackgroundChangeCOMSettings_DoWork(object sender, DoWorkEventArgs e)
        {
            NFOArgs a = (NFOArgs)e.Argument;
            e.Result = a;
            // Registers with a, the same object as e.Argument and e.Result, so
            // Generic_RunWorkerCompleted releases it.
            AddWorkerRunning("BackgroundChangeCOMSettings_DoWork", a, a.ComSlot);
            ComPortVM comPort = (ComPortVM)a.ComSlot;
            ZenvoRia.BasicInverterInfo info = Globals.Default;
            if (ComPortPanel.PortGroup.ContainsKey(comPort.Port))
            {
                // For each inverter in the port group, settings saved under its port name replace
                // info when present. The port is reconnected and reopened only when they differ
                // from those in use.
                foreach (InverterVM i in ComPortPanel.PortGroup[comPort.Port])
                {
                    if (DataManager.ComPortData.ContainsKey(i.torlerioComPort.Name))
                    {
                        info = DataManager.ComPortData[i.torlerioComPort.Name].GetBasicInverterInfo();
                    }
                    info.ComPort = (i.torlerioComPort).Name;
                    if (i.torlerioComPort.IsSettingsDifferent(info))
                    {
                        i.torlerioComPort.ConnectForReading(info);
                        i.torlerioComPort.OpenCOMPort(true);
                    }
                }
            }
        }
        //Copy parameters from the background.
        private static void BackgroundCopyParameters_DoWork(object sender, DoWorkEventArgs e)
        {
            // A source frame means a one-frame copy. Otherwise, with a source inverter, every
            // frame except "Counters" is copied. Target frames are matched by Name, and CopyFrom
            // looks up source nodes by the key built here.
            CopyParameterArgs a = (CopyParameterArgs)e.Argument;
            e.Result = e.Argument;
            ParamFrameVM from = a.FromFrame;
            InverterBaseVM to = a.To;
            InverterBaseVM fromIn = a.From;
            AddWorkerRunning("BackgroundCopyParameters_DoWork", e.Argument, to);
            if (from != null)
            {
                Dictionary<string, ParamNodeVM> nodesFrom = new Dictionary<string, ParamNodeVM>();
                // Keyed as in the copy of a whole inverter below: parameters by ID, other nodes
                // (the Error tab's log group) by name.
                foreach (ParamNodeVM i in from.Nodes)
                    nodesFrom[i.NodeM is ParameterNode ? ((ParameterNode)(i.NodeM)).ID : i.Name] = i;

                foreach (KeyValuePair<string, ParamFrameVM> i in ParamTabBars[to.Inverter].ParamFrames)
                {
                    if (i.Value.Name == from.Name)
                    {
                        i.Value.BaseNode.CopyFrom(nodesFrom, to);
                    }
                }
            }
            else if(fromIn != null)
            {
                foreach (KeyValuePair<string, ParamFrameVM> i in ParamTabBars[fromIn.Inverter].ParamFrames)
                {
                    if (i.Value.Name == "Counters")
                    {
                        continue;
                    }
                    Dictionary<string, ParamNodeVM> nodesFrom = new Dictionary<string, ParamNodeVM>();
                    foreach (ParamNodeVM node in i.Value.Nodes)
                    {
                        if (node.NodeM is ParameterNode)
                        {
                            nodesFrom[((ParameterNode)(node.NodeM)).ID] = node;
                        }
                        else
                        {
                            nodesFrom[node.Name] = node;
                        }
                    }

                    foreach (KeyValuePair<string, ParamFrameVM> j in ParamTabBars[to.Inverter].ParamFrames)
                    {
                        if (j.Value.Name == i.Value.Name)
                        {
                            j.Value.BaseNode.CopyFrom(nodesFrom, to);
                        }
                    }
                }
            }
        }

        private static void BackgroundParameterReader_DoWork(object sender, DoWorkEventArgs e)
        {
            // Reads a.Target from the device. The port is opened first if closed, and the slot's
            // busy flag is set when SetBusy asks for it. The result is reported through a.Success.
            ReadParameterArgs a = (ReadParameterArgs)e.Argument;
            IWelreLor nfoCom = FindPort(a.InverterInfo.ComPort);
            AddWorkerRunning("BackgroundParameterReader_DoWork", e.Argument, a.ComSlot, !a.OnlyUnmodified);

            e.Result = a;
            // The log is cleared at most once per top-level read. The flag is saved, the log
            // cleared, and the global set false so nested reads skip it. The saved value is put
            // back on the paths that return later.
            bool clearLog = Globals.LogClearBeforeStart;

            if (a.ComSlot != null)
            {
                if (a.ComSlot.torlerioComPort != null)
                {
                    if (!a.ComSlot.torlerioComPort.IsOpen)
                    {
                        a.ComSlot.torlerioComPort.OpenCOMPort(false);
                    }
                }
            }
            if (a.ComSlot != null && a.SetBusy) a.ComSlot.IsBusy = true;
            if (Globals.LogClearBeforeStart && nfoCom != null)
            {
                nfoCom.ClearLog();
            }
            Globals.LogClearBeforeStart = false;

            if (IsPortMissing(a, nfoCom))
            {
                Globals.LogClearBeforeStart = clearLog;
                return;
            }
            if (a.Target == null)
            {
                return;
            }
            try
            {
                // Hidden parameters are included while identifying a new inverter or when the user
                // shows them. onlyUnmodified turns both later flags off for the quieter refresh
                // reads.
                bool includeHidden = (a.Identify || Globals.ShowHiddenParameters);
                nfoCom.ReadParameters(a.Target, a.InverterInfo, includeHidden, !a.OnlyUnmodified, !a.OnlyUnmodified);
                nfoCom.Status = ComStatus.DONE;
                a.Success = true;
            }
            catch( Exception ex)
            {
                if (a.ComSlot != null)
                {

                    // Status flags change only when the slot is not already disconnected and not
                    // busy. A read started with SetBusy still has IsBusy true here, so then only
                    // the message is logged.
                    if (!a.ComSlot.HasDisconnected && !a.ComSlot.IsBusy)
                    {
                        Application.Current.Dispatcher.Invoke(delegate
                        {
                            // A slave exception or timeout means NoPower.
                            // InvalidOperationException, and any other error, mark the slot
                            // disconnected. Both are set on the UI thread.
                            if (ex is Modbus.SlaveException || ex is TimeoutException)
                            {
                                a.ComSlot.torlerioComPort.Log(Application.Current.FindResource("LogComFailed")?.ToString() ?? "", a.ComSlot is InverterVM ? ((InverterVM)a.ComSlot).Inverter : null, Globals.LogType.DEBUG);
                                a.ComSlot.NoPower = true;
                            } else if (ex is InvalidOperationException)
                            {
                                a.ComSlot.torlerioComPort.Log(Application.Current.FindResource("LogDisconnected")?.ToString() ?? "", a.ComSlot is InverterVM ? ((InverterVM)a.ComSlot).Inverter : null, Globals.LogType.DEBUG);
                                a.ComSlot.HasDisconnected = true;
                            } else
                            {
                                a.ComSlot.torlerioComPort.Log(Application.Current.FindResource("LogComFailed")?.ToString() ?? "", a.ComSlot is InverterVM ? ((InverterVM)a.ComSlot).Inverter : null, Globals.LogType.DEBUG);
                                a.ComSlot.HasDisconnected = true;
                            }
                        });
                    }
                    a.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.MESSAGE);
                }
            }
            Globals.LogClearBeforeStart = clearLog;
            // Clears busy on every path that reaches the end. This includes reads that threw,
            // after the error was logged.
            if (a.ComSlot != null) a.ComSlot.IsBusy = false;
        }

        /// <summary>
        /// Identifies a selected but incomplete inverter. It reads the COP and DSP versions and
        /// fills the existing model with defaults and those versions. After reading HWConfig and
        /// Status, it hands the same e to BackgroundParameterReader_DoWork for a full read, then
        /// sets up panels and serial number.
        /// </summary>
        private static void BackgroundNewInverter_DoWork(object sender, DoWorkEventArgs e)
        {
            ReadParameterArgs a = (ReadParameterArgs)e.Argument;
            IWelreLor nfoCom = FindPort(a.InverterInfo.ComPort);
            AddWorkerRunning("BackgroundNewInverter_DoWork", e.Argument, a.ComSlot, !a.OnlyUnmodified);
            e.Result = a;
            bool clearLog = Globals.LogClearBeforeStart;
            // Setting Identify makes the full read include hidden parameters.
            a.Identify = true;

            InverterVM inverter = (InverterVM)a.ComSlot;
            if (a.ComSlot != null)
            {
                if (a.ComSlot.torlerioComPort != null)
                {
                    if(!a.ComSlot.torlerioComPort.IsOpen)
                    {
                        a.ComSlot.torlerioComPort.OpenCOMPort(false);
                    }
                }
            }
            if (a.ComSlot != null && a.SetBusy) a.ComSlot.IsBusy = true;
            if (Globals.LogClearBeforeStart && nfoCom != null)
            {
                nfoCom.ClearLog();
            }
            Globals.LogClearBeforeStart = false;
            if (IsPortMissing(a, nfoCom))
            {
                Globals.LogClearBeforeStart = clearLog;
                return;
            }

            ParameterNode cop = new ParameterNode(ParameterFunction.FWCop.TORLERIOSerialID, "Cop Version", "", "", 0, "", true) { ModbusID = ParameterFunction.FWCop.ModbusId };
            ParameterNode dsp = new ParameterNode(ParameterFunction.FWDsp.TORLERIOSerialID, "DSP Version", "", "", 0, "", true) { ModbusID = ParameterFunction.FWDsp.ModbusId };

            //Fetch COP
            try
            {
                nfoCom.ReadParameters(cop, a.InverterInfo, false, true, true);
            }
            catch (Exception ex)
            {
                // With no COP answer, the worker stops and the slot stays busy until
                // BackgroundNewInverter_RunWorkerCompleted clears it.
                cop.InverterID = 0;
                a.ComSlot.torlerioComPort.Log((String)Application.Current.FindResource("LogNoInvertResp"), a.InverterInfo, Globals.LogType.ERROR);
                a.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.MESSAGE);
                Globals.LogClearBeforeStart = clearLog;
                return;
            }
            dsp.InverterID = cop.InverterID;

            //Fetch DSP
            try
            {
                nfoCom.ReadParameters(dsp, a.InverterInfo, false, true, true);
            }
            catch (Exception ex)
            {
                a.ComSlot.torlerioComPort.Log((String)Application.Current.FindResource("MsgIdentifyFailed"), a.InverterInfo, Globals.LogType.ERROR);
                a.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.MESSAGE);
                Globals.LogClearBeforeStart = clearLog;
                return;
            }

            if (inverter.Inverter != null)
            {
                TORLERIOSinus nfoSinus = inverter.Inverter;
                // A COP value of 0 falls back to the first selectable firmware. It also takes the
                // inverter ID from the model's InverterId parameter, as in the identify scan.
                if(cop.RealValue == 0d)
                    a.InverterInfo.Fw = nfoSinus.SelectableVersion[0].Fw;
                else
                    a.InverterInfo.Fw = cop.Value;
                    
                nfoSinus.Inverterinfo = a.InverterInfo;
                foreach (ParameterNode p in nfoSinus.GetAllParameters<ParameterNode>())
                    p.RealValue = p.DefaultValue;
                if(cop.RealValue == 0d)
                    nfoSinus.Inverterinfo.InverterID = (int)nfoSinus.GetParameter(ParameterFunction.InverterId).RealValue;
                ParameterNode dspNode = nfoSinus.GetParameter(ParameterFunction.FWDsp);
                if (dspNode != null)
                    dspNode.RealValue = dsp.RealValue;

                ((TORLERIOComPort)nfoCom).Log((String)Application.Current.FindResource("LogCOPVersion") + cop.RealValue.ToString(), nfoSinus.Inverterinfo, Globals.LogType.MESSAGE);
                ((TORLERIOComPort)nfoCom).Log((String)Application.Current.FindResource("LogDSPVersion") + dsp.RealValue.ToString(), nfoSinus.Inverterinfo, Globals.LogType.MESSAGE);
                ((TORLERIOComPort)nfoCom).Log((String)Application.Current.FindResource("LogReadingHW"), nfoSinus.Inverterinfo, Globals.LogType.MESSAGE);

                try
                {
                    nfoCom.ReadParameters(nfoSinus.GetParameter(ParameterFunction.HWConfig));

                    ((TORLERIOComPort)nfoCom).Log((String)Application.Current.FindResource("LogReadingStatus"), nfoSinus.Inverterinfo, Globals.LogType.MESSAGE);

                    nfoCom.ReadParameters(nfoSinus.GetParameter(ParameterFunction.Status));
                }
                catch (Exception ex)
                {
                    a.ComSlot.torlerioComPort.Log((String)Application.Current.FindResource("LogNoInvertResp"), a.InverterInfo, Globals.LogType.ERROR);
                    a.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.MESSAGE);
                    Globals.LogClearBeforeStart = clearLog;
                    return;
                }


                // Marking complete and making the model the target lets
                // BackgroundParameterReader_DoWork read the whole inverter.
                nfoSinus.IsComplete = true;
                a.Target = nfoSinus;

            }

            if (a.Target == null)
            {
                a.ComSlot.torlerioComPort.Log((String)Application.Current.FindResource("MsgFoundNoMatchSett") + a.InverterInfo.InverterID.ToString()
                    + ".\r\n" + (String)Application.Current.FindResource("MsgIfRecentlyFlashed"), a.InverterInfo, Globals.LogType.ERROR);
                Globals.LogClearBeforeStart = clearLog;
                return;
            }

            BackgroundParameterReader_DoWork(sender, e);
            // The nested reader clears busy at its end. It is set again here so the slot stays
            // busy until the completion handler.
            if (a.ComSlot != null) a.ComSlot.IsBusy = true;
            Globals.LogClearBeforeStart = clearLog;
            if (a.Success)
            {
                TORLERIOSinus i = a.Target as TORLERIOSinus;
                // A successful read sets the version, clears the file name, marks the model
                // modified and names it after the view model. The serial number is then set up
                // from it.
                i.SetVersion(a.InverterInfo.Fw);
                i.FileName = "";
                i.Modified = true;
                i.Name = inverter.Name;
                inverter.SetUpSerialNumber(i);

                if (!inverterInfoPanels.ContainsKey(inverter.Inverter))
                {
                    inverterInfoPanels.Add(inverter.Inverter, new InverterInfoPanelVM());
                    inverterInfoPanels[inverter.Inverter].SetUp(inverter);
                }
                Thread.Sleep(50);
                // The same check is repeated after a 50 ms pause. SetUpInverter then runs on the
                // UI thread and builds whatever is still missing.
                if (!inverterInfoPanels.ContainsKey(inverter.Inverter))
                {
                    inverterInfoPanels.Add(inverter.Inverter, new InverterInfoPanelVM());
                    inverterInfoPanels[inverter.Inverter].SetUp(inverter);
                }
                Application.Current.Dispatcher.Invoke(delegate
                {
                    SetUpInverter(inverter);
                    inverter.UpdateBindings();
                });

            }
            if (a.ComSlot != null) a.ComSlot.IsBusy = true;
        }

        private static void BackgroundResetInverter_DoWork(object sender, DoWorkEventArgs e)
        {
            // Clears the low two bits of the Reset parameter and writes it back, then sets the
            // local value to default. A 1 s pause comes before the worker ends, and
            // FactoryReset_RunWorkerCompleted re-reads everything.
            ReadParameterArgs a = (ReadParameterArgs)e.Argument;
            IWelreLor nfoCom = FindPort(a.InverterInfo.ComPort);
            AddWorkerRunning("BackgroundResetInverter_DoWork", e.Argument, a.ComSlot);
            e.Result = a;
            if (nfoCom == null)
            {
                a.ComSlot.torlerioComPort.Log((String)Application.Current.FindResource("MsgInvalidPortText"), a.InverterInfo, Globals.LogType.ERROR);
                return;
            }

            try
            {
                nfoCom.ReadParameters(a.Target, a.InverterInfo);
                //Clears the two lowest bits of the 16-bit value
                int val = (int)a.Target.GetRealValue(a.InverterInfo.Protocol) & 0xFFFC;
                a.Target.SetRealValue(a.InverterInfo.Protocol, val);
                nfoCom.SetParameter(a.Target, a.InverterInfo, false);

                IParameterNode t = a.Target as IParameterNode;
                t.SetRealValue(a.InverterInfo.Protocol, t.DefaultValue);
                Thread.Sleep(1000);
                nfoCom.Status = ComStatus.DONE;
                a.Success = true;
            }
            catch (Exception ex)
            {
                a.ComSlot.torlerioComPort.Log((String)Application.Current.FindResource("LogComFailed"), a.InverterInfo, Globals.LogType.ERROR);
                a.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.MESSAGE);
            }
        }

        /// <summary>
        /// Polls the status of each open inverter for as long as checkStatus is true. A 0/1/2 state
        /// is derived from the NoPower and UsbDisconnected flags, MonitoringStatus returns the new
        /// state, and the flags follow any change.
        /// </summary>
        private static void Background_DoStatusMonitoring(object sender, DoWorkEventArgs e)
        {
            List<TORLERIOSinus> disconnectedInverters = new List<TORLERIOSinus>();
            Dictionary<TORLERIOSinus, MonitorNode> MonitorNodes = new Dictionary<TORLERIOSinus, MonitorNode>();
            while (checkStatus)
            {
                // Sleeps StatusRefreshRate ms, but never less than 50 ms. While RefreshStatus is
                // off, the loop only sleeps.
                if (Globals.StatusRefreshRate > 50)
                    Thread.Sleep(Globals.StatusRefreshRate);
                else
                    Thread.Sleep(50);
                if (!Globals.RefreshStatus)
                {
                    continue;
                }
                try
                {
                    foreach (var inverterInfoPanel in inverterInfoPanels)
                    {
                        if (inverterInfoPanel.Key != null)
                        {
                            if (inverterInfoPanel.Value.Inverter.IsBusy) 
                                continue;
                            if (inverterInfoPanel.Value.Inverter as InverterFileVM != null)
                            {
                                continue;
                            }
                            InverterVM invV = (InverterVM)inverterInfoPanel.Value.Inverter;
                            // Busy inverters and ID 95 are not polled, and neither are file
                            // inverters above.
                            if (inverterInfoPanel.Key.InverterID == 95 || invV.IsBusy)
                            {
                                continue;
                            }
                            if (invV != null)
                            {
                                if (invV.torlerioComPort != null)
                                {
                                    // A closed port is reopened each pass. Inverters already known
                                    // to be disconnected then skip this pass.
                                    if (!invV.torlerioComPort.IsOpen)
                                    {
                                        invV.torlerioComPort.OpenCOMPort(false);
                                        if (disconnectedInverters.Contains(inverterInfoPanel.Key))
                                            continue;
                                    }
                                }
                            }
                            // One MonitorNode per inverter is built lazily and cached for the life
                            // of the loop. It holds only the status node plus the connection
                            // settings, copied again on every pass so changed settings are used.
                            if (!MonitorNodes.ContainsKey(inverterInfoPanel.Key))
                            {
                                if (inverterInfoPanel.Value.StatusNode != null)
                                {
                                    MonitorNode m = new MonitorNode();
                                    m.Fw = inverterInfoPanel.Key.Fw;
                                    m.Parameters.Clear();
                                    m.Parameters.Add(inverterInfoPanel.Value.StatusNode);
                                    MonitorNodes.Add(inverterInfoPanel.Key, m);
                                }
                            }
                            // 0 means reachable, 1 NoPower, 2 UsbDisconnected. UsbDisconnected is
                            // checked last, so it wins when both flags are set.
                            int oldStatus = 0;
                            if (invV.NoPower) oldStatus = 1;
                            if (invV.UsbDisconnected) oldStatus = 2;
                            if (invV.IsBusy)
                            {
                                continue;
                            }
                            BasicInverterInfo.CopySettings(inverterInfoPanel.Key, MonitorNodes[inverterInfoPanel.Key]);
                            int newStatus = invV.torlerioComPort.MonitoringStatus(MonitorNodes[inverterInfoPanel.Key], oldStatus);
                            if (oldStatus != newStatus)
                            {
                                // State 0 clears all three fault flags and the disconnected entry.
                                // States 1 and 2 add the inverter to the disconnected list and set
                                // NoPower or UsbDisconnected.
                                if (newStatus == 0)
                                {
                                    if (disconnectedInverters.Contains(inverterInfoPanel.Key))
                                        disconnectedInverters.Remove(inverterInfoPanel.Key);
                                    inverterInfoPanel.Value.Inverter.UsbDisconnected = false;
                                    inverterInfoPanel.Value.Inverter.NoPower = false;
                                    inverterInfoPanel.Value.Inverter.HasDisconnected = false;
                                } else if (newStatus == 1)
                                {
                                    if (!disconnectedInverters.Contains(inverterInfoPanel.Key))
                                        disconnectedInverters.Add(inverterInfoPanel.Key);
                                    inverterInfoPanel.Value.Inverter.UsbDisconnected = false;
                                    inverterInfoPanel.Value.Inverter.NoPower = true;
                                } else if (newStatus == 2)
                                {
                                    if (!disconnectedInverters.Contains(inverterInfoPanel.Key))
                                        disconnectedInverters.Add(inverterInfoPanel.Key);
                                    inverterInfoPanel.Value.Inverter.UsbDisconnected = true;
                                }
                            }
                            // The info panel's status display is updated on every pass, whether
                            // the state changed or not.
                            statusWorker.ReportProgress(0);
                            inverterInfoPanel.Value.UpdateStatus();
                        }
                    }
                }
                catch
                {
                }
            }
        }
        #endregion

        #region backgroundWork_RunWorkerCompleted
        /// <summary>
        /// Does nothing on completion. BackgroundIdentifyPort_DoWork releases its worker and clears
        /// busy itself.
        /// </summary>
        public static void BackgroundIdentifyPort_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) //completed task
        {
        }

        private static void BackgroundCommandSender_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Closes any loading dialog first, so a finished or failed tune always removes it.
            if (loadingDialog != null)
            {
                loadingDialog.Close();
                loadingDialog = null;
            }
            RemoveWorkerRunning(e.Result);
            if (e != null)
            {
                SendCommandArgs a = (SendCommandArgs)e.Result;
                // A failed command turns off auto-refresh for that inverter. After a successful
                // EraseElogg, the re-read log group has its children's Parent restored and the
                // error log view is updated.
                if (!a.Success)
                {
                    a.Inverter.AutoRefresh = false;
                }
                else
                {
                    if (a.CommandToSend.value == (int)Commands.EraseElogg)
                    {
                        BaseNode b = a.Inverter;
                        var node = b.GetNodeByName<ParameterGroup>("E-logg");
                        if (node != null)
                        {
                            int prevVal = -1;
                            bool stat = false;
                            foreach (ParameterNode p in node.Childs)
                            {
                                p.Parent = node;
                                if (!string.IsNullOrEmpty(p.ID) && p.ID.Substring(0, 3) == "E02") //Only first to error.
                                {
                                    if (prevVal == p.HighValue || stat)
                                    {
                                        stat = true;
                                    }
                                    else prevVal = p.HighValue;
                                }
                            }
                            // The log was read again after the clear; its rows show the emptied log.
                            ((InverterBaseVM)a.ComSlot).UpdateErrorLog();
                        }
                    }
                }
            }
        }
        private static void BackgroundNewInverter_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RemoveWorkerRunning(e.Result);
            ReadParameterArgs args = (ReadParameterArgs)e.Result;
            if (args.ComSlot != null) args.ComSlot.IsBusy = false;
        }
        /// <summary>
        /// Releases the reset worker, then re-reads the whole current inverter so the reset values
        /// show.
        /// </summary>
        private static void FactoryReset_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RemoveWorkerRunning(e.Result);
            GetAllParameters();
        }
        /// <summary>
        /// Shared completion for reads and writes. It clears busy, and on success updates the error
        /// log view when the port says the log changed. After a write it reads the node back
        /// quietly; after a read it refreshes the view from the model.
        /// </summary>
        private static void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RemoveWorkerRunning(e.Result);
            ReadParameterArgs args = (ReadParameterArgs)e.Result;
            if (args.ComSlot != null) args.ComSlot.IsBusy = false;
            if (args.Success)
            {

                if (args.Target is BaseNode)
                {
                    BaseNode basenode = args.Target as BaseNode;
                    if (basenode.GetParameter(ParameterFunction.FirstError) != null)
                    {
                        var node = basenode.GetNodeByName<ParameterGroup>("E-logg");
                        if (node != null)
                        {
                            int prevVal = -1;
                            bool stat = false;
                            foreach (ParameterNode p in node.Childs)
                            {
                                p.Parent = node;
                                if (!string.IsNullOrEmpty(p.ID) && p.ID.Substring(0, 3) == "E02") //Only first to error.
                                {
                                    if (prevVal == p.HighValue || stat)
                                    {
                                        stat = true;
                                    }
                                    else prevVal = p.HighValue;
                                }
                            }
                            if (args.ComSlot is InverterBaseVM)
                            {
                                if (args.ComSlot.torlerioComPort.ErrorLogHasUpdated)
                                {
                                    ((InverterBaseVM)args.ComSlot).UpdateErrorLog();
                                }
                            }
                        }
                    }
                }
            }
            // A read-back uses onlyUnmodified true, so it runs without the wait cursor.
            if (args.GetAfter)
            {
                if (args.ParamNodeVM != null)
                {
                    GetParameters(args.ParamNodeVM, true);
                }
            }
            else
            {
                if (args.ParamNodeVM != null)
                {

                    args.ParamNodeVM.GetFromInverter(args.OnlyUnmodified);
                }
                else if(ParamTabBars.GetValueOrDefault((TORLERIOSinus)args.InverterInfo) != null)
                {
                    ParamTabBars[(TORLERIOSinus)args.InverterInfo].GetAllFromInverter();
                }
            }

        }

        private static void Generic_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RemoveWorkerRunning(e.Result);
        }

        // ### THIS IS WHERE THE BACKGROUND STUFF ENDS. ###
        #endregion

        public static void PauseTimers()
        {
            // Only the scan timer is paused. The refresh and status loops keep running.
            scanTimer.Stop();
        }
        public static void ResumeTimers()
        {
            scanTimer.Start();
        }

        #region Tick events
        /// <summary>
        /// Automatically refresh parameters, if activated. Can only refresh one node at a time.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Refresh_Tick(object sender, EventArgs e)
        {
            // Runs only on the main page for a connected InverterVM that is not busy. Each tick
            // refreshes the open frame and reads its unmodified values quietly. ID 95 switches
            // auto-refresh off instead.
            if (MainViewModel.instance.AppState == AppState.MAINPAGE)
            {
                if (CurrentInverterVM != null && CurrentInverterVM is InverterVM && !CurrentInverterVM.HasDisconnected)
                {
                    if (((InverterVM)CurrentInverterVM).IsBusy)
                        return;
                    if (((InverterVM)CurrentInverterVM).InverterID == 95)
                    {
                        AutoRefresh = false;
                        return;
                    }
                    if (CurrentParamFrame != null)
                    {
                        CurrentParamFrame.AutoRefresh();
                        GetParameters(CurrentParamFrame.BaseNode, true);
                    }
                }
                // The timer stops itself here once AutoRefresh has been turned off, including by
                // the ID 95 case above.
                if (!AutoRefresh) refreshTimer.Stop();
            }
        }
        /// <summary>
        /// Scans the ComPorts and adds new/removes old from ComPortsPanel.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Scan_Tick(object sender, EventArgs e)
        {
            // The interval is re-read each tick, so a changed ScanInterval applies from the next
            // tick.
            scanTimer.Interval = TimeSpan.FromMilliseconds(Globals.ScanInterval);
            List<String> portNames = GetRealSerialPortNames();
            portNames.Sort();
            for (int j = 0; j < portNames.Count; j++)
            {
                bool add = true;
                // A port name that is not yet in comPorts gets a new TORLERIOComPort.
                foreach (TORLERIOComPort n in comPorts)
                {
                    if (portNames[j] == n.Name) add = false;
                }
                if (add)
                {
                    comPorts.Add(new TORLERIOComPort(portNames[j]));
                }
            }

            // Ports that are closed and whose name is no longer listed are removed. Open ports
            // stay in the list even if their name has disappeared.
            for (int i = 0; i < comPorts.Count; i++)
            {
                TORLERIOComPort n1 = comPorts[i];

                if (n1 == null) continue;

                if (!n1.IsOpen)
                {
                    bool r = true;
                    foreach (string s in portNames)
                    {
                        if (s == n1.Name)
                        {
                            r = false;
                            break;
                        }
                    }
                    if (r)
                    {
                        comPorts.RemoveAt(i);
                    }
                }
            }
            comPortPanel.UpdatePanel(ComPorts);
        }

        /// <summary>
        /// Displays loading-cursor automatically after 200 ms has passed if a task takes long time.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void CursorLoadingTimer_Tick(object sender, EventArgs e)
        {
            // One-shot: the wait cursor is shown only if workers are still running 200 ms after
            // the first one registered.
            if (WorkersRunning > 0)
            {
                Application.Current.Dispatcher.Invoke(delegate
                {
                    MainWindow.instance.Cursor = Cursors.Wait;
                });
            }
            cursorLoadingTimer.Stop();
        }
        #endregion
    }
}
