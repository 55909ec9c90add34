using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelreLor;
using ZenvoRia;
using ZalroRio;
using SinusManager.View;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace SinusManager.ViewModel
{
    public class VoltCalibrationDialogVM : ObservableObject
    {
        /// <summary>
        /// One view model is kept per inverter and reused by Open, so the entered AC and DC text,
        /// the worker and the flags carry over when the window is reopened.
        /// </summary>
        private static Dictionary<InverterVM, VoltCalibrationDialogVM> dialogs = new Dictionary<InverterVM, VoltCalibrationDialogVM>();
        private VoltCalibrationDialog dialog;
        private BackgroundWorker backgroundWorker = new BackgroundWorker();
        private DispatcherTimer waitTimer = new DispatcherTimer();

        private IWelreLor nfoCom;
        private IInverterInfo inverterInfo = new BasicInverterInfo();
        private ParameterNode paramStatus;
        private ParameterNode paramOffset, paramGain;

        private InverterVM inverter;
        private List<ParameterNode> paramNodes = new List<ParameterNode>();

        private double ac = 0, dc = 0;
        private string acString = "", dcString = "";
        private bool acPending = false, dcPending = false;
        private int cac = 0, cdc = 0;
        private int acv = 0, dcv = 0;
        private int acw = 0, dcw = 0;

        /// <summary>
        /// These lookups run when the object is constructed, so Application.Current and these
        /// resources must exist by then.
        /// </summary>
        private string buttonText = (string)Application.Current.FindResource("DiaStart");
        private string statusText = (string)Application.Current.FindResource("DiaInactive");


        private bool canSend = true;
        private bool isRunning = false;

        /// <summary>
        /// Initiates dialog
        /// </summary>
        /// <param name="inverter">ComPortHandler to operate with.</param>
        public VoltCalibrationDialogVM(InverterVM inverter)
        {
            // This runs outside the try block, so a null inverter throws out of the constructor
            // instead of showing the error box. Open checks for null first.
            ComPort = inverter;

            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
            backgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;
            backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;

            StartCmd = new RelayCommand(() => StartStop());
            ACChangedCmd = new RelayCommand(() => ACChanged());
            DCChangedCmd = new RelayCommand(() => DCChanged());
            CloseCmd = new RelayCommand(() => Close());
            EnterDCCmd = new RelayCommand(() => EnterDC());
            EnterACCmd = new RelayCommand(() => EnterAC());

            waitTimer.Tick += WaitTimer_Tick;
            waitTimer.Interval = TimeSpan.FromMilliseconds(1000);

            try
            {
                nfoCom = inverter.torlerioComPort;

                // All reads below need an open serial port. Any failure here goes to the error
                // box.
                if (nfoCom == null || !nfoCom.IsOpen)
                {
                    throw new Exception("Error, port not connected");
                }

                // Gain and offset are read from the drive before their values are taken, so the
                // text boxes start with the drive's current values.
                nfoCom.ReadParameters(ComPort.Inverter.GetParameter(ParameterFunction.Gain));
                nfoCom.ReadParameters(ComPort.Inverter.GetParameter(ParameterFunction.Offset));
                paramGain = ComPort.Inverter.GetParameter(ParameterFunction.Gain);
                paramOffset = ComPort.Inverter.GetParameter(ParameterFunction.Offset);
                // The DC text holds the offset and the AC text holds the gain.
                DC = paramOffset.RealValue.ToString();
                AC = paramGain.RealValue.ToString();

                paramStatus = ComPort.Inverter.GetParameter(ParameterFunction.Status);
                // These nodes are read together on every poll. Status is included so each pass
                // works with a fresh value.
                paramNodes.AddRange(new ParameterNode[]
                {
                    ComPort.Inverter.GetParameter(ParameterFunction.Voff),
                    ComPort.Inverter.GetParameter(ParameterFunction.Woff),
                    ComPort.Inverter.GetParameter(ParameterFunction.Vgain),
                    ComPort.Inverter.GetParameter(ParameterFunction.Wgain),
                    paramStatus
                });

            }
            catch (Exception e)
            {
                MessageBoxTORLERIO.Show(MainWindow.instance, e.Message, (string)Application.Current.FindResource("MsgInitError"), NFOBoxButton.OK, true);
                Close();
            }
        }

        /// <summary>
        /// Opens a dialog
        /// </summary>
        /// <param name="inverter">The inverter to operate with.</param>
        public static void Open(InverterVM inverter)
        {
            if (inverter == null)
            {
                return;
            }
            // Check if there is a dialog
            if (dialogs.ContainsKey(inverter) == false)
            {
                VoltCalibrationDialogVM dialogVM = new VoltCalibrationDialogVM(inverter);
                // A failed constructor has shown its error and read no nodes: nothing is shown.
                if (dialogVM.paramNodes.Count == 0)
                    return;

                // The constructor never assigns dialog, so this branch always runs and registers
                // the view model.
                if (dialogVM.dialog == null)
                {
                    dialogVM.dialog = new VoltCalibrationDialog();
                    dialogs.Add(inverter, dialogVM);
                }

                dialogVM.dialog.DataContext = dialogVM;
                dialogVM.dialog.Show();
            }
            // Check if the dialog is closed
            else
            {
                // A closed WPF window cannot be shown again. A new window is bound to the same
                // view model, so its values and any running worker remain.
                if (dialogs[inverter].dialog.IsClosed)
                {
                    dialogs[inverter].dialog.IsClosed = false;
                    dialogs[inverter].dialog = new VoltCalibrationDialog();
                    dialogs[inverter].dialog.DataContext = dialogs[inverter];
                    dialogs[inverter].dialog.Show();


                }
                // Dialog is not closed so there must be a dialog shown
                else
                {
                    dialogs[inverter].dialog.Focus();
                }
            }
        }
        /// <summary>
        /// Command to close dialog
        /// </summary>
        public RelayCommand CloseCmd { get; private set; }

        /// <summary>
        /// Closes a dialog
        /// </summary>
        private void Close()
        {
            // While a run is active closing asks for confirmation, requests cancellation, then
            // closes the window. When no run is active the window (if there is one yet) closes.
            if (backgroundWorker.IsBusy)
            {
                if (MessageBoxTORLERIO.Show(
                    MainWindow.instance,
                    (string)Application.Current.FindResource("MsgStopCalibration"),
                    (string)Application.Current.FindResource("MsgCalibrationNotStopped"),
                    NFOBoxButton.YesNo, true) == MessageBoxResult.Yes)
                {
                    backgroundWorker.CancelAsync();
                    dialog.Close();
                }
            }
            else
                dialog?.Close();
        }
        /// <summary>
        /// Closes a dialog
        /// </summary>
        /// <param name="inverter">The inverter to operate with.</param>
        public static void Close(InverterVM inverter)
        {
            if (dialogs.ContainsKey(inverter))
            {
                dialogs[inverter].Close();

                // The entry is removed once its window has closed, so the next Open builds a new
                // view model; after No to the prompt the next Open shows the running dialog.
                if (dialogs[inverter].dialog.IsClosed)
                    dialogs.Remove(inverter);
            }
        }

        /// <summary>
        /// Command to start an auto calibration
        /// </summary>
        public RelayCommand StartCmd { get; private set; }
        /// <summary>
        /// Starts or stops the calibration
        /// </summary>
        private void StartStop()
        {
            // IsRunning is set before the worker starts. Cancelling only raises a request, which
            // the loop checks at the top of each pass, up to about 500 ms later.
            if (!IsRunning)
            {
                Start();
            }
            else
            {
                backgroundWorker.CancelAsync();
            }
        }
        /// <summary>
        /// Command that runs function to type in values for AC gain
        /// </summary>
        public RelayCommand EnterACCmd { get; private set; }
        /// <summary>
        /// Enter the AC value
        /// </summary>
        private void EnterAC()
        {
            // Only marks the gain for sending. The worker writes it on its next pass, so nothing
            // is sent unless a run is active.
            paramGain.Modified = true;
        }

        /// <summary>
        /// Command that runs function to type in values for DC offset
        /// </summary>
        public RelayCommand EnterDCCmd { get; private set; }
        /// <summary>
        /// Enter the DC value
        /// </summary>
        private void EnterDC()
        {
            // Only marks the offset for sending. The worker writes it on its next pass while a run
            // is active.
            paramOffset.Modified = true;
        }

        private void Start()
        {
            IsRunning = true;
            ButtonText = (string)Application.Current.FindResource("DiaStop");
            // RunWorkerAsync is called from the UI thread via the command, so ProgressChanged and
            // RunWorkerCompleted are raised on the UI thread.
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The stop command has code 0. The worker calls this after a started run ends.
        /// </summary>
        private void Stop()
        {

            IsRunning = false;
            nfoCom.SendCommand(new Command(0) { Name = "Stop" }, ComPort.Inverter.Inverterinfo);

            ButtonText = (string)Application.Current.FindResource("DiaStart");
            StatusText = (string)Application.Current.FindResource("DiaInactive");

        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // ok records that the start command went out, so the stop command is only sent for a
            // run that was actually started.
            bool error = false;
            int status = 0;
            bool ok = false;
            ParameterNode nSioErr, nStatus;
            try
            {

                nSioErr = ComPort.Inverter.GetParameter(ParameterFunction.SioErr);
                nStatus = ComPort.Inverter.GetParameter(ParameterFunction.Status);
                backgroundWorker.ReportProgress(0, (string)Application.Current.FindResource("DiaStarting"));
                
                
                // These nodes may not exist for every inverter, so each read is skipped when
                // GetParameter returns null.
                if (nSioErr != null)
                {
                    nfoCom.ReadParameters(nSioErr, ComPort.Inverter.Inverterinfo);
                }
                if (nStatus != null)
                {
                    nfoCom.ReadParameters(nStatus, ComPort.Inverter.Inverterinfo);
                }

                nfoCom.SendCommand(new Command(0x601) { Name = "Start calibration" }, ComPort.Inverter.Inverterinfo);
                ok = true;
                // The first status read comes after this pause. If the drive is not yet in state
                // 28 or 42 by then, the loop ends on its first pass.
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                // Logging is marshalled to the UI thread. Invoke blocks the worker until the log
                // calls finish.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ComPort.torlerioComPort.Log((string)Application.Current.FindResource("LogVoltNoStart"), ComPort.Inverter, WelreLor.Globals.LogType.MESSAGE);
                    ComPort.torlerioComPort.Log(ex.Message, ComPort.Inverter, WelreLor.Globals.LogType.ERROR);
                }));
                error = true;
            }
            // The loop ends on cancellation, on a read or write error, or when the status leaves
            // 28 and 42.
            while (!error)
            {
                if (backgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                try
                {
                    UpdateParams();
                    status = (int)paramStatus.RealValue;
                    // Only status 28 or 42 keeps the loop going. e.Cancel is also set when the
                    // drive leaves these states on its own, so RunWorkerCompleted sees Cancelled
                    // in both cases.
                    if (StatusFromInt(status) != "Tuning" && StatusFromInt(status) != "Calibrating")
                    {
                        e.Cancel = true;
                        break;
                    }
                    if (paramOffset.Modified == true)
                    {
                        // TryParse uses the current culture, matching the ToString in the
                        // constructor. For example, "1,5" parses as 1.5 only where the comma is
                        // the decimal separator. Text that does not parse sends nothing and leaves
                        // the pending flag set.
                        if (double.TryParse(dcString, out dc))
                        {
                            paramOffset.RealValue = dc;
                            nfoCom.SetParameter(paramOffset, ComPort.Inverter.Inverterinfo, false);
                            DCPending = false;
                        }
                    }
                    if (paramGain.Modified == true)
                    {
                        if (double.TryParse(acString, out ac))
                        {
                            paramGain.RealValue = ac;
                            nfoCom.SetParameter(paramGain, ComPort.Inverter.Inverterinfo, false);
                            ACPending = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = true;
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        ComPort.torlerioComPort.Log((string)Application.Current.FindResource("LogVoltNoAccess"), ComPort.Inverter, WelreLor.Globals.LogType.MESSAGE);
                        ComPort.torlerioComPort.Log(ex.Message, ComPort.Inverter, WelreLor.Globals.LogType.ERROR);
                    }));
                }
                // Reported on every pass, including the one where an error occurred.
                backgroundWorker.ReportProgress(0, paramStatus.ToString());
                Thread.Sleep(500);// Should give the inverter time to update the parameters
            }
            
            try
            {
                // Runs after any exit from the loop (cancel, error or status change), but only if
                // the start command was sent.
                if (ok)
                {
                    backgroundWorker.ReportProgress(0, (string)Application.Current.FindResource("DiaStopping"));
                    Stop();
                }
            }
            catch (Exception ex)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ComPort.torlerioComPort.Log(ex.Message, ComPort.Inverter, WelreLor.Globals.LogType.MESSAGE);
                }));
            }
            
        }

        /// <summary>
        /// Maps the two status codes that keep a run going; every other value gives "OTHER".
        /// </summary>
        private string StatusFromInt(int val)
        {
            if (val == 28)
            {
                return "Tuning";
            }
            else if (val == 42)
            {
                return "Calibrating";
            }
            else
                return "OTHER";
        }

        /// <summary>
        /// Read failures are ignored, so the values below are whatever the nodes last held.
        /// </summary>
        private void UpdateParams()
        {
            try
            {
                nfoCom.ReadParameters(paramNodes, ComPort.Inverter.Inverterinfo, null, true);
            }
            catch
            {

            }
            // The cast truncates toward zero, so 12.7 becomes 12 and -3.9 becomes -3.
            DCV = (int)ComPort.Inverter.GetParameter(ParameterFunction.Voff).RealValue;
            DCW = (int)ComPort.Inverter.GetParameter(ParameterFunction.Woff).RealValue;
            ACV = (int)ComPort.Inverter.GetParameter(ParameterFunction.Vgain).RealValue;
            ACW = (int)ComPort.Inverter.GetParameter(ParameterFunction.Wgain).RealValue;
        }

        /// <summary>
        /// Runs on the UI thread, so the final UpdateParams does a blocking serial read there.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ButtonText = (string)Application.Current.FindResource("DiaStart");
            StatusText = (string)Application.Current.FindResource("DiaInactive");
            UpdateParams();


            IsRunning = false;

        }

        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressChanged already runs on the UI thread here, so Invoke runs the action
            // directly.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                StatusText = e.UserState != null ? e.UserState.ToString() : "";
            }));
        }

        /// <summary>
        /// Command that runs function when DCOffset has been changed
        /// </summary>
        public RelayCommand DCChangedCmd { get; private set; }
        /// <summary>
        /// DCOffset has been changed and flags that a new value should be entered
        /// </summary>
        private void DCChanged()
        {
            DCPending = true;
        }

        /// <summary>
        /// Command that runs function when AC gain has been changed
        /// </summary>
        public RelayCommand ACChangedCmd { get; private set; }
        /// <summary>
        /// AC gain has been changed and flags that a new value should be entered
        /// </summary>
        private void ACChanged()
        {
            ACPending = true;
        }

        /// <summary>
        /// One-shot: the timer stops itself after the first 1 s tick.
        /// </summary>
        private void WaitTimer_Tick(object sender, EventArgs e)
        {
            CanSend = true;
            waitTimer.Stop();
        }

        /// <summary>
        /// The inverter serial port handled by the dialog.
        /// </summary>
        public InverterVM ComPort
        {
            get
            {
                return inverter;
            }
            set
            {
                inverter = value;
                // Order matters: the Inverter setter replaces inverterInfo, so the port on the
                // next line is set on that replacement object. With a null inverter, that object
                // is the shared WelreLor.Globals.Default.
                Inverter = inverter.Inverter;
                inverterInfo.ComPort = inverter.Port;
                OnPropertyChanged(nameof(DialogTitle));
            }
        }
        /// <summary>
        /// The inverter handled by the dialog.
        /// </summary>
        public TORLERIOSinus Inverter
        {
            set
            {
                if (value == null)
                {
                    inverterInfo = WelreLor.Globals.Default;
                }
                else
                {
                    inverterInfo = value;
                }
            }
        }

        /// <summary>
        /// Gets the title for the dialog
        /// </summary>
        public string DialogTitle
        {
            get
            {
                // The name and the resource text are joined with no separator added.
                return ComPort.Name + (string)Application.Current.FindResource("DiaVoltCalibration");
            }
        }
        /// <summary>
        /// The AC gain value
        /// <para/>Empty if error. 
        /// </summary>
        public string AC
        {
            get
            {
                return acString;
            }
            set
            {
                acString = value;
                OnPropertyChanged(nameof(AC));
            }
        }
        /// <summary>
        /// The DC offset value
        /// <para/>Empty if error. 
        /// </summary>
        public string DC
        {
            get
            {
                return dcString;
            }
            set
            {
                dcString = value;
                OnPropertyChanged(nameof(DC));
            }
        }
        /// <summary>
        /// Should the textbox be enabled for editing?
        /// </summary>
        public bool ACPending
        {
            get
            {
                return acPending;
            }
            set
            {
                acPending = value;
                OnPropertyChanged(nameof(ACPending));
            }
        }
        /// <summary>
        /// Is the voltmeter registered for edit?
        /// </summary>
        public bool DCPending
        {
            get
            {
                return dcPending;
            }
            set
            {
                dcPending = value;
                OnPropertyChanged(nameof(DCPending));
            }
        }
        /// <summary>
        /// The AC correction value
        /// </summary>
        public int CorrectionAC
        {
            get
            {
                return cac;
            }
            set
            {
                cac = value;
                OnPropertyChanged(nameof(CorrectionAC));
            }
        }
        /// <summary>
        /// The DC correction value
        /// </summary>
        public int CorrectionDC
        {
            get
            {
                return cdc;
            }
            set
            {
                cdc = value;
                OnPropertyChanged(nameof(CorrectionDC));
            }
        }
        /// <summary>
        /// The AC value from the inverter
        /// </summary>
        public int ACV
        {
            get
            {
                return acv;
            }
            set
            {
                acv = value;
                OnPropertyChanged(nameof(ACV));
            }
        }

        /// <summary>
        /// The DC value from teh inverter
        /// </summary>
        public int DCV
        {
            get
            {
                return dcv;
            }
            set
            {
                dcv = value;
                OnPropertyChanged(nameof(DCV));
            }
        }
        /// <summary>
        /// The AW value from the inverter
        /// </summary>
        public int ACW
        {
            get
            {
                return acw;
            }
            set
            {
                acw = value;
                OnPropertyChanged(nameof(ACW));
            }
        }

        /// <summary>
        /// The DCW value from the inverter
        /// </summary>
        public int DCW
        {
            get
            {
                return dcw;
            }
            set
            {
                dcw = value;
                OnPropertyChanged(nameof(DCW));
            }
        }
        /// <summary>
        /// The text that is displayed on the start button.
        /// </summary>
        public string ButtonText
        {
            get
            {
                return buttonText;
            }
            set
            {
                buttonText = value;
                OnPropertyChanged(nameof(ButtonText));
            }
        }
        /// <summary>
        /// The text that is used to display status
        /// </summary>
        public string StatusText
        {
            get
            {
                return statusText;
            }
            set
            {
                statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// Is the backgroundworker allowed to send to the inverter
        /// </summary>
        public bool CanSend
        {
            get
            {
                return canSend;
            }
            set
            {
                canSend = value;
                OnPropertyChanged(nameof(CanSend));
            }
        }

        /// <summary>
        /// Is the calibration ongoing?
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return isRunning;
            }
            set
            {
                isRunning = value;
                OnPropertyChanged(nameof(IsRunning));
            }
        }
    }
}
