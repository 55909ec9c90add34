/*
 * Keeps the log of one port. Create builds at most one instance per torlerio port, registers it in
 * ComPortManager.LogDialogs and subscribes Log to the port's LogEvent. Each log event becomes a
 * LogEntry, tagged with the inverter's connection details and appended on the UI thread; depending
 * on the alert level, it may also open the window. The window is created on first need and reused
 * while it stays open. Checkbox properties write through to Globals, so their values carry over to
 * dialogs created later.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelreLor;
using ZalroRio;
using SinusManager.Model;
using SinusManager.Resources;
using SinusManager.View;
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace SinusManager.ViewModel
{
    public class LogDialogVM : ObservableObject
    {
        /// <summary>
        /// Cap on kept entries. Once it is exceeded the oldest entry is dropped, so the list holds
        /// at most 100000.
        /// </summary>
        const int MAXLOGS = 100000;

        /// <summary>
        /// Connection details attached to new entries. The object is replaced only when one of
        /// these details changes, so consecutive entries from the same inverter share one object.
        /// </summary>
        InverterInfoLog inverterInfoLog;

        public ObservableCollection<LogEntry> LogEntries { get; set; }
        /// <summary>
        /// Shared placeholder for events that carry no inverter.
        /// </summary>
        InverterInfoLog emptyInfoLog = new InverterInfoLog();

        public LogDialogVM()
        {
            LogEntries = new ObservableCollection<LogEntry>();
            ClearLogCmd = new RelayCommand(() => ClearLog());
            PrintLogCmd = new RelayCommand(() => PrintLog());
            ToggleTimeHeaderCmd = new RelayCommand(() => ToggleTimeHeader());
            // Read from Globals. autoClearLog is set on the field, while the other two pass
            // through setters that write the same value back.
            autoClearLog = Globals.LogClearBeforeStart;
            ShowExceptions = Globals.ShowExceptions;
            HideReadWrite = Globals.HideReadWrite;
        }

        public static LogDialogVM Create(ComPortVM comPort)
        {
            if(comPort != null)
            {
                // A null port, or a second Create for the same port, returns null.
                if (!ComPortManager.LogDialogs.ContainsKey(comPort.torlerioComPort))
                {
                    LogDialogVM logDialog = new LogDialogVM();
                    logDialog.ComPort = comPort;
                    // The subscription lets the port reach this instance for as long as the
                    // handler stays attached.
                    comPort.torlerioComPort.LogEvent += logDialog.Log;
                    ComPortManager.LogDialogs.Add(comPort.torlerioComPort, logDialog);
                    logDialog.Title = (string)Application.Current.FindResource("DiaLogfor") + comPort.Port;
                    return logDialog;
                }
            }
            return null;
        }

        public void Log(object sender, EventArgs eventArgs)
        {
            if (eventArgs is TORLERIOComPort.LogEventArgs args)
            {
                IInverterInfo newInfo = args.Inverter;
                if(newInfo != null)
                {
                    if( inverterInfoLog.inverterID != newInfo.InverterID ||
                        inverterInfoLog.baudRate != newInfo.ComBaudRate ||
                        inverterInfoLog.dataBits != newInfo.ComDataBits ||
                        inverterInfoLog.parity != newInfo.ComParity ||
                        inverterInfoLog.protocol != newInfo.Protocol ||
                        inverterInfoLog.stopBits != newInfo.ComStopBits)
                    {
                        inverterInfoLog = new InverterInfoLog(newInfo);
                    }

                }
                else
                {
                    inverterInfoLog = emptyInfoLog;
                }

                // The collection is bound to the window, so it is changed on the UI thread; Invoke
                // waits until the change is done.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LogEntry entry = new LogEntry(inverterInfoLog, args.Str, args.logType);

                    // Never suppresses opening. At any other level errors open the window, and
                    // exceptions open it only at Warnings.
                    if (Globals.LogAlertLevel != Globals.LogAlertType.Never)
                    {
                        if (args.logType == Globals.LogType.ERROR)
                        { 
                            Open();
                        }
                        else if (args.logType == Globals.LogType.EXCEPTION && Globals.LogAlertLevel == Globals.LogAlertType.Warnings)
                        {
                            Open();
                        }
                    }

                    // Clearing happens before the add, so the entry that asked for it becomes the
                    // first entry of the new log.
                    if (args.ClearLog)
                        ClearLog();

                    LogEntries.Add(entry);
                    if (dialog != null)
                        dialog.ScrollChanged();

                    // With 100000 entries, adding one gives 100001, and the first entry is then
                    // removed.
                    if (LogEntries.Count > MAXLOGS)
                    {
                        LogEntries.RemoveAt(0);
                    }
                });
            }
        }


        public void Open()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A closed window is replaced by a new one; an open window is only focused.
                if (dialog == null || dialog.IsClosed)
                {
                    dialog = new LogDialog();
                    dialog.Owner = MainWindow.instance;
                    dialog.DataContext = this;
                    dialog.Show();
                    dialog.Topmost = Globals.KeepLogInfront;
                    // Owner is set only while showing and then removed, so the log window is no
                    // longer tied to the main window afterwards.
                    dialog.Owner = null;
                    // Set after the dialog exists, because the setter writes dialog.Topmost.
                    KeepInfront = Globals.KeepLogInfront;
                }
                else
                {
                    dialog.Focus();
                }
            });
        }

        public RelayCommand PrintLogCmd { get; private set; }

        void PrintLog()
        {
            LogPrintDialogVM.Open(this);
        }

        public RelayCommand ClearLogCmd { get; private set; }

        void ClearLog()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LogEntries.Clear();
            });
        }

        public RelayCommand ToggleTimeHeaderCmd { get; private set; }

        void ToggleTimeHeader()
        {
            HideTime = !HideTime;
            // Raised with null arguments after the flag flips, so handlers read HideTime to get
            // the new state.
            ToggleTimeHeaderEvent?.Invoke(this,null);
        }

        event EventHandler toggleTimeHeaderEvent;

        public EventHandler ToggleTimeHeaderEvent
        {
            get { return toggleTimeHeaderEvent; }
            set
            {
                toggleTimeHeaderEvent = value;
            }
        }

        string title;
        bool autoClearLog;
        bool keepInfront;
        bool hideReadWrite;
        bool showExceptions;
        bool isMouseOver;
        bool hideTime;

        LogDialog dialog;

        public string Title
        { 
            get
            {
                return title;
            }
            set
            {
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool AutoClearLog
        {
            get
            {
                return autoClearLog;
            }
            set
            {
                autoClearLog = value;
                OnPropertyChanged(nameof(AutoClearLog));
                // Written through to Globals, so later dialogs start with this choice.
                Globals.LogClearBeforeStart = autoClearLog;
            }
        }

        public bool KeepInfront
        {
            get
            {
                return keepInfront;
            }
            set
            {
                keepInfront = value;
                OnPropertyChanged(nameof(KeepInfront));
                Globals.KeepLogInfront = keepInfront;
                // Needs an existing dialog; Open sets this property only after creating one.
                dialog.Topmost = keepInfront;
            }
        }

        public bool HideReadWrite
        {
            get
            {
                return hideReadWrite;
            }
            set
            {
                hideReadWrite = value;
                OnPropertyChanged(nameof(HideReadWrite));
                Globals.HideReadWrite = hideReadWrite;
            }
        }

        public bool ShowExceptions
        {
            get
            {
                return showExceptions;
            }
            set
            {
                showExceptions = value;
                OnPropertyChanged(nameof(ShowExceptions));
                Globals.ShowExceptions = showExceptions;
            }
        }

        public bool IsMouseOver
        {
            get
            {
                return isMouseOver;
            }
            set
            {
                isMouseOver = value;
                OnPropertyChanged(nameof(IsMouseOver));
            }
        }

        public bool HideTime
        {
            get
            {
                return hideTime;
            }
            set
            {
                hideTime = value;
                OnPropertyChanged(nameof(HideTime));
            }
        }

        public ColorPalette ColorPalette
        {
            get
            {
                // Looked up from the application resources on every read.
                return (ColorPalette)Application.Current.FindResource("MilkyGPalette");
            }
        }

        /// <summary>
        /// can be null
        /// </summary>
        public ComPortVM ComPort { get; set; }
    }
}
