/*
 * Holds the COM settings chosen for one serial port name and the commands that create, confirm or
 * reset them. Entries live in DataManager.ComPortData keyed by port name, and a null ComSettings
 * means the port has no settings of its own and falls back to DataManager.DefaultComSettings.
 * Create seeds settings from the defaults and saves. Confirm copies an edited instance back into
 * the shared entry, pushes it to the drives on that port through ComSettingsVM.ApplySettings, and
 * asks the live ComPortVM to reapply. Default does the same push with default values and then
 * clears the settings, and each of these ends by saving the settings file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SinusManager.Model;
using System.Linq;

namespace SinusManager.ViewModel
{
    public class ComPortData : ObservableObject
    {
        // Data
        private string port;
        /// <summary>
        /// Null means no settings of its own; HasComSettings reads this field, and the setter
        /// raises change notices for both.
        /// </summary>
        private ComSettingsVM comSettings = null;

        // Commands
        public RelayCommand DeleteCmd { get; private set; }
        public RelayCommand CreateCmd { get; private set; }
        public RelayCommand ConfirmCmd { get; private set; }

        /// <summary>
        /// Only constructors that chain to this one get the three commands.
        /// </summary>
        public ComPortData()
        {
            CreateCmd = new RelayCommand(() => Create());
            DeleteCmd = new RelayCommand(() => Delete());
            ConfirmCmd = new RelayCommand(() => Confirm());
        }

        /// <summary>
        /// The XML record becomes a ComSettingsVM through its XML constructor, which first applies
        /// the Globals picks and then replaces them with the stored values.
        /// </summary>
        public ComPortData(DataManager.ComSettingsXML comSettings) : this()
        {
            Port = comSettings.port;

            if (comSettings != null)
            {
                ComSettings = new ComSettingsVM(comSettings);
            }
        }


        public ComPortData(string port, ComSettingsVM comSettings) : this()
        {
            Port = port;
            ComSettings = comSettings;
        }

        public ComPortData(string name, string port)
        {
            Port = port;
            ComSettings = null;
        }

        private void Create()
        {
            // Starts from a copy of the default settings, so the new entry matches the defaults
            // until it is edited.
            ComSettings = new ComSettingsVM(DataManager.DefaultComSettings);
            ComPortManager.dataManager.SaveComSettingsFile();
        }

        private void Delete()
        {
            // Ask user for confirmation
            System.Windows.MessageBoxResult result;
            result = View.MessageBoxTORLERIO.Show(
                new View.MessageBoxTORLERIO.MsgBoxParams()
                {
                    ButtonLayout = View.NFOBoxButton.YesNo,
                    YesText = (string)App.Current.FindResource("TxtConfirm"),
                    NoText = (string)App.Current.FindResource("TxtCancel"),
                    IsError = false,
                    Text = (string)App.Current.FindResource("ToolTipDeleteComSetting"),
                    Title = (string)App.Current.FindResource("DiaDeleteCOMsetting")
                }
            );
            // Only an explicit Yes resets; any other result, including closing the box, leaves the
            // settings as they are.
            if (result == System.Windows.MessageBoxResult.Yes)
                Default();
        }

        /// <summary>
        /// Writes the edited copy back into the shared data and pushes it to the drives. It then
        /// saves and tells the port, if it is plugged in, to reapply its settings.
        /// </summary>
        public void Confirm()
        {
            // When the port has no entry, the edit is still applied and saved but is not stored in
            // the shared data.
            if (DataManager.ComPortData.ContainsKey(Port))
                DataManager.ComPortData[Port].ComSettings = ComSettings;

            ComSettings.ApplySettings(Port);
            ComPortManager.dataManager.SaveComSettingsFile();
            ComPortVM comPort = ComPortManager.FindComPortVM(port);
            if (comPort != null)
                comPort.ConfirmCOMSettingsChange();
        }

        public void Default()
        {
            ComPortVM comPort = ComPortManager.FindComPortVM(port);

            // Select default ComSettings
            var info = GetDefaultInverterInfo();
            // The default values are written into the current instance before it is dropped, so
            // the drives and the live port receive them.
            ComSettings.ComDataBits.Select(info.ComDataBits);
            ComSettings.ComBaudRates.Select(info.ComBaudRate);
            ComSettings.StopBits.Select(info.ComStopBits);
            ComSettings.Paritys.Select(info.ComParity);
            ComSettings.Protocols.Select(info.Protocol);

            // Save changes
            ComSettings.ApplySettings(Port);
            if (comPort != null)
                comPort.ConfirmCOMSettingsChange();

            // Cleared only after the push, since ApplySettings and ConfirmCOMSettingsChange work
            // on this instance; from here on HasComSettings is false.
            ComSettings = null;

            // Remove comPort from xml
            if (DataManager.ComPortData.ContainsKey(Port))
                DataManager.ComPortData[Port].ComSettings = ComSettings;

            // The save runs after the shared entry has been set to null, so it sees the cleared
            // state.
            ComPortManager.dataManager.SaveComSettingsFile();
        }

        public string DisplayName { get { return port; } }

        public string Port { get => port; set { port = value; OnPropertyChanged("Port"); OnPropertyChanged("DisplayName"); } }

        public ComSettingsVM ComSettings { get => comSettings; set { comSettings = value; OnPropertyChanged("ComSettings"); OnPropertyChanged("HasComSettings"); } }

        public bool HasComSettings { get => comSettings != null; }

        /// <summary>
        /// Falls back to GetDefaultInverterInfo when the port has no settings of its own; in both
        /// cases ComPort is this port's name.
        /// </summary>
        public ZenvoRia.BasicInverterInfo GetBasicInverterInfo()
        {
            if (ComSettings != null)
            {
                var info = new ZenvoRia.BasicInverterInfo()
                {
                    ComPort = Port,
                    ComBaudRate = comSettings.ComBaudRates.Value,
                    ComDataBits = comSettings.ComDataBits.Value,
                    ComParity = comSettings.Paritys.Value,
                    ComStopBits = comSettings.StopBits.Value,
                    Protocol = comSettings.Protocols.Value,
                };

                return info;
            }
            else
            {
                return GetDefaultInverterInfo();
            }

        }

        /// <summary>
        /// Values are read from the shared DataManager.DefaultComSettings at call time, so later
        /// changes to the defaults show up here.
        /// </summary>
        public ZenvoRia.BasicInverterInfo GetDefaultInverterInfo()
        {
            var info = new ZenvoRia.BasicInverterInfo()
            {
                ComPort = Port,
                ComBaudRate = DataManager.DefaultComSettings.ComBaudRates.Value,
                ComDataBits = DataManager.DefaultComSettings.ComDataBits.Value,
                ComParity = DataManager.DefaultComSettings.Paritys.Value,
                ComStopBits = DataManager.DefaultComSettings.StopBits.Value,
                Protocol = DataManager.DefaultComSettings.Protocols.Value,
            };

            return info;
        }
    }
}
