/*
 * View model for one inverter reached through a ComPortVM at a given ID. Construction binds every
 * relay command to a private handler. Once the inverter answers, SetUpInverter stores the model
 * and builds the display names and icon. SetUpSerialNumber then reads the serial number and looks
 * up a saved name and file path. Port name and connection flags are read from and written to
 * ComPort, so ComPort must be set before those members are used. Commands either queue work on
 * ComPortManager or open wizards and dialogs. graphNodes and graph track the parameters being
 * plotted.
 */
using CommunityToolkit.Mvvm.Input;
using WelreLor;
using ZenvoRia;
using ZalroRio;
using DorteVik;
using SinusManager.Model;
using SinusManager.View;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Globals = WelreLor.Globals;

namespace SinusManager.ViewModel
{
    public class InverterVM : InverterBaseVM
    {
        private GraphPlotterDialogVM graph;
        public List<ParamNodeVM> graphNodes = new List<ParamNodeVM>();
        private int inverterID = 0;
        private String serialNumber = "";
        
        /// <summary>
        /// Creates every command object here, and the other constructor chains to this one, so the
        /// commands exist before any view binds to them.
        /// </summary>
        public InverterVM()
        {
            UpdateFWCmd = new RelayCommand(() => UpdateFW());
            OpenGraphCmd = new RelayCommand(() => OpenGraph());
            EraseElogCmd = new RelayCommand(() => EraseElog());
            ResetEoutCmd = new RelayCommand(() => ResetEout());
            ResetOvrldCmd = new RelayCommand(() => ResetOvrld());
            FactoryResetCmd = new RelayCommand(() => FactoryReset());
            CalibrateVoltCmd = new RelayCommand(() => CalibrateVolt());
            ChangeInverterIDCmd = new RelayCommand(() => ChangeInverterID());
        }

        public InverterVM(ComPortVM com, int inverterID) : this()
        {
            Status = SyncStatus.UNIDENTIFIED;
            ComPort = com;
            isSelected = false;
            // torlerioComPort is read through ComPort, so its change is raised once ComPort has
            // been assigned.
            OnPropertyChanged("torlerioComPort");
            InverterID = inverterID;
            // Name is raised separately because its last fallback adds the inverter ID.
            OnPropertyChanged("Name");
        }

        /// <summary>
        /// Inverter is stored first; SetUpName and SetUpImage then build the display strings and
        /// pick the icon and InverterType from hwConfig.
        /// </summary>
        public void SetUpInverter(String hwConfig, TORLERIOSinus target)
        {
            Inverter = target;
            SetUpName(hwConfig, target);
            SetUpImage(hwConfig);
        }

        public String SetUpName(String hwConfig, TORLERIOSinus target)
        {
            int id = target.InverterID;
            string port = target.ComPort ?? "";
            // Example: hwConfig "Sinus G2 5.5 kW", port "COM3", ID 2 gives FullName "Sinus G2 5.5
            // kW on COM3 (ID:2)" and defaultName "G2 5.5 kW (COM3-2)"; a null port leaves an empty
            // port text.
            FullName = hwConfig + " on " + port + " (ID:" + id + ")";
            // Replace removes these substrings wherever they occur, not only at the start;
            // TrimStart then drops the space left in front.
            hwConfig = hwConfig.Replace("NFO", "");
            hwConfig = hwConfig.Replace("Sinus", "");
            hwConfig = hwConfig.TrimStart();
            defaultName = hwConfig + " (" + port + "-" + id + ")";
            OnPropertyChanged("Name");
            return FullName;
        }

        public void SetUpSerialNumber(TORLERIOSinus target)
        {
            // A missing HWConfig parameter gives "Type unknown", which does not contain "Optimal"
            // and so falls into the G2 branch.
            var hwConfig = target.GetParameter(ParameterFunction.HWConfig) == null ? "Type unknown" : target.GetParameter(ParameterFunction.HWConfig).ToString();
            // Each inverter type keeps its serial number at a different parameter address, so the
            // address follows the type decision.
            string serialAddr = "E00EF";
            if (hwConfig.Contains("Optimal"))
            {
                this.InverterType = SinusManager.ViewModel.InverterType.OPTIMAL;
            }
            else
            {
                this.InverterType = SinusManager.ViewModel.InverterType.G2; 
                serialAddr = "E00E6";
            }

            // Reads through Inverter, not target, so Inverter must already be set, as
            // SetUpInverter does.
            SerialNumber = ParamAsciiNodeVM.ValueToAscii(Inverter.GetParameter(serialAddr));
            if (!string.IsNullOrEmpty(SerialNumber))
            {
                // A serial number saved in DataManager.InverterNames replaces the user name and
                // file path for this inverter.
                if (DataManager.InverterNames.ContainsKey(SerialNumber))
                {
                    Name = DataManager.InverterNames[SerialNumber].name;
                    FilePath = DataManager.InverterNames[SerialNumber].filepath;
                }
            }
            else
            {
                // An empty read is stored as "NULL". That text is not empty, so SerialName then
                // shows it, for example "NULL (COM3-2)".
                SerialNumber = "NULL";
            }
            OnPropertyChanged("Name");
        }

