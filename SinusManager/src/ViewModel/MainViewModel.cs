/*
 * Holds the main window's state. It provides commands to open new or existing inverter files,
 * close the quick guide, and switch between the start and settings views. Most inverter, port, tab
 * and settings properties are not stored here; they are read from ComPortManager, DataManager and
 * Globals on each access. Because those sources change elsewhere, other code calls the Update and
 * Refresh methods here to raise the change notifications that most of these pass-through
 * properties do not raise themselves. The constructor publishes the instance, builds the port
 * panel, starts the spinner timer and moves to the start state. Load is a separate step that
 * creates SettingsVM and loads the settings into it. The recent-file and COM port lists are local
 * copies that are pruned and refilled from DataManager.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using SinusManager.Properties;
using System.IO;
using ZenvoRia;
using WelreLor;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;
using System.Windows;
using System.Reflection;
using SinusManager.Model;
using SinusManager.View;

namespace SinusManager.ViewModel
{
    /// <summary>
    /// Main window state; the last instance built is published as the static instance, which other
    /// view models call into.
    /// </summary>
    public class MainViewModel : ObservableObject
    {

        #region Properties
        /// <summary>
        /// Static, so every instance shares one app state and one start state.
        /// </summary>
        private static AppState appState;
        private static StartState startState;
        /// <summary>
        /// Each constructor overwrites this, so it always points at the newest instance and is null
        /// until the first one is built.
        /// </summary>
        public static MainViewModel instance = null;
        private System.Version appVersion;
        private ObservableCollection<RecentFileVM> recentFiles;
        private ObservableCollection<ComPortData> comPortData;
        private SettingsVM settings;
        private DispatcherTimer loadAnimTimer;
        /// <summary>
        /// Only UpdateRecentFiles sets this, and only while it runs; a nested call during that time
        /// returns without changing anything.
        /// </summary>
        private bool isUpdating = false;

        public MainViewModel()
        {
            // This is the version of the entry assembly, meaning the running application.
            AppVersion = Assembly.GetEntryAssembly().GetName().Version;
            OpenNewInverterFileDialogCmd = new RelayCommand(() => OpenNewInverterFileDialog());
            OpenInverterFileDialogCmd = new RelayCommand(() => OpenInverterFileDialog());
            CloseQuickGuideCmd = new RelayCommand(() => CloseQuickGuide());
            GoToSettingsCmd = new RelayCommand(() => GoToSettings());
            GoToStartCmd = new RelayCommand(() => GoToStart());

            // Set before ComPortPanel and GoToStart, which may reach back through instance.
            instance = this;
            // The panel must exist before GoToStart runs, because GoToStart enumerates
            // IdentifiedPorts, and that property reads from this panel.
            ComPortManager.ComPortPanel = new ComPortPanelVM();
            // Always true in the constructor, since the field starts out null.
            if (loadAnimTimer == null)
            {
                loadAnimTimer = new DispatcherTimer();
                // Starting at 0 makes the first tick give 45. The angle never returns to 0,
                // because it only wraps once it goes above 360.
                LoadAnimAngle = 0;
                loadAnimTimer.Tick += LoadAnimTick;
                // Eight 45° steps per turn at 125 ms each give one full turn per second.
                loadAnimTimer.Interval = TimeSpan.FromMilliseconds(125);
                loadAnimTimer.Start();
            }
            // SettingsVM is still null at this point, so this call skips AskForSave and only
            // refreshes the identified inverters and sets the start state.
            GoToStart();
        }

        public void Load()
        {
            // Each call replaces SettingsVM with a fresh instance, which drops any earlier one.
            SettingsVM = new SettingsVM();
            // Refresh runs both before and after loading, so the view is refreshed against the
            // defaults first and then against the loaded values.
            SettingsVM.Refresh();
            SettingsVM.LoadSettings();
            SettingsVM.LoadWindowSettings();
            SettingsVM.Refresh();
            // ShowQuickGuide reads Globals, and loading the settings can change that value, so the
            // binding is told to read it again.
            OnPropertyChanged(nameof(ShowQuickGuide));
        }
        #endregion

        #region Commands
        public RelayCommand OpenNewInverterFileDialogCmd { get; private set; }
        public void OpenNewInverterFileDialog()
        {
            NewInverterFileDialog newFile = new NewInverterFileDialog();
            newFile.Owner = MainWindow.instance;
            // One combo-box entry is added for each version in TORLERIOSinus.Versions, in the
            // order that collection enumerates.
            ObservableCollection<CmbBoxItem<ZenvoRia.Version>> comboBoxItems = new ObservableCollection<CmbBoxItem<ZenvoRia.Version>>();
            foreach (ZenvoRia.Version version in TORLERIOSinus.Versions)
            {
                comboBoxItems.Add(new CmbBoxItem<ZenvoRia.Version>(version));
            }
            newFile.ComboBoxItems = comboBoxItems;
            // The dialog is modal, so this returns once it closes, and its result is not examined
            // here.
            newFile.ShowDialog();
        }

        public RelayCommand OpenInverterFileDialogCmd { get; private set; }
        public void OpenInverterFileDialog()
        {
            OpenFileDialog openFile = new OpenFileDialog();
            // The last folder is used only while it still exists; if it no longer exists, the
            // dialog falls back to its own default.
            if (!string.IsNullOrEmpty(Settings.Default.fileOpen))
            {
                if (Directory.Exists(Settings.Default.fileOpen))
                    openFile.InitialDirectory = Settings.Default.fileOpen;
            }
            else
            {
                openFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            // ShowDialog returns a bool?, so comparing it to true treats both cancel (false) and
            // null as no selection.
            if (openFile.ShowDialog() == true)
            {
                // Saved before the files are opened, so it is kept even if opening fails.
                Settings.Default.fileOpen = Path.GetDirectoryName(openFile.FileName);
                try
                {
                    // The first failing file stops the rest from being opened.
                    foreach (string path in openFile.FileNames)
                    {
                        SinusManager.Model.FileManager.OpenInverterFile(path);
                    }
                }
                catch (Exception ex)
                {
                    // The text joins a localized resource string and the exception's own message
                    // with a line break; the caption comes from a second resource key.
                    MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("MsgFileError") + "\r\n" + ex.Message,
                       (string)Application.Current.FindResource("MsgFileOpenError"), NFOBoxButton.OK, true);
                }
            }
        }

        public RelayCommand CloseQuickGuideCmd { get; private set; }
        public void CloseQuickGuide()
        {
            // This goes through the setter, so the choice is also written to Settings.Default and
            // raised to the view.
            ShowQuickGuide = false;
        }

        public EventHandler GoToStartEvent { get; set; }
        public RelayCommand GoToStartCmd { get; private set; }
        public void GoToStart()
        {
            // Runs before the state changes, so pending settings are offered for saving first.
            if (SettingsVM != null)
                SettingsVM.AskForSave();
            // Every identified inverter is asked to refresh before the start view is shown.
            foreach(var inverter in IdentifiedPorts)
            {
                inverter.RefreshCanFWUpdate();
            }
            StartState = StartState.START;
            // The event fires after StartState is set, so handlers see the new state. The
            // null-conditional call skips it when nobody subscribed, and the event args passed are
            // null.
            GoToStartEvent?.Invoke(this, null);
        }

        public EventHandler GoToSettingsEvent { get; set; }
        public RelayCommand GoToSettingsCmd { get; private set; }
        public void GoToSettings()
        {
            StartState = StartState.SETTINGS;
            GoToSettingsEvent?.Invoke(this, null);
        }

        public EventHandler GoToMainPageEvent { get; set; }
        public void GoToMainPage()
        {
            // This is the reverse of GoToStart's order: the event fires before AppState changes,
            // so handlers still see the previous page state.
            GoToMainPageEvent?.Invoke(this, null);
            AppState = AppState.MAINPAGE;
        }
        public EventHandler GoToStartPageEvent { get; set; }
        public void GoToStartPage()
        {
            // Handlers run first, then the state switches, and finally the recent-file list is
            // rebuilt from DataManager.
            GoToStartPageEvent?.Invoke(this, null);
            AppState = AppState.STARTPAGE;
            UpdateRecentFiles();
        }

        public EventHandler ClearParamPageEvent { get; set; }
        public void ClearParamPage()
        {
            ClearParamPageEvent?.Invoke(this, null);
        }
        #endregion

        #region Variables
        public InverterInfoPanelVM InverterInfoPanel
        {
            get
            {
                return ComPortManager.InverterInfoPanel;
            }
        }

        public ParamTabBarVM ParamTabBar
        {
            get
            {
                return ComPortManager.ParamTabBar;
            }
        }

        public ParamFrameVM ParamFrame
        {
            get
            {
                // This is null when there is no tab bar, and also null when the tab bar has no
                // current tab.
                return ParamTabBar != null ? ParamTabBar.CurrentParamFrame : null;
            }
        }

        public void UpdateParamFrame()
        {
            // ParamFrame is computed, so this notification is how bindings learn that the current
            // tab changed; the CurrentTab setter in ParamTabBarVM calls it.
            OnPropertyChanged(nameof(ParamFrame));
        }

        public InverterBaseVM CurrentInverterVM
        {
            get
            {
                return ComPortManager.CurrentInverterVM;
            }
        }

        public void UpdateDefaultComSettings()
        {
            OnPropertyChanged(nameof(DefaultComSettings));
        }

        public ComSettingsVM ComSettings
        {
            get
            {
                return ComPortManager.CurrentComSettings;
            }
        }
        public ComSettingsVM DefaultComSettings { 
            get
            {
                return DataManager.DefaultComSettings;
            }
        }
        public ObservableCollection<ComPortVM> ComPorts {
            // This relies on the panel the constructor assigned to ComPortManager.ComPortPanel.
            get { return ComPortManager.ComPortPanel.ComPorts; }
            set { 
                ComPortManager.ComPortPanel.ComPorts = value;
                OnPropertyChanged(nameof(ComPorts));
            }
        }
        public ReadOnlyObservableCollection<InverterVM> IdentifiedPorts
        {
            get
            {
                return ComPortManager.ComPortPanel.IdentifiedPorts;
            }
        }

        public ReadOnlyObservableCollection<InverterFileVM> InverterFiles { 
            get
            {
                return ComPortManager.ComPortPanel.InverterFiles;
            }
        }

        public ReadOnlyObservableCollection<InverterBaseVM> AllPorts
        {
            get
            {
                return ComPortManager.ComPortPanel.AllInverters;
            }
        }

        public ObservableCollection<RecentFileVM> RecentFiles
        {
            get
            {
                // The collection is created on first read, and again after the setter stores null,
                // so readers never get null.
                if (recentFiles == null)
                    recentFiles = new ObservableCollection<RecentFileVM>();
                return recentFiles;
            }
            set
            {
                recentFiles = value;
                OnPropertyChanged(nameof(RecentFiles));
            }
        }

        public void UpdateRecentFiles()
        {
            // Guard against re-entry while collection-change handlers run.
            if (!isUpdating)
            {
                isUpdating = true;
                // Walks backwards so RemoveAt does not shift entries that are yet to be visited.
                for (int i = this.RecentFiles.Count - 1; i >= 0; i--)
                {
                    if (this.RecentFiles.Count > i)
                    {
                        // An entry is dropped if DataManager no longer lists it, or if
                        // DataManager.FileExists reports that its file is gone.
                        if (!DataManager.RecentFiles.Contains(this.RecentFiles[i].recentFile))
                        {
                            this.RecentFiles.RemoveAt(i);
                        }
                        else if (!DataManager.FileExists(this.RecentFiles[i].recentFile))
                        {
                            this.RecentFiles.RemoveAt(i);
                        }
                    }
                }
                // The list is cleared right after pruning, so the result is built only from
                // DataManager.RecentFiles.
                RecentFiles.Clear();
                foreach (RecentFile recentFile in DataManager.RecentFiles)
                {
                    // File paths are compared exactly, so two entries with the same path are shown
                    // once.
                    bool isUnique = true;
                    foreach (RecentFileVM recentFileVM in RecentFiles)
                    {
                        if (recentFile.FilePath == recentFileVM.FilePath)
                        {
                            isUnique = false;
                        }
                    }
                    if (isUnique)
                    {
                        RecentFiles.Add(new RecentFileVM(recentFile));
                    }
                }
                // This is raised in addition to the collection's own change events, so bindings to
                // the property itself also refresh.
                OnPropertyChanged(nameof(RecentFiles));
                isUpdating = false;
            }
        }

        public ObservableCollection<ParamTabButtonVM> ParamTabBtns
        {
            get
            {
                if (ComPortManager.ParamTabBar != null)
                {
                    return ComPortManager.ParamTabBar.ParamTabBtns;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                ComPortManager.ParamTabBar.ParamTabBtns = value;
                OnPropertyChanged(nameof(ParamTabBtns));
            }
        }

        public ObservableCollection<ComPortData> ComPortData
        {
            get
            {
                if (comPortData == null)
                    comPortData = new ObservableCollection<ComPortData>();
                return comPortData;
            }
            set
            {
                comPortData = value;
                OnPropertyChanged(nameof(ComPortData));
            }
        }

        public void UpdateComPortData()
        {
            // Removal first, walking backwards, then adding new ports; Contains goes by the
            // equality of ComPortData.
            for (int i = this.ComPortData.Count - 1; i >= 0; i--)
            {
                // Ports are matched by key against DataManager's dictionary. For example, with
                // local COM1 and COM3 and DataManager keys COM3 and COM4, COM1 is removed, and
                // then COM4's data is added unless an equal object is already present.
                if (!DataManager.ComPortData.ContainsKey(this.ComPortData[i].Port))
                {
                    this.ComPortData.RemoveAt(i);
                }
            }
            foreach (var data in DataManager.ComPortData)
            {
                if (!this.ComPortData.Contains(data.Value))
                {
                    this.ComPortData.Add(data.Value);
                }
            }
            OnPropertyChanged(nameof(ComPortData));
        }

        public void RefreshInverter()
        {
            OnPropertyChanged(nameof(InverterInfoPanel));
            OnPropertyChanged(nameof(ComSettings));
            OnPropertyChanged(nameof(ParamTabBar));
            OnPropertyChanged(nameof(ParamTabBtns));
            OnPropertyChanged(nameof(CurrentInverterVM));
            // InverterInfoPanel is raised twice, both first and last.
            OnPropertyChanged(nameof(InverterInfoPanel));
        }

        public System.Version AppVersion
        {
            get
            {
                return appVersion;
            }
            set
            {
                appVersion = value;
                OnPropertyChanged(nameof(AppVersion));
            }
        }

        public SettingsVM SettingsVM 
        {
            get { return settings; }
            set
            {
                settings = value;
                OnPropertyChanged(nameof(SettingsVM));
            }
        }
        public bool ShowQuickGuide
        {
            get
            {
                // Because the value is backed by Globals, every reader of Globals.ShowQuickGuide
                // sees the same value.
                return Globals.ShowQuickGuide;
            }
            set
            {
                Globals.ShowQuickGuide = value;
                // This updates Settings.Default in memory only; it is persisted only if something
                // calls Save later, and nothing here does.
                Settings.Default.ShowQuickGuide = value;
                OnPropertyChanged(nameof(ShowQuickGuide));
            }
        }

        public int WorkersRunning
        {
            // The count comes from ComPortManager, which does not notify through this class, so
            // UpdateWorkersRunning must be called before the view shows a new value.
            get { return ComPortManager.WorkersRunning; }
        }

        public void UpdateWorkersRunning()
        {
            OnPropertyChanged(nameof(WorkersRunning));
        }

        public AppState AppState
        {
            get
            {
                return appState;
            }
            set
            {
                // The field is static, so this changes AppState for every instance, but only the
                // instance whose setter ran raises the notification.
                appState = value;
                OnPropertyChanged(nameof(AppState));
            }
        }

        public StartState StartState
        {
            get
            {
                return startState;
            }
            set
            {
                // Like AppState, the backing field is shared by all instances, while the
                // notification comes only from this one.
                startState = value;
                OnPropertyChanged(nameof(StartState));
            }
        }

        private void LoadAnimTick(object sender, EventArgs e)
        {
            // Example: from 315 a tick gives 360, which is kept as it is; the next tick gives 405,
            // which becomes 45.
            LoadAnimAngle += 45;
            // The angle is kept within 45..360; reaching 360 does not wrap, only going past it
            // does.
            if (LoadAnimAngle > 360)
                LoadAnimAngle -= 360;
            OnPropertyChanged(nameof(LoadAnimAngle));
        }
        /// <summary>
        /// This is a plain auto-property whose setter raises nothing, so LoadAnimTick raises the
        /// change itself after each step.
        /// </summary>
        public double LoadAnimAngle { get; set; }
        #endregion
    }
}
