/*
 * Connects the application's stored user settings with the shared values in Globals that the rest
 * of the program reads, and exposes part of them as bindable properties for a settings view.
 * LoadSettings copies stored values into Globals, and the Save methods copy Globals back into
 * Settings.Default and persist them. Most property setters write Globals, notify the view, and
 * then report whether the new value differs from the stored one. The names of differing settings
 * collect in changedSettings, and SettingsChanged mirrors whether that list is non-empty.
 * AskForSave uses that flag to either save the edits or roll them back by reloading.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelreLor;
using SinusManager.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using static WelreLor.Globals;

namespace SinusManager.ViewModel
{
    /// <summary>
    /// Derives from ObservableObject so the OnPropertyChanged calls notify bindings. Most state
    /// lives in Globals and Settings.Default rather than in instance fields, so separate instances
    /// read and write the same values.
    /// </summary>
    public class SettingsVM : ObservableObject
    {
        /// <summary>
        /// Fixed choices for the COP type combo box; LoadSettings passes the stored CopType string
        /// to CopTypes.Select against this list.
        /// </summary>
        private static List<string> copTypesOptions = new List<string> { "AT89C51RE2", "P89C669", "SiLogC8051F581" };
        /// <summary>
        /// Static, so every SettingsVM shares one model; each constructor call replaces it with a
        /// fresh one built from copTypesOptions.
        /// </summary>
        public static ComboBoxVM<string> copTypes;

        /// <summary>
        /// Shared across instances like copTypes and replaced on each construction.
        /// </summary>
        public static ComboBoxVM<LogAlertType> logAlertLevels;
        /// <summary>
        /// The three alert levels offered in the combo box; SaveSettings stores the chosen one by
        /// its enum name.
        /// </summary>
        private static List<LogAlertType> logAlertOptions = new List<LogAlertType> { LogAlertType.Warnings, LogAlertType.Errors, LogAlertType.Never };


        /// <summary>
        /// Backing field for SettingsChanged; it is kept true exactly while changedSettings has
        /// entries.
        /// </summary>
        private bool settingsChanged = false;
        /// <summary>
        /// Names of settings whose edited value differs from Settings.Default, maintained by
        /// SettingChanged; a name is added only when absent, so it appears at most once.
        /// </summary>
        List<string> changedSettings = new List<string>();

        /// <summary>
        /// The two Changed commands are the only path by which a combo box choice reaches Globals,
        /// because ComboBoxVM.Value is read only inside CopTypeChanged and LogAlertLevelChanged.
        /// </summary>
        public SettingsVM()
        {
            CopTypes = new ComboBoxVM<string>(copTypesOptions);
            LogAlertLevels = new ComboBoxVM<LogAlertType>(logAlertOptions);
            CopTypeChangedCmd = new RelayCommand(() => CopTypeChanged());
            SaveSettingsCmd = new RelayCommand(() => SaveSettings());
            LogAlertLevelChangedCmd = new RelayCommand(() => LogAlertLevelChanged());
        }
        /// <summary>
        /// Copies persisted values into Globals, brings the combo boxes in line, and clears the
        /// change list, because Globals and Settings.Default agree afterwards. AskForSave also
        /// calls it to roll back edits.
        /// </summary>
        public void LoadSettings()
        {
            Globals.LastCreatedVersion = Settings.Default.LastCreatedVersion;
            // Parameters
            Globals.ShowHiddenParameters= Settings.Default.ShowHiddenParameters;
            Globals.EnableFactoryFunctions = Settings.Default.EnableFactoryFunctions;

            // Communication
            Globals.ContinueOnError = Settings.Default.ContinueOnError;
            Globals.RefreshStatus = Settings.Default.RefreshStatus;
            Globals.TimeOut = Settings.Default.TimeOut;
            Globals.Retries = Settings.Default.Retries;
            Globals.ScanInterval = Settings.Default.ScanInterval;
            Globals.AutoRefresh = Settings.Default.AutoRefresh;
            Globals.RefreshRate = Settings.Default.RefreshRate;
            Globals.StatusRefreshRate = Settings.Default.StatusRefreshRate;
            Globals.ComBaudRate = Settings.Default.IdentifyBaudRate;
            Globals.ComDataBits = Settings.Default.IdentifyDataBits;
            Globals.ComParity = Settings.Default.IdentifyParity;
            Globals.ComStopBits = Settings.Default.IdentifyStopBits;
            Globals.Protocol = Settings.Default.Protocol;
            Globals.ComPort = Settings.Default.ComPort;
            Globals.InverterID = Settings.Default.InverterID;

            // App
            Globals.ShowQuickGuide = Settings.Default.ShowQuickGuide;
            // This only maximizes; a stored false leaves the current window state as it is.
            if (Settings.Default.WindowMaximized)
                MainWindow.instance.WindowState = WindowState.Maximized;
            // Cop
            Globals.CopSendExtra = Settings.Default.CopSendExtra;
            Globals.CopVerifyData = Settings.Default.CopVerifyData;
            Globals.CopType = Settings.Default.CopType;
            Globals.IdentifyStart = Settings.Default.IdentifyStart;
            Globals.IdentifyStop = Settings.Default.IdentifyStop;
            Globals.CopFile = Settings.Default.CopFile;
            // When no COP file is stored, or the stored path no longer exists, fall back to a .hex
            // file in the hex/cop folder under the application's base directory.
            if (string.IsNullOrEmpty(Globals.CopFile) || !File.Exists(Globals.CopFile))
            {
                var files = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hex" + Path.DirectorySeparatorChar + "cop"));
                // Every matching file overwrites the previous assignment, so the last .hex in
                // GetFiles order wins. The extension test is case-sensitive, so a file ending in
                // .HEX is skipped, and a folder with no match leaves the stored value in place.
                foreach (var file in files)
                {
                    var fi = new FileInfo(file);
                    if (fi.Extension.Equals(".hex"))
                    {
                        try
                        {
                            Globals.CopFile = fi.FullName;
                        }
                        catch { }
                    }
                }
            }
            Globals.DSPFile = Settings.Default.DSPFile;
            // Same fallback as for the COP file, here searching hex/dsp.
            if (string.IsNullOrEmpty(Globals.DSPFile) || !File.Exists(Globals.DSPFile))
            {
                var files = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hex" + Path.DirectorySeparatorChar + "dsp"));
                foreach (var file in files)
                {
                    var fi = new FileInfo(file);
                    if (fi.Extension.Equals(".hex"))
                    {
                        try
                        {
                            Globals.DSPFile = fi.FullName;
                        }
                        catch { }
                    }
                }
            }
            Globals.OptimalCopFile = Settings.Default.OptimalCopFile;
            // Same fallback again, here searching hex/optimal.
            if (string.IsNullOrEmpty(Globals.OptimalCopFile) || !File.Exists(Globals.OptimalCopFile))
            {
                var files = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hex" + Path.DirectorySeparatorChar + "optimal"));
                foreach (var file in files)
                {
                    var fi = new FileInfo(file);
                    if (fi.Extension.Equals(".hex"))
                    {
                        try
                        {
                            Globals.OptimalCopFile = fi.FullName;
                        }
                        catch { }
                    }
                }
            }
            Globals.UseSerialName = Settings.Default.UseSerialName;
            Globals.KeepParamGroup = Settings.Default.KeepParamGroup;
            LogAlertType logLevel = LogAlertType.Warnings;
            // The level is stored as the enum's name (SaveSettings writes it with ToString), so it
            // is parsed back into LogAlertType here.
            Enum.TryParse<LogAlertType>(Settings.Default.LogAlertLevel, out logLevel);
            Globals.LogAlertLevel = logLevel;
            Globals.SaveCompatibility = Settings.Default.SaveCompatibility;

            Globals.FwUpdateOverAdi = Settings.Default.FwUpdateOverAdi;
            Globals.SmartJob = Settings.Default.SmartJob;
            Globals.SmartUseDefault = Settings.Default.SmartUseDefault;
            Globals.SmartRepeat = Settings.Default.SmartRepeat;

            Globals.KeepLogInfront = Settings.Default.KeepLogInfront;
            Globals.HideReadWrite = Settings.Default.HideReadWrite;
            Globals.LogClearBeforeStart = Settings.Default.LogClearBeforeStart;
            Globals.ShowExceptions = Settings.Default.ShowExceptions;
            Globals.LogPrintAmount = Settings.Default.LogPrintAmount;

            Globals.MonitorLength = Settings.Default.MonitorLength;
            Globals.MonitorRefreshRate = Settings.Default.MonitorRefreshRate;
            Globals.MonitorZoomX = Settings.Default.MonitorZoomX;
            Globals.MonitorZoomY = Settings.Default.MonitorZoomY;

            Globals.Protocol = Settings.Default.Protocol;

            // Selects the combo box entries that match the loaded values, then notifies the
            // bindings so the view shows them.
            CopTypes.Select(Globals.CopType);
            LogAlertLevels.Select(Globals.LogAlertLevel);
            OnPropertyChanged("CopTypes");
            OnPropertyChanged("LogAlertLevels");

            // Globals now equals the stored values, so no edit is pending.
            ClearChangedSettings();
        }
        /// <summary>
        /// Restores the main window's bounds and copies the stored placement of the print, graph,
        /// custom command and log dialogs into Globals, where those dialogs read it. It is separate
        /// from LoadSettings, so it can run at a different point.
        /// </summary>
        public void LoadWindowSettings()
        {
            // The stored bounds are applied unless the location is (0,0) and the size is exactly
            // 300 by 300. For example, location (0,0) with size 800 by 600 is applied, because the
            // width check differs.
            if (Settings.Default.WindowLocation.X != 0 || Settings.Default.WindowLocation.Y != 0 || Settings.Default.WindowSize.Width != 300 || Settings.Default.WindowSize.Height != 300)
            {
                MainWindow.instance.Location = Settings.Default.WindowLocation;
                MainWindow.instance.Size = Settings.Default.WindowSize;
            }
            WelreLor.Globals.PrintDialogPoint = Settings.Default.PrintDialogPoint;
            WelreLor.Globals.PrintDialogSize = Settings.Default.PrintDialogSize;
            WelreLor.Globals.GraphDialogPoint = Settings.Default.GraphDialogPoint;
            WelreLor.Globals.GraphDialogSize = Settings.Default.GraphDialogSize;
            WelreLor.Globals.CustomCommandDialogSize = Settings.Default.CustomCommandDialogSize;
            WelreLor.Globals.CustomCommandDialogPoint = Settings.Default.CustomCommandDialogPoint;
            WelreLor.Globals.LogDialogSize = Settings.Default.LogDialogSize;
            WelreLor.Globals.LogDialogPoint = Settings.Default.LogDialogPoint;
        }
        /// <summary>
        /// Writes the settings-page values and several related options from Globals into
        /// Settings.Default and persists them. It then clears the change list, since stored and
        /// current values now agree.
        /// </summary>
        public void SaveSettings()
        {
            Settings.Default.CopSendExtra = Globals.CopSendExtra;
            Settings.Default.CopVerifyData = Globals.CopVerifyData;
            Settings.Default.CopType = Globals.CopType;
            Settings.Default.IdentifyStart = Globals.IdentifyStart;
            Settings.Default.IdentifyStop = Globals.IdentifyStop;
            Settings.Default.LogClearBeforeStart = Globals.LogClearBeforeStart;
            Settings.Default.ShowHiddenParameters = Globals.ShowHiddenParameters;
            Settings.Default.EnableFactoryFunctions = Globals.EnableFactoryFunctions;

            Settings.Default.ContinueOnError = Globals.ContinueOnError;
            Settings.Default.RefreshStatus = Globals.RefreshStatus;
            Settings.Default.TimeOut = Globals.TimeOut;
            Settings.Default.ScanInterval = Globals.ScanInterval;
            Settings.Default.RefreshRate = Globals.RefreshRate;
            Settings.Default.AutoRefresh = Globals.AutoRefresh;
            Settings.Default.Retries = Globals.Retries;
            Settings.Default.StatusRefreshRate = Globals.StatusRefreshRate;
            Settings.Default.ShowQuickGuide = Globals.ShowQuickGuide;
            Settings.Default.IdentifyBaudRate = Globals.ComBaudRate;
            Settings.Default.IdentifyDataBits = Globals.ComDataBits;
            Settings.Default.IdentifyParity = Globals.ComParity;
            Settings.Default.IdentifyStopBits = Globals.ComStopBits;
            Settings.Default.Protocol = Globals.Protocol;
            Settings.Default.ComPort = Globals.ComPort;
            Settings.Default.InverterID = Globals.InverterID;
            Settings.Default.SmartRepeat = Globals.SmartRepeat;
            Settings.Default.SmartUseDefault = Globals.SmartUseDefault;

            Settings.Default.FwUpdateOverAdi = Globals.FwUpdateOverAdi;
            // Stored as a string; LoadSettings parses it and LogAlertLevelChanged compares against
            // this same name form.
            Settings.Default.LogAlertLevel = Globals.LogAlertLevel.ToString();
            Settings.Default.KeepParamGroup = Globals.KeepParamGroup;
            Settings.Default.UseSerialName = Globals.UseSerialName;
            Settings.Default.SaveCompatibility = Globals.SaveCompatibility;
            Settings.Default.LastCreatedVersion = Globals.LastCreatedVersion;


            // Settings.Default.Save writes all user-scoped values, including any set earlier by
            // the other Save methods.
            Settings.Default.Save();
            ClearChangedSettings();
        }
        /// <summary>
        /// Persists the main window's normal-state bounds and whether it is maximized, then saves
        /// immediately and independently of SaveSettings.
        /// </summary>
        public void SaveWindowSettings()
        {
            // In the normal state the live location and size are the bounds to keep.
            if (MainWindow.instance.WindowState == WindowState.Normal)
            {
                Settings.Default.WindowLocation = MainWindow.instance.Location;
                Settings.Default.WindowSize = MainWindow.instance.Size;
            }
            else
            {
                // When the window is maximized or minimized, RestoreBounds holds the bounds it
                // returns to, so a later start does not reopen at full-screen or minimized size.
                Settings.Default.WindowSize = MainWindow.instance.RestoreBounds.Size;
                Settings.Default.WindowLocation = MainWindow.instance.RestoreBounds.Location;
            }
            // A minimized window counts as not maximized, so LoadSettings leaves its state alone
            // next time.
            Settings.Default.WindowMaximized = MainWindow.instance.WindowState == WindowState.Maximized;
            Settings.Default.Save();
        }
        /// <summary>
        /// Persists the monitor settings and graph dialog placement held in Globals. Each of these
        /// small Save methods calls Settings.Default.Save itself, so it works on its own.
        /// </summary>
        public void SaveGraphWindowSettings()
        {
            Settings.Default.MonitorLength = Globals.MonitorLength;
            Settings.Default.MonitorRefreshRate = Globals.MonitorRefreshRate;
            Settings.Default.MonitorZoomX = Globals.MonitorZoomX;
            Settings.Default.MonitorZoomY = Globals.MonitorZoomY;
            Settings.Default.GraphDialogPoint = Globals.GraphDialogPoint;
            Settings.Default.GraphDialogSize = Globals.GraphDialogSize;
            Settings.Default.Save();
        }
        /// <summary>
        /// Persists only the custom command dialog's size and position.
        /// </summary>
        public void SaveCustomCommandWindowSettings()
        {
            Settings.Default.CustomCommandDialogSize = Globals.CustomCommandDialogSize;
            Settings.Default.CustomCommandDialogPoint = Globals.CustomCommandDialogPoint;
            Settings.Default.Save();
        }
        /// <summary>
        /// Besides the dialog placement, stores the log options, including LogClearBeforeStart,
        /// which SaveSettings writes as well.
        /// </summary>
        public void SaveLogWindowSettings()
        {
            Settings.Default.LogDialogSize = Globals.LogDialogSize;
            Settings.Default.LogDialogPoint = Globals.LogDialogPoint;
            Settings.Default.LogClearBeforeStart = Globals.LogClearBeforeStart;
            Settings.Default.KeepLogInfront = Globals.KeepLogInfront;
            Settings.Default.HideReadWrite = Globals.HideReadWrite;
            Settings.Default.ShowExceptions = Globals.ShowExceptions;
            Settings.Default.Save();
        }
        /// <summary>
        /// Persists only the print dialog's size and position.
        /// </summary>
        public void SavePrintWindowSettings()
        {
            Settings.Default.PrintDialogSize = Globals.PrintDialogSize;
            Settings.Default.PrintDialogPoint = Globals.PrintDialogPoint;
            Settings.Default.Save();
        }

        /// <summary>
        /// Does nothing when no tracked setting differs from its stored value. Otherwise it asks
        /// the user with resource-based text: Yes persists the edits, and any other answer reloads
        /// the stored values into Globals. Both branches end by clearing the change list, so
        /// SettingsChanged is false afterwards.
        /// </summary>
        public void AskForSave()
        {
            if (SettingsChanged)
            {
                if (View.MessageBoxTORLERIO.Show((string)Application.Current.FindResource("DiaWantToSave"),
                    (string)Application.Current.FindResource("DiaSaveSettings"),
                    View.NFOBoxButton.YesNo, true) == MessageBoxResult.Yes)
                {
                    SaveSettings();
                }
                else
                {
                    LoadSettings();
                    // LoadSettings only notifies the two combo box properties, so Refresh
                    // re-raises the plain property bindings, using the SettingsVM held by
                    // MainViewModel.
                    MainViewModel.instance.SettingsVM.Refresh();
                }
            }
        }

        #region Private_functions
        /// <summary>
        /// Records whether setting now differs from its stored value. For example, with RefreshRate
        /// stored as 500, setting 1000 adds "RefreshRate" and sets SettingsChanged to true. Setting
        /// it back to 500 removes the name, and with no other entries SettingsChanged becomes
        /// false.
        /// </summary>
        private void SettingChanged(string setting, bool changed)
        {
            // While the app is on the main page, an AutoRefresh toggle is saved at once instead of
            // tracked, so it does not raise the save prompt.
            if (setting == "AutoRefresh" && MainViewModel.instance.AppState == AppState.MAINPAGE)
            {
                Settings.Default.AutoRefresh = Globals.AutoRefresh;
                Settings.Default.Save();
                return;
            }
            if (changedSettings.Contains(setting) && !changed)
            {
                changedSettings.Remove(setting);
            }
            else if (!changedSettings.Contains(setting) & changed)
            {
                changedSettings.Add(setting);
            }
            // Recomputed on each call, so the flag follows the list after every add or remove.
            if (changedSettings.Count > 0)
            {
                SettingsChanged = true;
            }
            else
            {
                SettingsChanged = false;
            }
        }
        /// <summary>
        /// Used after a load or save, when current and stored values agree.
        /// </summary>
        private void ClearChangedSettings()
        {
            changedSettings.Clear();
            SettingsChanged = false;
        }
        /// <summary>
        /// Raises change notifications so the view re-reads values that changed behind it, as after
        /// LoadSettings. The names are plain strings and must match property names exactly for the
        /// bindings to update.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged("AutoRefresh");
            OnPropertyChanged("RefreshRate");
            OnPropertyChanged("ErrorRetries");
            OnPropertyChanged("ErrorTimeOut");
            OnPropertyChanged("ContinueOnError");
            OnPropertyChanged("IdentifyStart");
            OnPropertyChanged("IdentifyStop");
            OnPropertyChanged("UseSerialName");
            OnPropertyChanged("ShowHiddenParameters");
            OnPropertyChanged("EnableFactoryFunctions");
            OnPropertyChanged("ScanInterval");
            OnPropertyChanged("MonitorRefreshRate");
            OnPropertyChanged("MonitorLength");
            OnPropertyChanged("AppVersion");
            OnPropertyChanged("StatusRefreshRate");
            OnPropertyChanged("RefreshStatus");
            OnPropertyChanged("CopVerifyData");
            OnPropertyChanged("CopSendExtra");
            OnPropertyChanged("KeepParamGroup");
            OnPropertyChanged("SaveCompatibility");
        }
        #endregion

        #region Properties
        /// <summary>
        /// Every setter below follows the same order: write the backing value, notify the view,
        /// then report to SettingChanged whether the value differs from Settings.Default. This one
        /// reads and writes ComPortManager rather than Globals directly.
        /// </summary>
        public bool AutoRefresh
        {
            get
            {
                return ComPortManager.AutoRefresh;
            }
            set
            {
                ComPortManager.AutoRefresh = value;
                OnPropertyChanged("AutoRefresh");
                SettingChanged("AutoRefresh", Globals.AutoRefresh != Settings.Default.AutoRefresh);
            }
        }
        /// <summary>
        /// Also backed by ComPortManager; the change check reads Globals.RefreshRate.
        /// </summary>
        public int RefreshRate
        {
            get
            {
                return ComPortManager.RefreshRate;
            }
            set
            {
                ComPortManager.RefreshRate = value;
                OnPropertyChanged("RefreshRate");
                SettingChanged("RefreshRate", Globals.RefreshRate != Settings.Default.RefreshRate);
            }
        }
        /// <summary>
        /// Exposes Globals.Retries, reached through the using static import, under another name;
        /// the change list records it as ErrorRetries.
        /// </summary>
        public int ErrorRetries
        {
            get
            {
                return Retries;
            }
            set
            {
                Retries = value;
                OnPropertyChanged("ErrorRetries");
                SettingChanged("ErrorRetries", Retries != Settings.Default.Retries);
            }
        }

        /// <summary>
        /// Exposes Globals.TimeOut the same way, tracked as ErrorTimeOut.
        /// </summary>
        public int ErrorTimeOut
        {
            get
            {
                return TimeOut;
            }
            set
            {
                TimeOut = value;
                OnPropertyChanged("ErrorTimeOut");
                SettingChanged("ErrorTimeOut", TimeOut != Settings.Default.TimeOut);
            }
        }
        public int ScanInterval
        {
            get
            {
                return Globals.ScanInterval;
            }
            set
            {
                Globals.ScanInterval = value;
                OnPropertyChanged("ScanInterval");
                SettingChanged("ScanInterval", Globals.ScanInterval != Settings.Default.ScanInterval);
            }
        }
        public int StatusRefreshRate
        {
            get
            {
                return Globals.StatusRefreshRate;
            }
            set
            {
                Globals.StatusRefreshRate = value;
                OnPropertyChanged("StatusRefreshRate");
                SettingChanged("StatusRefreshRate", Globals.StatusRefreshRate != Settings.Default.StatusRefreshRate);
            }
        }
        public bool ContinueOnError
        {
            get
            {
                return Globals.ContinueOnError;
            }
            set
            {
                Globals.ContinueOnError = value;
                OnPropertyChanged("ContinueOnError");
                SettingChanged("ContinueOnError", Globals.ContinueOnError != Settings.Default.ContinueOnError);
            }
        }
        public bool RefreshStatus
        {
            get
            {
                return Globals.RefreshStatus;
            }
            set
            {
                Globals.RefreshStatus = value;
                OnPropertyChanged("RefreshStatus");
                SettingChanged("RefreshStatus", Globals.RefreshStatus != Settings.Default.RefreshStatus);
            }
        }

        /// <summary>
        /// SaveGraphWindowSettings also persists this value, so it can be stored outside
        /// SaveSettings.
        /// </summary>
        public int MonitorRefreshRate
        {
            get
            {
                return Globals.MonitorRefreshRate;
            }
            set
            {
                Globals.MonitorRefreshRate = value;
                OnPropertyChanged("MonitorRefreshRate");
                SettingChanged("MonitorRefreshRate", Globals.MonitorRefreshRate != Settings.Default.MonitorRefreshRate);
            }
        }
        public int MonitorLength
        {
            get
            {
                return Globals.MonitorLength;
            }
            set
            {
                Globals.MonitorLength = value;
                OnPropertyChanged("MonitorLength");
                SettingChanged("MonitorLength", Globals.MonitorLength != Settings.Default.MonitorLength);
            }
        }
        
        /// <summary>
        /// Its stored counterpart is written by SaveSettings along with IdentifyStop.
        /// </summary>
        public int IdentifyStart
        {
            get
            {
                return Globals.IdentifyStart;
            }
            set
            {
                Globals.IdentifyStart = value;
                OnPropertyChanged("IdentifyStart");
                SettingChanged("IdentifyStart", Globals.IdentifyStart != Settings.Default.IdentifyStart);
            }
        }
        public int IdentifyStop
        {
            get
            {
                return Globals.IdentifyStop;
            }
            set
            {
                Globals.IdentifyStop = value;
                OnPropertyChanged("IdentifyStop");
                SettingChanged("IdentifyStop", Globals.IdentifyStop != Settings.Default.IdentifyStop);
            }
        }
        public bool UseSerialName
        {
            get
            {
                return Globals.UseSerialName;
            }
            set
            {
                Globals.UseSerialName = value;
                OnPropertyChanged("UseSerialName");
                SettingChanged("UseSerialName", Globals.UseSerialName != Settings.Default.UseSerialName);
            }
        }
        public bool KeepParamGroup
        {
            get
            {
                return Globals.KeepParamGroup;
            }
            set
            {
                Globals.KeepParamGroup = value;
                OnPropertyChanged("KeepParamGroup");
                SettingChanged("KeepParamGroup", Globals.KeepParamGroup != Settings.Default.KeepParamGroup);
            }
        }
        public bool ShowHiddenParameters
        {
            get
            {
                return Globals.ShowHiddenParameters;
            }
            set
            {
                Globals.ShowHiddenParameters = value;
                OnPropertyChanged("ShowHiddenParameters");
                SettingChanged("ShowHiddenParameters", Globals.ShowHiddenParameters != Settings.Default.ShowHiddenParameters);
            }
        }
        public bool EnableFactoryFunctions
        {
            get
            {
                return Globals.EnableFactoryFunctions;
            }
            set
            {
                Globals.EnableFactoryFunctions = value;
                OnPropertyChanged("EnableFactoryFunctions");
                SettingChanged("EnableFactoryFunctions", Globals.EnableFactoryFunctions != Settings.Default.EnableFactoryFunctions);
            }
        }

        /// <summary>
        /// Wraps the static copTypes, so assigning through any instance replaces the model for all
        /// of them.
        /// </summary>
        public ComboBoxVM<string> CopTypes
        {
            get { return copTypes; }
            set
            {
                copTypes = value;
                OnPropertyChanged("CopTypes");
            }
        }
        public RelayCommand CopTypeChangedCmd { get; private set; }
        public RelayCommand LogAlertLevelChangedCmd { get; private set; }

        public RelayCommand SaveSettingsCmd { get; private set; }

        /// <summary>
        /// Copies the combo box selection into Globals and tracks it under the name CopTypes, which
        /// is separate from any other name in the list.
        /// </summary>
        private void CopTypeChanged()
        {
            Globals.CopType = CopTypes.Value;
            SettingChanged("CopTypes", Globals.CopType != Settings.Default.CopType);
        }

        /// <summary>
        /// Wraps the static logAlertLevels, shared across instances like CopTypes.
        /// </summary>
        public ComboBoxVM<LogAlertType> LogAlertLevels
        {
            get { return logAlertLevels; }
            set
            {
                logAlertLevels = value;
                OnPropertyChanged("LogAlertLevels");
            }
        }
        /// <summary>
        /// Compares as strings because the stored value is the enum's name. For example, selecting
        /// Errors while "Errors" is stored counts as unchanged and removes any pending entry.
        /// </summary>
        private void LogAlertLevelChanged()
        {
            Globals.LogAlertLevel = LogAlertLevels.Value;
            SettingChanged("LogAlertLevels", Globals.LogAlertLevel.ToString() != Settings.Default.LogAlertLevel);
        }

        public bool CopVerifyData {
            get
            {
                return Globals.CopVerifyData;
            }
            set
            {
                Globals.CopVerifyData = value;
                OnPropertyChanged("CopVerifyData");
                SettingChanged("CopVerifyData", Globals.CopVerifyData != Settings.Default.CopVerifyData);
            }
        }
        /// <summary>
        /// Same pattern as CopVerifyData, written on one line.
        /// </summary>
        public bool CopSendExtra { get { return Globals.CopSendExtra; } set { Globals.CopSendExtra = value; OnPropertyChanged("CopSendExtra"); SettingChanged("CopSendExtra", Globals.CopSendExtra != Settings.Default.CopSendExtra); } }
        public bool SaveCompatibility
        {
            get
            {
                return Globals.SaveCompatibility;
            }
            set
            {
                Globals.SaveCompatibility = value;
                OnPropertyChanged("SaveCompatibility");
                SettingChanged("SaveCompatibility", Globals.SaveCompatibility != Settings.Default.SaveCompatibility);
            }
        }

        /// <summary>
        /// The setter raises a notification on every assignment, even when the value does not
        /// change; SettingChanged and ClearChangedSettings are its writers.
        /// </summary>
        public bool SettingsChanged
        {
            get
            {
                return settingsChanged;
            }
            set
            {
                settingsChanged = value;
                OnPropertyChanged("SettingsChanged");
            }
        }
        #endregion
    }
}
