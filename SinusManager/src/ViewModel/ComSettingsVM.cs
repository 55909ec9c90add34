/*
 * Edits one set of serial line settings (parity, stop bits, data bits, baud rate and protocol),
 * each as a ComboBoxVM over a fixed static list of options. An instance can be built from the
 * Globals picks, from the defaults, from a stored XML record, or as a copy of another instance,
 * and ComPortData holds one per port. SettingChangedCmd and ProtocolChangedCmd are the edit hooks:
 * the shared default instance writes its values into Globals, and any other instance saves the
 * settings file. ApplySettings writes the current values into every drive grouped under a port
 * name. SelectableProtocols limits the protocol choices to the flags a device version reports.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelreLor;
using ZenvoRia;
using ZalroRio;
using DorteVik;
using SinusManager.Model;
using SinusManager.View;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace SinusManager.ViewModel
{
    public class ComSettingsVM : ObservableObject
    {
        /// <summary>
        /// Flag set of the protocols the Protocols combo box may offer; it starts at the enum's
        /// default value, and the setter rebuilds the choices only when a new value differs.
        /// </summary>
        private Protocol selectableProtocols;

        private ComboBoxVM<Parity> paritys;
        private ComboBoxVM<StopBits> stopBits;
        private ComboBoxVM<int> comDataBits;
        private ComboBoxVM<int> comBaudRates;
        private ComboBoxVM<Protocol> protocols;

        /// <summary>
        /// The names are parsed when the type is first used, and Enum.Parse throws on any name the
        /// enum lacks.
        /// </summary>
        private static List<Parity> parityOptions = new List<Parity>()
        {
            StringToParity("Even"),
            StringToParity("Mark"),
            StringToParity("Odd"),
            StringToParity("None"),
            StringToParity("Space")
        };

        private static List<StopBits> stopBitOptions = new List<StopBits>()
        {
            StringToStopBits("None"),
            StringToStopBits("One"),
            StringToStopBits("OnePointFive"),
            StringToStopBits("Two")
        };

        private static List<int> comDataBitOptions = new List<int>()
        {
            7,
            8
        };

        /// <summary>
        /// Listed fastest first, and the combo box receives them in this order.
        /// </summary>
        private static List<int> comBaudRateOptions = new List<int>()
        {
            115200,
            57600,
            38400,
            19200,
            9600,
            4800,
            2400
        };

        private static List<Protocol> protocolOptions = new List<Protocol>()
        {
            StringToProtocol("TORLERIO_SERIAL"),
            StringToProtocol("MODBUS_RTU"),
            StringToProtocol("MODBUS_ASCII")
        };



        /// <summary>
        /// The combo boxes must exist before UpdateSettings runs, because the SelectableProtocols
        /// setter it triggers clears and refills Protocols.Items.
        /// </summary>
        public ComSettingsVM()
        {
            var ports = ComPortManager.GetSerialPortNames();

            //Load selectable options from model
            Paritys = new ComboBoxVM<Parity>(parityOptions);
            StopBits = new ComboBoxVM<StopBits>(stopBitOptions);
            ComDataBits = new ComboBoxVM<int>(comDataBitOptions);
            ComBaudRates = new ComboBoxVM<int>(comBaudRateOptions);
            Protocols = new ComboBoxVM<Protocol>(protocolOptions);

            //Select default settings
            UpdateSettings(null, System.IO.Ports.SerialPort.GetPortNames(), null);

            // Applied after UpdateSettings, so the Globals protocol replaces the first-item
            // selection made by the SelectableProtocols setter.
            ComBaudRates.Select(Globals.ComBaudRate);
            ComDataBits.Select(Globals.ComDataBits);
            Paritys.Select(Globals.ComParity);
            StopBits.Select(Globals.ComStopBits);
            Protocols.Select(Globals.Protocol);

            SettingChangedCmd = new RelayCommand(() => SettingsChanged());
            ProtocolChangedCmd = new RelayCommand(() => ProtocolChanged());
        }

        /// <summary>
        /// Only a null port switches to the defaults; a real port keeps the Globals picks from the
        /// base constructor.
        /// </summary>
        public ComSettingsVM(ComPortVM port) : this()
        {
            //New comPort
            if (port == null)
            {
                Paritys.Select(DataManager.DefaultComSettings.Paritys.Value);
                StopBits.Select(DataManager.DefaultComSettings.StopBits.Value);
                ComDataBits.Select(DataManager.DefaultComSettings.ComDataBits.Value);
                ComBaudRates.Select(DataManager.DefaultComSettings.ComBaudRates.Value);
                Protocols.Select(DataManager.DefaultComSettings.Protocols.Value);
            }
        }

        public ComSettingsVM(DataManager.ComSettingsXML comSettingsXML) : this()
        {
            // ValueToItem maps each stored value to its item, replacing the Globals selection set
            // in the base constructor.
            Paritys.Selection = Paritys.ValueToItem(comSettingsXML.parity);
            StopBits.Selection = StopBits.ValueToItem(comSettingsXML.stopBits);
            ComDataBits.Selection = ComDataBits.ValueToItem(comSettingsXML.dataBits);
            ComBaudRates.Selection = ComBaudRates.ValueToItem(comSettingsXML.baudRate);
            Protocols.Selection = Protocols.ValueToItem(comSettingsXML.protocol);
        }

        public ComSettingsVM(ComSettingsVM comSettingsVM) : this()
        {
            // Takes over the other instance's selected items, while this instance keeps its own
            // combo boxes.
            Paritys.Selection = comSettingsVM.Paritys.Selection;
            StopBits.Selection = comSettingsVM.StopBits.Selection;
            ComDataBits.Selection = comSettingsVM.ComDataBits.Selection;
            ComBaudRates.Selection = comSettingsVM.ComBaudRates.Selection;
            Protocols.Selection = comSettingsVM.Protocols.Selection;
        }

        public void UpdateSettings(ICOMSettings source, string[] ports, IVersion version)
        {
            // Without a version all three protocols are offered; with one, only the flags in
            // version.Protocols are offered.
            SelectableProtocols = version == null ? Protocol.TORLERIO_SERIAL | Protocol.MODBUS_RTU | Protocol.MODBUS_ASCII : version.Protocols;

            // With no source the current selections stay, apart from the protocol selection reset
            // that a new protocol set causes.
            if (source != null)
            {
                ComBaudRates.Select(source.ComBaudRate);
                ComDataBits.Select(source.ComDataBits);
                Paritys.Select(source.ComParity);
                StopBits.Select(source.ComStopBits);
                Protocols.Select(source.Protocol);
            }
        }

        /// <summary>
        /// Pushes the selections to every drive found on the named port. It does nothing for a
        /// port with no drives.
        /// </summary>
        public void ApplySettings(string portName)
        {
            // A null name is skipped before the lookup, since Dictionary.ContainsKey throws on a
            // null key.
            if (portName != null)
            {
                if (ComPortManager.ComPortPanel.PortGroup.ContainsKey(portName))
                {
                    foreach (InverterVM inverter in ComPortManager.ComPortPanel.PortGroup[portName])
                    {
                        // Every drive in the group gets the same five values, so drives that share
                        // a port name end up with matching line settings.
                        inverter.Inverter.ComDataBits = ComDataBits.Value;
                        inverter.Inverter.ComBaudRate = ComBaudRates.Value;
                        inverter.Inverter.ComStopBits = StopBits.Value;
                        inverter.Inverter.ComParity = Paritys.Value;
                        inverter.Inverter.Protocol = Protocols.Value;
                    }
                }
            }
        }

        private void SettingsChanged()
        {
            Modified = true;

            // Reference comparison: only the shared default instance itself updates Globals, while
            // a separate instance with equal values saves the file instead.
            if (this != DataManager.DefaultComSettings)
            {
                // While dataManager is null, the change is marked Modified but nothing is saved.
                if (ComPortManager.dataManager != null)
                    ComPortManager.dataManager.SaveComSettingsFile();
            }
            else
            {
                Globals.ComBaudRate = ComBaudRates.Selection.Value;
                Globals.ComDataBits = ComDataBits.Selection.Value;
                Globals.ComParity = Paritys.Selection.Value;
                Globals.ComStopBits = StopBits.Selection.Value;
                Globals.Protocol = Protocols.Selection.Value;
            }
        }

        private void ProtocolChanged()
        {
            Protocol comProtocol = Protocols.Value;

            // Example: MODBUS_RTU selects 8 data bits, even parity, one stop bit and 9600 baud;
            // MODBUS_ASCII differs with 7 data bits and 19200 baud. Any other value leaves the
            // selections unchanged.
            switch (comProtocol)
            {
                case Protocol.MODBUS_ASCII:
                    ComDataBits.Select(7);
                    Paritys.Select(Parity.Even);
                    StopBits.Select(System.IO.Ports.StopBits.One);
                    ComBaudRates.Select(19200);
                    break;

                case Protocol.TORLERIO_SERIAL:
                    ComDataBits.Select(8);
                    Paritys.Select(Parity.Even);
                    StopBits.Select(System.IO.Ports.StopBits.One);
                    ComBaudRates.Select(19200);
                    break;

                case Protocol.MODBUS_RTU:
                    ComDataBits.Select(8);
                    Paritys.Select(Parity.Even);
                    StopBits.Select(System.IO.Ports.StopBits.One);
                    ComBaudRates.Select(9600);
                    break;
            }

            // Runs after the presets so they are saved, or copied to Globals, just like a manual
            // edit.
            SettingsChanged();
        }

        /// <summary>
        /// ComPort is taken from Globals.ComPort rather than from any port tied to this instance;
        /// the other fields are the current selections.
        /// </summary>
        public BasicInverterInfo GetBasicInverterInfo()
        {
            BasicInverterInfo info = new BasicInverterInfo()
            {
                ComPort = Globals.ComPort,
                ComBaudRate = ComBaudRates.Value,
                ComDataBits = ComDataBits.Value,
                ComParity = Paritys.Value,
                ComStopBits = StopBits.Value,
                Protocol = Protocols.Value,
            };

            return info;
        }

        /// <summary>
        /// Adds an entry only when the name is new, so an existing entry and its settings are kept;
        /// the main view's port data refresh runs either way.
        /// </summary>
        public static void CreateComSettings(string port, ComSettingsVM settings)
        {
            if (!DataManager.ComPortData.ContainsKey(port))
            {
                DataManager.ComPortData.Add(port, new ComPortData(port, settings));
            }
            MainViewModel.instance.UpdateComPortData();
        }

        /// <summary>
        /// Set by SettingsChanged and never cleared within this class.
        /// </summary>
        public bool Modified { get; set; }

        public Protocol SelectableProtocols
        {
            get => selectableProtocols;

            set
            {
                if (selectableProtocols != value)
                {
                    selectableProtocols = value;

                    // Rebuilds the list in place when the combo box exists; the else branch covers
                    // a call made before the constructor has created it.
                    if (Protocols != null)
                        Protocols.Items.Clear();
                    else
                        Protocols = new ComboBoxVM<Protocol>(protocolOptions);
                    
                    // A protocol is offered when all of its bits are in the value; for example,
                    // TORLERIO_SERIAL | MODBUS_RTU offers those two protocols but not
                    // MODBUS_ASCII.
                    foreach (Protocol protocol in Enum.GetValues(typeof(Protocol)))
                    {
                        if ((value & protocol) == protocol)
                            Protocols.Items.Add(new CmbBoxItem<Protocol>(protocol));
                    }

                    // Selects the first offered protocol in enum order; if nothing was offered,
                    // this index throws.
                    Protocols.Selection = Protocols.Items[0];

                    OnPropertyChanged("SelectableProtocols");
                }
            }
        }

        /// <summary>
        /// Replacing a whole combo box raises a change notice, so bindings pick up the new
        /// instance.
        /// </summary>
        public ComboBoxVM<Parity> Paritys 
        {
            get => paritys;
            set
            {
                paritys = value;
                OnPropertyChanged("Paritys");
            }
        }

        public ComboBoxVM<StopBits> StopBits 
        {
            get => stopBits;
            set
            {
                stopBits = value;
                OnPropertyChanged("StopBits");
            }
        }

        public ComboBoxVM<int> ComDataBits 
        {
            get => comDataBits;
            set
            {
                comDataBits = value;
                OnPropertyChanged("ComDataBits");
            }
        }

        public ComboBoxVM<int> ComBaudRates 
        {
            get => comBaudRates;
            set
            {
                comBaudRates = value;
                OnPropertyChanged("ComBaudRates");
            }
        }

        public ComboBoxVM<Protocol> Protocols 
        {
            get => protocols;
            set
            {
                protocols = value;
                OnPropertyChanged("Protocols");
            }
        }

        public RelayCommand SettingChangedCmd { get; private set; }
        public RelayCommand ProtocolChangedCmd { get; private set; }

        /// <summary>
        /// Enum.Parse here is case-sensitive and throws ArgumentException on an unknown name.
        /// </summary>
        private static Parity StringToParity(string value)
        {
            return (Parity)Enum.Parse(typeof(Parity), value);
        }

        private static StopBits StringToStopBits(string value)
        {
            return (StopBits)Enum.Parse(typeof(StopBits), value);
        }

        private static Protocol StringToProtocol(string value)
        {
            return (Protocol)Enum.Parse(typeof(Protocol), value);
        }
    }

    public class ProtocolChangedEventArgs : EventArgs
    {
        public ProtocolChangedEventArgs() { }
    }
}