        public void SetUpImage(String hwConfig)
        {
            if (hwConfig.Contains("Optimal"))
            {
                this.InverterType = SinusManager.ViewModel.InverterType.OPTIMAL;
                Image = (System.Windows.Media.Imaging.BitmapImage)Application.Current.Resources["OptimalIcon"];
            }
            else if (hwConfig.Contains("G2") || hwConfig.Contains("IxleRa Milkpump"))
            {
                this.InverterType = SinusManager.ViewModel.InverterType.G2;
                // The power rating is taken as the number before "kW", with or without a space
                // between number and unit: in "G2 5.5 kW" the scan finds "5.5".
                int endindex = hwConfig.IndexOf("kW");
                int startindex = 0;
                // The scan starts two characters before "kW" so it skips the character right
                // before the unit, which is either the space or the last digit. In "G2 5.5 kW" it
                // stops at the space at index 2 and takes "5.5 " from index 3. Index 0 is never
                // tested, and with no space the number starts at 0.
                for (int i = endindex-2; i > 0; i--)
                {
                    if(Char.IsWhiteSpace(hwConfig[i]))
                    {
                        startindex = i+1;
                        break;
                    }
                }
                // Throws if no "kW" is found or the text is no number; the decimal sign is a point.
                double outputKW = double.Parse(hwConfig.Substring(startindex, endindex-startindex).Trim(), System.Globalization.CultureInfo.InvariantCulture);
                // Example: 5.5 kW lies between the 2.2 and 7.5 limits and gets the medium icon;
                // 2.2 itself is small and 7.5 itself is big.
                if (outputKW <= 2.2)
                {
                    Image = (System.Windows.Media.Imaging.BitmapImage)Application.Current.Resources["G2SmallIcon"];
                }
                else if (outputKW >= 7.5)
                {
                    Image = (System.Windows.Media.Imaging.BitmapImage)Application.Current.Resources["G2BigIcon"];
                }
                else
                {
                    Image = (System.Windows.Media.Imaging.BitmapImage)Application.Current.Resources["G2MediumIcon"];
                }
            }
            else
            {
                // This branch leaves InverterType as it was.
                Image = (System.Windows.Media.Imaging.BitmapImage)Application.Current.Resources["UnidentifiedPortIcon"];                
            }
        }

        public override RelayCommand EraseElogCmd { get; protected set; }
        private void EraseElog()
        {
            // Like the two reset commands below, this queues a single command for this inverter
            // through ComPortManager.StartCommandThread as CommandType.OTHER.
            ComPortManager.StartCommandThread(new SendCommandArgs(this, new Command((int)Commands.EraseElogg), CommandType.OTHER), false);
        }

        public override RelayCommand ResetEoutCmd { get; protected set; }
        private void ResetEout()
        {
            ComPortManager.StartCommandThread(new SendCommandArgs(this, new Command(0x0900), CommandType.OTHER), false);
        }

        public override RelayCommand ResetOvrldCmd { get; protected set; }
        private void ResetOvrld()
        {
            ComPortManager.StartCommandThread(new SendCommandArgs(this, new Command(0x0B00), CommandType.OTHER), false);
        }
        public override RelayCommand UpdateFWCmd
        {
            get; protected set;
        }
        public void UpdateFW()
        {
            // Any exception while finding the port or reading the port data is logged to the port
            // and shown as a no-device message, and the update stops.
            try
            {
                TORLERIOComPort nfo = (TORLERIOComPort)ComPortManager.FindPort(Port);
                BasicInverterInfo info = Globals.Default;
                if (DataManager.ComPortData.ContainsKey(Port))
                {
                    info = DataManager.ComPortData[Port].GetBasicInverterInfo();
                }
                info.ComPort = torlerioComPort.Name;
                info.InverterID = InverterID;
            }
            catch(Exception ex)
            {
                torlerioComPort.Log(ex.Message, Inverter, Globals.LogType.ERROR);
                MessageBoxTORLERIO.Show(Application.Current.FindResource("MsgNoDevice").ToString(), Application.Current.FindResource("TxtNoResponse").ToString(), NFOBoxButton.OK,true);
                return;
            }

            // Firmware from 5000 up goes to the Optimal wizard, but only over MODBUS_RTU; any
            // other protocol shows an error instead. Lower firmware opens the G2 wizard.
            if (FirmwareVersion >= 5000)
            {
                if (Inverter.Protocol == Protocol.MODBUS_RTU)
                    new OptimalFlashWizardVM(this);
                else
                    MessageBoxTORLERIO.Show(Application.Current.FindResource("MsgFWProtocolWrong").ToString(), Application.Current.FindResource("MsgFWProtocolWrongTitle").ToString(), NFOBoxButton.OK, true);
            }
            else
            {
                new G2FlashWizardVM(this);
            }
        }
        public override RelayCommand CalibrateVoltCmd
        {
            get; protected set;
        }
        private void CalibrateVolt()
        {
            VoltCalibrationDialogVM.Open(this);
        }
        public override RelayCommand FactoryResetCmd
        {
            get; protected set;
        }
        private void FactoryReset()
        {
            ComPortManager.FactoryReset(this);
        }

