/*
 * View model for one physical serial port: it wraps a TORLERIOComPort, opens the settings dialog,
 * triggers slave scans and tracks connection state. On creation it makes sure
 * DataManager.ComPortData has an entry for the port name, and settings are read from that entry
 * with a fallback to the shared defaults. Connection state comes from two flags, UsbDisconnected
 * and NoPower. HasDisconnected can only return to false once both flags are clear, and Status
 * follows whichever fault was set.
 */
using WelreLor;
using ZenvoRia;
using SinusManager.View;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SinusManager.ViewModel
{
    public class ComPortVM : ComSlotVM
    {
        private SinusManager.View.ComSettingsDialog comSettingsDialog;

        private bool usbDisconnected = false;
        private bool noPower = false;
        
        public ComPortVM()
        {
            // The commands are built here so that both constructors get them; the TORLERIOComPort
            // overload chains to this one.
            ChangeComSettingsCmd = new RelayCommand(() => ChangeComSettings());
            CloseAllCmd = new RelayCommand(() => CloseAll());
            ScanForSlavesCmd = new RelayCommand(() => ScanForSlaves());
        }

        public ComPortVM(WelreLor.TORLERIOComPort com) : this()
        {
            // Status starts at UNIDENTIFIED and moves on only through the connection-state setters
            // below.
            Status = SyncStatus.UNIDENTIFIED;
            torlerioComPort = com;
            isSelected = false;
            OnPropertyChanged("torlerioComPort");

            // The entry created here has null settings, so ComSettings falls back to the defaults
            // until port-specific settings are saved.
            if (!Model.DataManager.ComPortData.ContainsKey(Port))
            {
                ComSettingsVM.CreateComSettings(Port, null);
            }

            LogDialogVM.Create(this);
            OnPropertyChanged("Name");
        }

        public void ConfirmCOMSettingsChange()
        {
            ComPortManager.ChangeCOMSettings(this);
        }

        public override RelayCommand ScanForSlavesCmd { get; protected set; }
        private void ScanForSlaves()
        {
            // Clears every port and drive first, so this port ends up as the only selected item.
            ComPortPanelVM.UnselectAll();
            ComPortManager.OpenComSlot(this);
            IsSelected = true;


        }

        public override RelayCommand ChangeComSettingsCmd { get; protected set; }
        private void ChangeComSettings()
        {
            comSettingsDialog = new SinusManager.View.ComSettingsDialog();
            comSettingsDialog.Owner = MainWindow.instance;

            // The dialog edits a new ComPortData around a new ComSettingsVM, so the stored
            // settings stay untouched until the dialog's Confirm copies them back.
            ComPortData tempData = null;

            if (Model.DataManager.ComPortData.ContainsKey(Port))
                tempData = Model.DataManager.ComPortData[Port];

            if (tempData == null)
            {
                // With no usable stored settings the dialog starts from the Globals picks, because
                // ComSettingsVM(ComPortVM) applies the defaults only when it is given null.
                tempData = new ComPortData(Port, new ComSettingsVM(this));
            }
            else
            {
                if (tempData.ComSettings != null)
                    tempData = new ComPortData(Port, new ComSettingsVM(tempData.ComSettings));
                else
                    tempData = new ComPortData(Port, new ComSettingsVM(this));
            }

            comSettingsDialog.ComPort = this;
            comSettingsDialog.ComPortData = tempData;
            comSettingsDialog.DataContext = tempData;
            // ShowDialog blocks until the modal window closes.
            comSettingsDialog.ShowDialog();
        }

        public override RelayCommand CloseAllCmd { get; protected set; }
        private void CloseAll()
        {
            ComPortManager.CloseAllOnPort(this.Port);
        }

        public override string ToString()
        {
            return Name;
        }

        public override string Name { get { return torlerioComPort.Name; } }

        public override string Port
        {
            // Returns "N/A" when there is no TORLERIOComPort, but Name above reads torlerioComPort directly.
            get
            {
                if (torlerioComPort != null)
                    return torlerioComPort.Name;
                else
                    return "N/A";
            }
        }

        /// <summary>
        /// Returns either the stored instance or the shared DataManager.DefaultComSettings object
        /// itself, so edits made through it reach that object.
        /// </summary>
        public ComSettingsVM ComSettings
        {
            get
            {
                if (Model.DataManager.ComPortData.ContainsKey(Port))
                {
                    if (Model.DataManager.ComPortData[Port].ComSettings != null)
                        return Model.DataManager.ComPortData[Port].ComSettings;
                }

                return Model.DataManager.DefaultComSettings;
            }
        }

        public override bool HasDisconnected
        {
            get => hasDisconnected;

            set
            {
                // Acts only on a real change; setting the same value raises nothing.
                if (value != HasDisconnected)
                {
                    // A request to clear is refused while either flag is still set: it falls
                    // through to the else branch and the value stays true.
                    if (!value && !NoPower && !UsbDisconnected)
                    {
                        torlerioComPort.Log(App.Current.FindResource("LogConnected")?.ToString() ?? "");
                        hasDisconnected = false;
                        Status = SyncStatus.OK;
                    }
                    else
                    {
                        hasDisconnected = true;
                        // A NOPOWER status takes precedence over the plain DISCONNECTED status.
                        if (Status != SyncStatus.NOPOWER)
                            Status = SyncStatus.DISCONNECTED;
                    }

                    OnPropertyChanged("HasDisconnected");
                }
            }
        }
        public override bool UsbDisconnected
        {
            get => usbDisconnected;

            set
            {
                usbDisconnected = value;

                // Example: with NoPower false, setting this to true marks the port DISCONNECTED,
                // and setting it back to false clears HasDisconnected, logs LogConnected and sets
                // Status to OK.
                if (usbDisconnected)
                {
                    // Status is written directly because the HasDisconnected setter does nothing
                    // when it is already true.
                    Status = SyncStatus.DISCONNECTED;
                    HasDisconnected = true;
                }
                else if(!NoPower)
                {
                    HasDisconnected = false;
                }
            }
        }
        public override bool NoPower
        {
            get => noPower;

            set
            {
                noPower = value;

                // Works like UsbDisconnected but sets NOPOWER, which the HasDisconnected setter
                // then leaves in place.
                if (noPower)
                {
                    Status = SyncStatus.NOPOWER;
                    HasDisconnected = true;
                }
                else if(!UsbDisconnected)
                {
                    HasDisconnected = false;
                }
            }
        }
    }
}
