/*
 * Process-wide static settings that the rest of the program reads and writes directly: log levels,
 * firmware flashing options, COM defaults, timing values, display switches, and dialog sizes and
 * positions. Default turns the global COM fields into a fresh BasicInverterInfo on every read, so
 * changes to that object never flow back here. A new TorlerioSinus copies whatever values are
 * current when it is created. SaveCompatibility decides which members XmlSerializer writes for
 * BaseNode and TorlerioSinus.
 */
using System.Drawing;
using System.IO.Ports;
namespace WelreLor 
{
	public class Globals
	{
		public enum LogType
		{
			MESSAGE,
			READWRITE,		
			READWRITEWARNING,	
			WARNING,
			ERROR,
			DEBUG,
			EXCEPTION,
		}
		public enum LogAlertType 
		{ 
			Warnings, 
			Errors, 
			Never
		}

        /// <summary>
        /// True for either Modbus protocol variant; TORLERIO serial and any other protocol count as non-Modbus.
        /// </summary>
        public static bool UsingModbus { get { return Protocol == DorteVik.Protocol.MODBUS_RTU || Protocol == DorteVik.Protocol.MODBUS_ASCII; } }
		public static string OptimalCopFile;
		public static string CopFile;
		public static bool CopVerifyData = true;
		public static bool CopSendExtra = true;
		public static string CopType = "SiLogC8051F581";

        public static string DSPFile;
		public static ZenvoRia.SmartFlashJobs SmartJob = ZenvoRia.SmartFlashJobs.BOTH_COP_AND_DSP;
		public static bool SmartUseDefault = false; 
		public static bool SmartRepeat = false; 
	
		public static bool FwUpdateOverAdi = false;

		public static int IdentifyStart = 1;
		public static int IdentifyStop = 10;

		public static bool OldGui = false;

//		Global com variables
		public static DorteVik.Protocol Protocol = DorteVik.Protocol.TORLERIO_SERIAL;
		/// <summary>
		/// Together with the Protocol field above, these match BasicInverterInfo's constructor
		/// defaults (9600 baud, 7 data bits, even parity, one stop bit, TORLERIO serial), plus port
		/// COM1 and ID 1.
		/// </summary>
		public static int ComBaudRate = 9600;
		public static Parity ComParity = Parity.Even;
		public static int ComDataBits = 7;
		public static StopBits ComStopBits = StopBits.One;
		public static int InverterID = 1;
		public static string ComPort = "COM1";
		/// <summary>
		/// TCP port on which gateway nodes are accepted as ports.
		/// </summary>
		public static int GatewayPort = 5500;
        /// <summary>
        /// Fw and Protocols are not set here and keep the values BasicInverterInfo gives them.
        /// </summary>
        public static ZenvoRia.BasicInverterInfo Default { get { return new ZenvoRia.BasicInverterInfo() { ComPort=Globals.ComPort, ComBaudRate=Globals.ComBaudRate, ComDataBits=Globals.ComDataBits, ComParity=Globals.ComParity, ComStopBits=Globals.ComStopBits, InverterID=Globals.InverterID, Protocol=Globals.Protocol}; } }

		public static int ScanInterval = 3000;
		public static int TimeOut = 333;
		public static int Retries = 1;
		public static bool ContinueOnError = false;
		public static bool RefreshStatus = true;
		public static bool AutoRefresh = true;
		public static bool ShowQuickGuide = true;

        public static int RefreshRate = 5000;
        public static int StatusRefreshRate = 500;

		public static bool ToolStripParameterOptions = true;
		public static bool ToolStripFlashOptions = true;

        public static bool LogClearBeforeStart = true;
        public static bool ShowHiddenParameters = false;
        public static bool EnableFactoryFunctions = false;
        public static bool UseSerialName = false;
        public static bool KeepParamGroup = false;

		public static LogAlertType LogAlertLevel = LogAlertType.Warnings;
        /// <summary>
        /// Off by default, so saved files omit names, descriptions, functions and COM settings, and
        /// include SaveFormat instead.
        /// </summary>
        public static bool SaveCompatibility = false;
		/// <summary>
		/// Each dialog has a stored size and a position that starts at 0,0.
		/// </summary>
		public static Size CustomCommandDialogSize = new Size(420, 348);
		public static Point CustomCommandDialogPoint = new Point(0, 0);

		public static Size LogDialogSize = new Size(700, 500);
		public static Point LogDialogPoint = new Point(0, 0);

		public static Size GraphDialogSize = new Size(700, 500);
		public static Point GraphDialogPoint = new Point(0, 0);

		public static Size PrintDialogSize = new Size(700, 500);
		public static Point PrintDialogPoint = new Point(0, 0);

        public static int LastCreatedVersion = 0;
        public static bool KeepLogInfront = false;
        public static bool HideReadWrite = false;
        public static bool ShowExceptions = false;
        public static int LogPrintAmount = 100;

        public static int MonitorRefreshRate = 30;
        public static int MonitorLength = 10;

        public static double MonitorZoomX = 1;
        public static double MonitorZoomY = 1;
	}
}