        public override RelayCommand OpenGraphCmd
        {
            get; protected set;
        }
        public void OpenGraph()
        {
            // The dialog view model is kept so that later adds and removes also reach the open
            // graph.
            graph = GraphPlotterDialogVM.Open(this);
        }

        /// <summary>
        /// graphNodes never holds the same node twice, but the node is passed to an open graph even
        /// when it was already listed.
        /// </summary>
        public void AddParamToGraph(ParamNodeVM node)
        {
            if (!graphNodes.Contains(node))
            {
                graphNodes.Add(node);
            }
            if (graph != null)
                graph.AddParameter(node);
        }

        public void RemoveParamFromGraph(ParamNodeVM node)
        {
            // Monitoring is switched off even when the node was not in the list.
            node.IsMonitoring = false;
            if (graphNodes.Contains(node))
            {
                graphNodes.Remove(node);
            }
            if (graph != null)
                graph.RemoveParameter(node);
        }

        /// <summary>
        /// IsComplete and IsCompleteOrFile follow Inverter.IsComplete, which changes without a
        /// notice from this class, so callers raise them here.
        /// </summary>
        public void UpdateBindings()
        {
            OnPropertyChanged("IsComplete");
            OnPropertyChanged("IsCompleteOrFile");
        }

        public override RelayCommand ChangeInverterIDCmd
        {
            get; protected set;
        }
        private void ChangeInverterID()
        {
            if (Inverter != null)
            {
                ComPortManager.GetInverterInfoPanel(Inverter).OpenInverterIDDialog();
            }
        }

        /// <summary>
        /// Order of precedence: the name set by the user, then the serial name when
        /// Globals.UseSerialName is on, then DefaultName, then a name built from the inverter or
        /// port. Example: with no names, no Inverter and port "COM3" with ID 2, the result is
        /// "COM3-2". An ID of -1 adds no suffix.
        /// </summary>
        public override String Name
        {
            get
            {
                if (!string.IsNullOrEmpty(name))
                    return name;
                else if (Globals.UseSerialName && !string.IsNullOrEmpty(SerialName))
                    return SerialName;
                else if (!string.IsNullOrEmpty(DefaultName))
                    return DefaultName;
                else
                {
                    String str = "NULL";
                    if (Inverter != null)
                        str = Inverter.Name;
                    else if (torlerioComPort != null)
                        str = torlerioComPort.Name;
                    if (InverterID != -1)
                        str += "-" + InverterID;
                    return str;
                }
            }
            set
            {
                name = value;
                OnPropertyChanged("Name");
            }
        }

        public override string DefaultName
        {
            get
            {
                // With serial names on, this is SerialName, which itself falls back to defaultName
                // when no serial number has been read.
                return (Globals.UseSerialName ? SerialName : defaultName);
            }
        }
        public String SerialName
        {
            get
            {
                if (string.IsNullOrEmpty(SerialNumber))
                    return defaultName;
                // Example: serial "1234" on port "COM3" with ID 2 gives "1234 (COM3-2)".
                return SerialNumber + " (" + Port + "-" + InverterID + ")";
            }
        }
        public override string SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                serialNumber = value;
                OnPropertyChanged("SerialNumber");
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
                OnPropertyChanged("InverterID");
            }
        }
        public ComPortVM ComPort { get; set; }
        public override TORLERIOComPort torlerioComPort
        {
            get
            {
                return ComPort.torlerioComPort;
            }
        }
        public override String Port
        {
            get
            {
                return ComPort.Port;
            }
        }
        public override Boolean NoPower
        {
            get
            {
                return ComPort.NoPower;
            }

            set
            {
                ComPort.NoPower = value;
            }
        }
        public override Boolean HasDisconnected
        {
            get
            {
                return ComPort.HasDisconnected;
            }

            set
            {
                ComPort.HasDisconnected = value;
            }
        }

        public override Boolean UsbDisconnected
        {
            get
            {
                return ComPort.UsbDisconnected;
            }

            set
            {
                ComPort.UsbDisconnected = value;
            }
        }
        /// <summary>
        /// False until an Inverter is assigned; IsUnreadSlave is the plain negation of this value.
        /// </summary>
        public override bool IsComplete
        {
            get
            {
                if (Inverter == null) return false;
                return Inverter.IsComplete;
            }
        }
        public override bool IsUnreadSlave
        {
            get
            {
                return !IsComplete;
            }
        }

        /// <summary>
        /// Both capability flags come from global settings. RefreshCanFWUpdate lets callers raise a
        /// change after Globals.EnableFactoryFunctions is switched.
        /// </summary>
        public override bool CanFWUpdate
        {
            get
            {
                return Globals.EnableFactoryFunctions;
            }
        }
        public override bool CanCalibrateVolt
        {
            get
            {
                return Globals.ShowHiddenParameters;
            }
        }
        public void RefreshCanFWUpdate()
        {
            OnPropertyChanged("CanFWUpdate");
        }
    }
}
