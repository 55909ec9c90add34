/*
 * Provides a dialog view model for sending single Modbus read-holding-register and
 * write-multiple-register requests over a serial port and keeping a text log of the results. Open
 * keeps one view model per port in a static dictionary and reopens or focuses its window instead
 * of creating another. Read and Write run each exchange on a BackgroundWorker that builds a serial
 * master from the port's stream, while the send button stays disabled until the completion handler
 * runs. Input comes from HexTextBox objects, which hold the same number as hex and decimal text
 * and show whichever base the dialog's shared ComboBoxVM selects.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Modbus.Device;
using WelreLor;
using ZenvoRia;
using ZalroRio;
using DorteVik;
using SinusManager.Model;
using SinusManager.View;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace SinusManager.ViewModel
{
    public class CustomCmdModbusVM : ObservableObject
    {
        /// <summary>
        /// The window is assigned only by Open; it stays null while the constructor runs.
        /// </summary>
        private CustomCmdModbusDialog dialog;
        /// <summary>
        /// Accumulates the whole exchange log, and Log is replaced by its full contents after each
        /// exchange, so the log only grows until ClearLog.
        /// </summary>
        private StringBuilder stringBuilder;
        private ComPortVM comPort;
        private ComboBoxVM<string> dataBase;
        private HexTextBox writeAdrBox;
        private HexTextBox readAdrBox;
        private HexTextBox writeLengthBox;
        private HexTextBox readLengthBox;
        private HexTextBox writeDataBox;
        /// <summary>
        /// Maps each port to its single view model, so a port that has an entry is never given a
        /// second dialog.
        /// </summary>
        static Dictionary<ComPortVM, CustomCmdModbusVM> dialogVMs = new Dictionary<ComPortVM, CustomCmdModbusVM>();
        static List<string> dataBaseOptions = new List<string>() { "Hexadecimal", "Decimal" };
        /// <summary>
        /// Receives the serial settings in the ComPort setter; requests never use this object
        /// directly but get a fresh one from GetInverterInfo.
        /// </summary>
        IInverterInfo inverterInfo = new BasicInverterInfo();
        string log = "";
        bool buttonSendEnabled = true;
        int inverterID = 0;

        public CustomCmdModbusVM(ComPortVM comPort)
        {
            ComPort = comPort;

            dataBaseChangedCmd = new RelayCommand(() => DataBaseChanged());
            hexDataChangedCmd = new RelayCommand(() => HexDataChanged());
            clearLogCmd = new RelayCommand(() => ClearLog());

            closeCmd = new RelayCommand(() => Close());
            WriteCmd = new RelayCommand(() => Write());
            readCmd = new RelayCommand(() => Read());

            // Each dialog has its own number base, starting at hexadecimal; its boxes follow it.
            DataBase = new ComboBoxVM<string>(dataBaseOptions);
            DataBase.Select("Hexadecimal");

            stringBuilder = new StringBuilder();

            ReadAdrBox = new HexTextBox(DataBase);
            WriteAdrBox = new HexTextBox(DataBase);
            ReadLengthBox = new HexTextBox(DataBase);
            WriteLengthBox = new HexTextBox(DataBase);
            WriteDataBox = new HexTextBox(DataBase);

            ReadLengthBox.HexText = "0001";
            WriteLengthBox.HexText = "0001";

            ReadAdrBox.HexText = "0000";
            WriteAdrBox.HexText = "0000";
            WriteDataBox.HexText = "0000";
            // Sets WriteLengthBox from the initial data "0000", which is one register.
            HexDataChanged();

            // This local, not the field, carries the port name used to look up and, if needed,
            // open the port; the connect call comes before the open call.
            IInverterInfo inverterInfo = GetInverterInfo();
            inverterInfo.ComPort = ComPort.Port;
            IWelreLor port = ComPortManager.FindPort(inverterInfo.ComPort);
            if (port != null)
            {
                if (port.SerialPort == null || !port.SerialPort.IsOpen)
                {
                    port.ConnectForReading(inverterInfo);
                    port.OpenCOMPort(true);
                }
            }
            else
            {
                MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("MsgModbusWinCouldNotOpen"), (string)Application.Current.FindResource("MsgInitError"), NFOBoxButton.OK, true);
                // Open assigns dialog only after the constructor returns, so Close finds none, and
                // Open then shows none.
                Close();
            }
        }

        public RelayCommand dataBaseChangedCmd { get; private set; }
        /// <summary>
        /// Toggles the base and re-formats every box, so each raises Text and the view redisplays
        /// the same numbers in the other base.
        /// </summary>
        void DataBaseChanged()
        {
            if (DataBase.Value == "Decimal")
                DataBase.Select("Hexadecimal");
            else
                DataBase.Select("Decimal");
            WriteDataBox.Format();
            ReadAdrBox.Format();
            WriteAdrBox.Format();
            ReadLengthBox.Format();
            WriteLengthBox.Format();
        }

        /// <summary>
        /// Versucht den String in das Basissystem zu konvertieren
        /// </summary>
        /// <param name="text"></param>
        /// <returns>True, wenn die Konvertierung erfolgreich war, False wenn nicht</returns>
        public bool ConvertString(ref string text)
        {
            return ConvertString(ref text, DataBase.Value);
        }
        /// <summary>
        /// The result only reports validity; text is trimmed and upper-cased on both paths, and in
        /// hex mode it is padded even when validation then fails. Empty hex text stays empty and
        /// counts as valid.
        /// </summary>
        public static bool ConvertString(ref string text, string baseSystem)
        {
            text = text.Trim().ToUpper();

            bool successful = true;
            if (baseSystem == "Decimal")
            {
                if (Regex.IsMatch(text, @"[^-0-9,]+"))
                {
                    successful = false;
                }
            }
            else
            {
                // Falls text einen ungerade Anzahl Hex-Zeichen besitzt, werden führende Nullen hinzugefügt, damit die Register besser dargestellt werden
                if (!String.IsNullOrEmpty(text))
                {
                    // Pads to a multiple of four so the text splits into whole 16-bit registers:
                    // "ABC" has length 3, so zeroLength is (4 - 3) % 4 = 1 and it becomes "0ABC";
                    // a length of 4 gives (4 - 0) % 4 = 0 and nothing is added.
                    int zeroLength = (4 - ((text.Length % 4))) % 4;
                    text = text.PadLeft(zeroLength + text.Length, '0');

                    if (!Regex.IsMatch(text, @"^[a-fA-F0-9]*$"))
                    {
                        successful = false;
                    }
                }
            }
            return successful;
        }

        /// <summary>
        /// Wandelt das ushort Array zu einem uint Decimal Wert, um
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        static uint ToDec(ushort[] data)
        {
            uint returnVal;
            if (data.Length == 1)
            {
                returnVal = ToDec(data[0]);
            }
            else
            {
                // With two or more registers the first is the low word and the second the high
                // word, and any further ones are ignored: [0x0001, 0x0002] gives 1 + (2 << 16) =
                // 131073.
                returnVal = data[0] + ((uint)data[1] << 16);
            }
            return returnVal;
        }

        /// <summary>
        /// Wandelt das ushort zu einem uint Decimal Wert, um
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        static uint ToDec(ushort data)
        {
            return Convert.ToUInt32(data);
        }

        public RelayCommand closeCmd { get; private set; }
        private void Close()
        {
            dialog?.Close();
        }

        /// <summary>
        /// A slot that is neither an InverterVM nor a ComPortVM opens nothing. A port slot uses
        /// slave ID 1; an inverter slot uses its own ID.
        /// </summary>
        public static void Open(ComSlotVM comSlot)
        {
            if (comSlot == null)
                return;

            ComPortVM comPort = null;
            int inverterID = 1;
            if (comSlot is InverterVM)
            {
                comPort = ((InverterVM)comSlot).ComPort;
                inverterID = ((InverterVM)comSlot).InverterID;
            }
            else if (comSlot is ComPortVM)
                comPort = (ComPortVM)comSlot;
            else
                return;

            if (!dialogVMs.ContainsKey(comPort))
            {
                CustomCmdModbusVM dialogVM = new CustomCmdModbusVM(comPort);
                // If the port cannot be found, no entry is added, so a later Open builds the view
                // model and tries the port again.
                if (ComPortManager.FindPort(comPort.Port) == null)
                    return;
                dialogVM.InverterID = inverterID;
                // Slave IDs below 1 are raised to 1, so the byte sent in DoWork is never 0 from
                // this path.
                if (dialogVM.InverterID < 1)
                    dialogVM.InverterID = 1;

                if (dialogVM.dialog == null)
                {
                    dialogVM.dialog = new CustomCmdModbusDialog();
                    dialogVMs.Add(comPort, dialogVM);
                }


                // The main window owns the dialog only while Show runs; clearing it afterwards
                // means the dialog no longer stays above or closes together with the main window.
                dialogVM.dialog.Owner = MainWindow.instance;
                dialogVM.dialog.DataContext = dialogVM;
                dialogVM.dialog.Show();
                dialogVM.dialog.Owner = null;
            }
            else
            {
                // A closed window is replaced by a new one bound to the same view model, so the
                // log, inputs and number base survive closing and reopening.
                if (dialogVMs[comPort].dialog.IsClosed)
                {
                    dialogVMs[comPort].dialog.IsClosed = false;
                    dialogVMs[comPort].dialog = new CustomCmdModbusDialog();
                    dialogVMs[comPort].dialog.DataContext = dialogVMs[comPort];
                    dialogVMs[comPort].dialog.Show();
                }
                else
                {
                    dialogVMs[comPort].dialog.Focus();
                }
            }
        }

        /// <summary>
        /// Removing the entry after closing means the next Open builds a fresh view model and
        /// checks the port again.
        /// </summary>
        public static void Close(ComPortVM comPort)
        {
            if (dialogVMs.ContainsKey(comPort))
            {
                dialogVMs[comPort].Close();
                dialogVMs.Remove(comPort);
            }
        }

        public RelayCommand WriteCmd { get; private set; }
        private void Write()
        {
            // Formatting first pads every hex text to whole registers, so Data below splits
            // cleanly into 16-bit values.
            WriteDataBox.Format();
            ReadAdrBox.Format();
            WriteAdrBox.Format();
            ReadLengthBox.Format();
            WriteLengthBox.Format();

            if (WriteDataBox.Data.Length == 0)
            {
                MessageBoxTORLERIO.Show(dialog, (string)Application.Current.FindResource("MsgMissingDataText"), (string)Application.Current.FindResource("MsgMissingData"), NFOBoxButton.OK, true);
                return;
            }

            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
            // Dec is an int and the cast keeps only its low 16 bits, so an address of 0x10005
            // becomes 5. The registers written are all of Data; the Write branch in DoWork does
            // not use Length.
            backgroundWorker.RunWorkerAsync(new CustomCommandArgs() { Adress = (ushort)WriteAdrBox.Dec, Action = "Write", Length = (ushort)WriteLengthBox.Dec, Data = WriteDataBox.Data, InverterInfo = GetInverterInfo(), ComSlot = ComPort });
            // Stays false until backgroundWorker_RunWorkerCompleted, so the view cannot start a
            // second exchange that would append to stringBuilder at the same time.
            ButtonSendEnabled = false;
        }

        public RelayCommand readCmd { get; private set; }
        private void Read()
        {
            WriteDataBox.Format();
            ReadAdrBox.Format();
            WriteAdrBox.Format();
            ReadLengthBox.Format();
            WriteLengthBox.Format();

            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
            backgroundWorker.RunWorkerAsync(new CustomCommandArgs() { Adress = (ushort)ReadAdrBox.Dec, Action = "Read", Length = (ushort)ReadLengthBox.Dec, InverterInfo = GetInverterInfo(), ComSlot = ComPort });
            ButtonSendEnabled = false;
        }

        /// <summary>
        /// Each request gets a new BasicInverterInfo with the current InverterID, so a later change
        /// of InverterID cannot alter a request already running.
        /// </summary>
        private IInverterInfo GetInverterInfo()
        {
            BasicInverterInfo basicInverterInfo = new BasicInverterInfo();
            BasicInverterInfo.CopySettings(inverterInfo, basicInverterInfo);
            basicInverterInfo.InverterID = InverterID;
            return basicInverterInfo;
        }
        

        public RelayCommand clearLogCmd { get; private set; }
        private void ClearLog()
        {
            // A new builder rather than Clear, since a running exchange appends to the log on
            // the worker thread.
            stringBuilder = new StringBuilder();
            Log = "";
        }

        public RelayCommand hexDataChangedCmd { get; private set; }
        /// <summary>
        /// Keeps the write length equal to the number of registers in the data: "00010002" has
        /// Length 2, so WriteLengthBox gets decimal "2", and Format then shows it as "0002". An
        /// empty data box leaves the length unchanged.
        /// </summary>
        private void HexDataChanged()
        {
            WriteDataBox.TextChanged();

            if (WriteDataBox.Length > 0)
                WriteLengthBox.DecText = WriteDataBox.Length.ToString() ?? "";

            WriteLengthBox.Format();
        }

        /// <summary>
        /// Runs on the worker thread. e.Result is set first so the completion handler always
        /// receives the same args, with Success still unset if the exchange failed or the port was
        /// not found.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            CustomCommandArgs args = (CustomCommandArgs)e.Argument;
            e.Result = args;

            IWelreLor infoCom = ComPortManager.FindPort(args.InverterInfo.ComPort);
            if (infoCom != null)
            {
                bool error = false;
                try
                {
                    IModbusSerialMaster master;
                    // The framing, ASCII or RTU, follows the protocol copied from the port
                    // settings, and both masters share the port's stream resource.
                    if (args.InverterInfo.Protocol == Protocol.MODBUS_ASCII)
                        master = ModbusSerialMaster.CreateAscii(((TORLERIOComPort)infoCom).StreamResource);
                    else
                        master = ModbusSerialMaster.CreateRtu(((TORLERIOComPort)infoCom).StreamResource);
                    master.Transport.ReadTimeout = Globals.TimeOut;
                    // With no retries, one timeout already counts as a failure and goes to the
                    // catch block.
                    master.Transport.Retries = 0;

                    byte slaveID = (byte)args.InverterInfo.InverterID;
                    ushort startAddress = args.Adress;
                    ushort numOfPoints = args.Length;

                    switch (args.Action)
                    {
                        case "Read":
                            // The address is logged as four hex digits plus decimal: address 0x1A
                            // logs "001A (26)".
                            stringBuilder.Append("\r\n" + (string)Application.Current.FindResource("LogModbusRead") + startAddress.ToString("X").PadLeft(4, '0') + " (" + ToDec(startAddress).ToString() + ") ");
                            ushort[] holdingRegister = master.ReadHoldingRegisters(slaveID, startAddress, numOfPoints);
                            // The decimal part combines only the first two registers read, as
                            // ToDec does.
                            stringBuilder.Append(", got: 0x" + TORLERIOModBus.DataToString(holdingRegister, numOfPoints) + " (" + ToDec(holdingRegister).ToString() + ") ");
                            break;
                        case "Write":
                            // The request is logged before it is sent, so a failed write still
                            // shows the data, followed by the error text.
                            stringBuilder.Append("\r\n" + (string)Application.Current.FindResource("LogModbusWrite") + startAddress.ToString("X").PadLeft(4, '0') + " (" + ToDec(startAddress).ToString() + ") ");
                            stringBuilder.Append(", sent: 0x" + TORLERIOModBus.DataToString(args.Data, 255) + " (" + ToDec(args.Data).ToString() + ") ");
                            master.WriteMultipleRegisters(slaveID, startAddress, args.Data);
                            break;
                    }

                    // Only a completed request sets DONE and Success; any exception skips both and
                    // leaves error set for the finally block.
                    infoCom.Status = ComStatus.DONE;
                    args.Success = true;
                }
                catch (System.Exception ex)
                {
                    stringBuilder.Append("\r\nError! \r\n" + ex.Message);
                    // The failure goes to the port's own log twice: a localized entry at ERROR
                    // level, tied to the inverter when the slot is one, and the exception message
                    // at DEBUG level.
                    args.ComSlot.torlerioComPort.Log(Application.Current.FindResource("LogComFailed")?.ToString() ?? "", args.ComSlot is InverterVM ? ((InverterVM)args.ComSlot).Inverter : null, Globals.LogType.ERROR);
                    args.ComSlot.torlerioComPort.Log(ex.Message, null, Globals.LogType.DEBUG);
                    error = true;
                }
                finally
                {
                    if (error)
                        infoCom.Status = ComStatus.ERROR;
                }
            }
            else
            {
                args.ComSlot.torlerioComPort.Log(Application.Current.FindResource("MsgInvalidPortText")?.ToString() ?? "", args.ComSlot is InverterVM ? ((InverterVM)args.ComSlot).Inverter : null, Globals.LogType.ERROR);
            }
            // Published on the worker thread and also on the port-not-found path, so the view sees
            // whatever was appended before the error.
            Log = stringBuilder.ToString();
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // BackgroundWorker raises this on the thread that started it, here the UI thread, so
            // the button can be re-enabled directly.
            CustomCommandArgs args = (CustomCommandArgs)e.Result;
            if (!args.Success)
            {
                stringBuilder.Append("\r\n" + Application.Current.FindResource("LogCmdFailed")?.ToString());
                Log = stringBuilder.ToString();
            }
            ButtonSendEnabled = true;
        }

        /// <summary>
        /// Setting the port copies its name and current serial settings into inverterInfo, which is
        /// why later requests use the settings in effect when the dialog was built. The title is
        /// refreshed because it starts with the port name.
        /// </summary>
        public ComPortVM ComPort
        {
            get
            {
                return comPort;
            }
            set
            {
                comPort = value;
                inverterInfo.ComPort = comPort.Port;
                inverterInfo.ComParity = comPort.ComSettings.Paritys.Selection.Value;
                inverterInfo.ComDataBits = comPort.ComSettings.ComDataBits.Selection.Value;
                inverterInfo.ComBaudRate = comPort.ComSettings.ComBaudRates.Selection.Value;
                inverterInfo.ComStopBits = comPort.ComSettings.StopBits.Selection.Value;
                inverterInfo.Protocol = comPort.ComSettings.Protocols.Selection.Value;
                OnPropertyChanged("DialogTitle");
            }
        }

        public ComboBoxVM<string> DataBase
        {
            get
            {
                return dataBase;
            }
            set
            {
                dataBase = value;
                OnPropertyChanged(nameof(DataBase));
            }
        }

        public string Log
        {
            get
            {
                return log;
            }
            set
            {
                log = value;
                OnPropertyChanged(nameof(Log));
            }
        }

        public string DialogTitle
        {
            get
            {
                // A missing resource makes FindResource throw rather than return null, so the null
                // check only covers a resource whose value is null.
                return ComPort.Name + Application.Current.FindResource("DiaCustomCommand")?.ToString();
            }
        }

        public bool ButtonSendEnabled
        {
            get
            {
                return buttonSendEnabled;
            }
            set
            {
                buttonSendEnabled = value;
                OnPropertyChanged("ButtonSendEnabled");
            }
        }

        public int InverterID
        {
            get
            {
                return inverterID;
            }
            set
            {
                inverterID = value;
                OnPropertyChanged(nameof(InverterID));
            }
        }

        /// <summary>
        /// Hex zum senden vom Modbus
        /// </summary>
        public HexTextBox WriteAdrBox
        {
            get
            {
                return writeAdrBox;
            }
            set
            {
                writeAdrBox = value;
                OnPropertyChanged(nameof(WriteAdrBox));
            }
        }

        /// <summary>
        /// Hex zum empfangen vom Modbus
        /// </summary>
        public HexTextBox ReadAdrBox
        {
            get
            {
                return readAdrBox;
            }
            set
            {
                readAdrBox = value;
                OnPropertyChanged(nameof(ReadAdrBox));
            }
        }

        /// <summary>
        /// Länge der Hex-Nachricht von WriteAdrBox
        /// </summary>
        public HexTextBox WriteLengthBox
        {
            get
            {
                return writeLengthBox;
            }
            set
            {
                writeLengthBox = value;
                OnPropertyChanged(nameof(WriteLengthBox));
            }
        }

        /// <summary>
        /// Gewünschte Länge der Hex-Nachricht von ReadAdrBox
        /// </summary>
        public HexTextBox ReadLengthBox
        {
            get
            {
                return readLengthBox;
            }
            set
            {
                readLengthBox = value;
                OnPropertyChanged(nameof(ReadLengthBox));
            }
        }

        /// <summary>
        /// Eingabe Datenbox: Hex zum senden an Modbus
        /// </summary>
        public HexTextBox WriteDataBox
        {
            get
            {
                return writeDataBox;
            }
            set
            {
                writeDataBox = value;
                OnPropertyChanged(nameof(WriteDataBox));
            }
        }

        /// <summary>
        /// Verwaltet die Eingabe in der TextBox in Hex und Dec und stellt das gewünschte Ergebnis zur Verfügung.
        /// </summary>
        public class HexTextBox : ObservableObject
        {
            /// <summary>
            /// Both texts always describe the same number once a valid value is set; the base
            /// selection only chooses which one the view sees.
            /// </summary>
            string decText;
            string hexText;
            /// <summary>
            /// The same ComboBoxVM instance as the owning dialog's, so toggling the base there
            /// switches all five boxes at once.
            /// </summary>
            ComboBoxVM<string> dataBase;

            public HexTextBox(ComboBoxVM<string> dataBase)
            {
                this.dataBase = dataBase;
                textChangedCmd = new RelayCommand(() => TextChanged()); 
                Text = "0";
            }

            /// <summary>
            /// Only hexText is padded; decText is left as typed.
            /// </summary>
            public void Format()
            {
                /////Falls text einen ungerade Anzahl Hex-Zeichen besitzt, werden führende Nullen hinzugefügt, damit die Register gepaart werden können.
                CustomCmdModbusVM.ConvertString(ref hexText, "Hexadecimal");
                OnPropertyChanged("Text");
            }

            /// <summary>
            /// Gibt den aktuell aktiven Text zurück
            /// </summary>
            public string Text
            {
                get
                {
                    // Follows the number base of the dialog this box belongs to.
                    if (dataBase.Value == "Decimal")
                    {
                        return decText;
                    }
                    return hexText;
                }
                set
                {
                    // Wenn der text leer ist, darf diese Aktion nicht durchgeführt werden, da ansonsten der von der View zulässige Wert null, Exceptions wirft
                    if (!String.IsNullOrEmpty(value))
                    {
                        // The value is routed to the setter of the visible base, which rejects
                        // unparsable input by keeping the old value and still raising Text, so the
                        // view shows the previous number again.
                        if (dataBase.Value == "Decimal")
                        {
                            DecText = value;
                        }
                        else
                        {
                            HexText = value;
                        }

                        OnPropertyChanged("Text");
                        OnPropertyChanged("Length");
                    }
                    else
                    {
                        // Neither notification is raised here, so the view keeps showing the empty
                        // text.
                        decText = "";
                        hexText = "";
                    }
                }
            }

            /// <summary>
            /// Gibt die Länge des Textes zurück
            /// </summary>
            public int Length
            {
                get
                {
                    // Counts whole registers only: unformatted "ABCDE" gives 5 / 4 = 1 until
                    // Format pads it to "000ABCDE", which gives 2.
                    return hexText.Length / 4;
                }
                // The value is ignored; assigning only asks the view to re-read Text and Length.
                set
                {
                    OnPropertyChanged(nameof(Text));
                    OnPropertyChanged(nameof(Length));
                }
            }

            /// <summary>
            /// Lässt den HexText als DecText ausgeben und neue decText konvertieren
            /// </summary>
            public string DecText
            {
                get
                {
                    return decText;
                }
                set
                {
                    if (!String.IsNullOrEmpty(value))
                    {
                        int number;
                        if (int.TryParse(value, out number))
                        {
                            decText = value;
                            // The hex form is derived from the number, not copied from the input:
                            // "26" gives "1A", and "-1" gives "FFFFFFFF", which Data later reads
                            // as two 0xFFFF registers.
                            hexText = Dec.ToString("X");
                        }
                        OnPropertyChanged("Text");
                    }
                }
            }

            /// <summary>
            /// Konvertiert den DecText und gibt diesen in Dec aus
            /// </summary>
            public int Dec
            {
                get
                {
                    // A box the user cleared (the Text setter empties decText) reads as 0.
                    return String.IsNullOrEmpty(decText) ? 0 : int.Parse(decText);
                }
                set
                {
                    // Goes through DecText, so hexText is updated as well.
                    DecText = value.ToString() ?? "";
                    OnPropertyChanged("Text");
                }
            }

            /// <summary>
            /// Lässt den DecText als HexText ausgeben und neue hextText konvertieren
            /// </summary>
            public string HexText
            {
                get
                {
                    return hexText;
                }
                set
                {
                    if (!String.IsNullOrEmpty(value))
                    {
                        int number;
                        // Up to eight hex digits are accepted, and a value with the top bit set
                        // parses as a negative int: "FFFFFFFF" gives decText "-1". Longer or
                        // non-hex input leaves both texts unchanged.
                        if (int.TryParse(value, NumberStyles.HexNumber, null, out number))
                        {
                            if (String.IsNullOrEmpty(value))
                                value = "";
                            // Stored as typed, unpadded and in its original case, until Format
                            // normalizes it.
                            hexText = value;
                            decText = int.Parse(value, NumberStyles.HexNumber).ToString() ?? "";
                            OnPropertyChanged("Text");
                        }
                    }
                }
            }

            /// <summary>
            /// Gibt die Text als ushort Array in Hex aus
            /// </summary>
            public ushort[] Data
            {
                get
                {
                    // Each group of four hex digits becomes one register, in text order:
                    // "000100AB" gives [0x0001, 0x00AB]. A trailing group shorter than four digits
                    // is dropped, which is why callers format first.
                    string text = HexText;
                    ushort[] ret = new ushort[text.Length / 4];
                    int i = 0;
                    for (int p = 0; !(p + 4 > text.Length); p += 4)
                    {
                        ret[i] = ushort.Parse(text.Substring(p, 4), NumberStyles.HexNumber);

                        ++i;
                    }
                    return ret;
                }
                set
                {
                    // Clearing first makes each later append start from empty text, so [1, 0xAB]
                    // builds "0001" and then "000100AB".
                    Text = "";
                    foreach (ushort i in value)
                    {
                        Text += i.ToString("X").PadLeft(4, '0');
                    }
                }
            }

            /// <summary>
            /// Only asks the view to re-read Text; nothing is parsed or converted here.
            /// </summary>
            public void TextChanged()
            {
                OnPropertyChanged("Text");
            }

            public RelayCommand textChangedCmd { get; private set; }
        }
    }
}
