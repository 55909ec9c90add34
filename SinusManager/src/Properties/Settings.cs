/*
 * Keeps the user's settings through ApplicationSettingsBase. Every property reads and writes the
 * base indexer under its own name, and the string in its DefaultSettingValue attribute is
 * converted to the property type whenever no stored user value exists. All code shares the one
 * instance exposed by Default, so a value set in one place is read back everywhere else.
 * ApplicationSettingsBase writes changes to the user's configuration only when its Save method is
 * called.
 */
using System.Configuration;
using System.Drawing;
using System.IO.Ports;
using DorteVik;
using ZenvoRia;

namespace SinusManager.Properties
{
    /// <summary>
    /// The user's saved settings. Each default is the value the program starts with on a new
    /// machine, most of them Globals' own; the window's 0,0 and 300x300 mean "never saved".
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Built once, when the class is first used. Synchronized marks the instance so the base
        /// class locks around each read and write, which lets more than one thread use it. It
        /// returns SettingsBase, hence the cast back to Settings.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The key string must equal the property name exactly. The base class looks the setting up
        /// by that name and throws SettingsPropertyNotFoundException when none matches, so renaming
        /// a property means changing its key string as well.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int LastCreatedVersion { get { return (int)this["LastCreatedVersion"]; } set { this["LastCreatedVersion"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ShowHiddenParameters { get { return (bool)this["ShowHiddenParameters"]; } set { this["ShowHiddenParameters"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool EnableFactoryFunctions { get { return (bool)this["EnableFactoryFunctions"]; } set { this["EnableFactoryFunctions"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ContinueOnError { get { return (bool)this["ContinueOnError"]; } set { this["ContinueOnError"] = value; } }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool RefreshStatus { get { return (bool)this["RefreshStatus"]; } set { this["RefreshStatus"] = value; } }
        /// <summary>
        /// The default strings are parsed by the converter of the property type, here int. A
        /// default that cannot be parsed into that type fails only when the property is first read,
        /// not when the class is built.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("333")]
        public int TimeOut { get { return (int)this["TimeOut"]; } set { this["TimeOut"] = value; } }
        [UserScopedSetting, DefaultSettingValue("1")]
        public int Retries { get { return (int)this["Retries"]; } set { this["Retries"] = value; } }
        [UserScopedSetting, DefaultSettingValue("3000")]
        public int ScanInterval { get { return (int)this["ScanInterval"]; } set { this["ScanInterval"] = value; } }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoRefresh { get { return (bool)this["AutoRefresh"]; } set { this["AutoRefresh"] = value; } }
        [UserScopedSetting, DefaultSettingValue("5000")]
        public int RefreshRate { get { return (int)this["RefreshRate"]; } set { this["RefreshRate"] = value; } }
        [UserScopedSetting, DefaultSettingValue("500")]
        public int StatusRefreshRate { get { return (int)this["StatusRefreshRate"]; } set { this["StatusRefreshRate"] = value; } }
        /// <summary>
        /// The identify settings use System.IO.Ports types, so they can be assigned straight to a
        /// serial port's BaudRate, DataBits, Parity and StopBits. Their defaults give 9600 baud, 7
        /// data bits, even parity and one stop bit.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("9600")]
        public int IdentifyBaudRate { get { return (int)this["IdentifyBaudRate"]; } set { this["IdentifyBaudRate"] = value; } }
        [UserScopedSetting, DefaultSettingValue("7")]
        public int IdentifyDataBits { get { return (int)this["IdentifyDataBits"]; } set { this["IdentifyDataBits"] = value; } }
        /// <summary>
        /// Enum defaults are parsed by member name, so "Even" and "One" must stay spelled exactly
        /// as the Parity and StopBits members are.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Even")]
        public Parity IdentifyParity { get { return (Parity)this["IdentifyParity"]; } set { this["IdentifyParity"] = value; } }
        [UserScopedSetting, DefaultSettingValue("One")]
        public StopBits IdentifyStopBits { get { return (StopBits)this["IdentifyStopBits"]; } set { this["IdentifyStopBits"] = value; } }
        /// <summary>
        /// The same rule holds for Protocol and SmartFlashJobs: each default must name an existing
        /// member. Renaming that member breaks the default, and also any saved value that holds the
        /// old name.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("TORLERIO_SERIAL")]
        public Protocol Protocol { get { return (Protocol)this["Protocol"]; } set { this["Protocol"] = value; } }
        [UserScopedSetting, DefaultSettingValue("COM1")]
        public string ComPort { get { return (string)this["ComPort"]; } set { this["ComPort"] = value; } }
        [UserScopedSetting, DefaultSettingValue("1")]
        public int InverterID { get { return (int)this["InverterID"]; } set { this["InverterID"] = value; } }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowQuickGuide { get { return (bool)this["ShowQuickGuide"]; } set { this["ShowQuickGuide"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool WindowMaximized { get { return (bool)this["WindowMaximized"]; } set { this["WindowMaximized"] = value; } }
        /// <summary>
        /// These are the System.Windows types, the same ones MainWindow's Location and Size
        /// properties use, so saved values can be handed to the window without conversion. The WPF
        /// converters read "0,0" as x,y and "300,300" as width,height.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0,0")]
        public System.Windows.Point WindowLocation { get { return (System.Windows.Point)this["WindowLocation"]; } set { this["WindowLocation"] = value; } }
        [UserScopedSetting, DefaultSettingValue("300,300")]
        public System.Windows.Size WindowSize { get { return (System.Windows.Size)this["WindowSize"]; } set { this["WindowSize"] = value; } }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool CopSendExtra { get { return (bool)this["CopSendExtra"]; } set { this["CopSendExtra"] = value; } }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool CopVerifyData { get { return (bool)this["CopVerifyData"]; } set { this["CopVerifyData"] = value; } }
        [UserScopedSetting, DefaultSettingValue("SiLogC8051F581")]
        public string CopType { get { return (string)this["CopType"]; } set { this["CopType"] = value; } }
        [UserScopedSetting, DefaultSettingValue("1")]
        public int IdentifyStart { get { return (int)this["IdentifyStart"]; } set { this["IdentifyStart"] = value; } }
        [UserScopedSetting, DefaultSettingValue("10")]
        public int IdentifyStop { get { return (int)this["IdentifyStop"]; } set { this["IdentifyStop"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string CopFile { get { return (string)this["CopFile"]; } set { this["CopFile"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string DSPFile { get { return (string)this["DSPFile"]; } set { this["DSPFile"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string OptimalCopFile { get { return (string)this["OptimalCopFile"]; } set { this["OptimalCopFile"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseSerialName { get { return (bool)this["UseSerialName"]; } set { this["UseSerialName"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool KeepParamGroup { get { return (bool)this["KeepParamGroup"]; } set { this["KeepParamGroup"] = value; } }
        [UserScopedSetting, DefaultSettingValue("Warnings")]
        public string LogAlertLevel { get { return (string)this["LogAlertLevel"]; } set { this["LogAlertLevel"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SaveCompatibility { get { return (bool)this["SaveCompatibility"]; } set { this["SaveCompatibility"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool FwUpdateOverAdi { get { return (bool)this["FwUpdateOverAdi"]; } set { this["FwUpdateOverAdi"] = value; } }
        [UserScopedSetting, DefaultSettingValue("BOTH_COP_AND_DSP")]
        public SmartFlashJobs SmartJob { get { return (SmartFlashJobs)this["SmartJob"]; } set { this["SmartJob"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SmartUseDefault { get { return (bool)this["SmartUseDefault"]; } set { this["SmartUseDefault"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SmartRepeat { get { return (bool)this["SmartRepeat"]; } set { this["SmartRepeat"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool KeepLogInfront { get { return (bool)this["KeepLogInfront"]; } set { this["KeepLogInfront"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool HideReadWrite { get { return (bool)this["HideReadWrite"]; } set { this["HideReadWrite"] = value; } }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool LogClearBeforeStart { get { return (bool)this["LogClearBeforeStart"]; } set { this["LogClearBeforeStart"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ShowExceptions { get { return (bool)this["ShowExceptions"]; } set { this["ShowExceptions"] = value; } }
        [UserScopedSetting, DefaultSettingValue("100")]
        public int LogPrintAmount { get { return (int)this["LogPrintAmount"]; } set { this["LogPrintAmount"] = value; } }
        [UserScopedSetting, DefaultSettingValue("10")]
        public int MonitorLength { get { return (int)this["MonitorLength"]; } set { this["MonitorLength"] = value; } }
        [UserScopedSetting, DefaultSettingValue("30")]
        public int MonitorRefreshRate { get { return (int)this["MonitorRefreshRate"]; } set { this["MonitorRefreshRate"] = value; } }
        [UserScopedSetting, DefaultSettingValue("1")]
        public double MonitorZoomX { get { return (double)this["MonitorZoomX"]; } set { this["MonitorZoomX"] = value; } }
        [UserScopedSetting, DefaultSettingValue("1")]
        public double MonitorZoomY { get { return (double)this["MonitorZoomY"]; } set { this["MonitorZoomY"] = value; } }
        /// <summary>
        /// Point and Size here are the System.Drawing types, because this file imports
        /// System.Drawing and not System.Windows. Their converters read the "0, 0" and "700, 500"
        /// style strings. The two window settings above must name their WPF types in full to avoid
        /// this.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0, 0")]
        public Point PrintDialogPoint { get { return (Point)this["PrintDialogPoint"]; } set { this["PrintDialogPoint"] = value; } }
        [UserScopedSetting, DefaultSettingValue("700, 500")]
        public Size PrintDialogSize { get { return (Size)this["PrintDialogSize"]; } set { this["PrintDialogSize"] = value; } }
        [UserScopedSetting, DefaultSettingValue("0, 0")]
        public Point GraphDialogPoint { get { return (Point)this["GraphDialogPoint"]; } set { this["GraphDialogPoint"] = value; } }
        [UserScopedSetting, DefaultSettingValue("700, 500")]
        public Size GraphDialogSize { get { return (Size)this["GraphDialogSize"]; } set { this["GraphDialogSize"] = value; } }
        [UserScopedSetting, DefaultSettingValue("0, 0")]
        public Point CustomCommandDialogPoint { get { return (Point)this["CustomCommandDialogPoint"]; } set { this["CustomCommandDialogPoint"] = value; } }
        [UserScopedSetting, DefaultSettingValue("420, 348")]
        public Size CustomCommandDialogSize { get { return (Size)this["CustomCommandDialogSize"]; } set { this["CustomCommandDialogSize"] = value; } }
        [UserScopedSetting, DefaultSettingValue("0, 0")]
        public Point LogDialogPoint { get { return (Point)this["LogDialogPoint"]; } set { this["LogDialogPoint"] = value; } }
        [UserScopedSetting, DefaultSettingValue("700, 500")]
        public Size LogDialogSize { get { return (Size)this["LogDialogSize"]; } set { this["LogDialogSize"] = value; } }
        /// <summary>
        /// FileManager uses this as the save dialog's starting folder only when Directory.Exists
        /// accepts it, so an empty or outdated path leaves the dialog at its own default folder.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string fileOpen { get { return (string)this["fileOpen"]; } set { this["fileOpen"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string pdfFilePath { get { return (string)this["pdfFilePath"]; } set { this["pdfFilePath"] = value; } }
    }
}
