/*
 * Abstract view-model for one entry in the list of COM slots, which WPF views bind to for display
 * and context-menu actions. The constructor wires three commands that hand the slot to
 * ComPortManager or CustomCmdModbusVM or open its log dialog. Most capability flags and device
 * commands are virtual with inert defaults (false, empty string, null command), so subclasses
 * switch features on by overriding them. Sync status is kept in a lazily created StatusSyncer, and
 * Status changes are raised here as property notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelreLor;
using SinusManager.View;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SinusManager.ViewModel
{
    public abstract class ComSlotVM : ObservableObject, ISyncer
    {
        public ComSlotVM()
        {
            OpenComPortCmd = new RelayCommand(() => OpenComPort());
            OpenModbusCmd = new RelayCommand(() => OpenModbus());
            OpenLogCmd = new RelayCommand(() => OpenLog());
        }

        public RelayCommand OpenComPortCmd { get; private set; }
        private void OpenComPort()
        {
            // Passes the whole slot, not just its port, so the manager can work with the slot's
            // own state.
            ComPortManager.OpenComSlot(this);
        }

        public override string ToString()
        {
            // Lists and combo boxes that show the object without a template display its Name
            // through this.
            return Name;
        }
        public RelayCommand OpenModbusCmd { get; private set; }
        private void OpenModbus()
        {
            CustomCmdModbusVM.Open(this);
        }
        public RelayCommand OpenLogCmd { get; private set; }
        public void OpenLog()
        {
            // Log dialogs are looked up by the slot's port object, so a slot only has a log if a
            // dialog was registered under that same port instance; otherwise the call throws.
            if (ComPortManager.LogDialogs.ContainsKey(torlerioComPort))
            {
                ComPortManager.LogDialogs[torlerioComPort].Open();
            }
            else
            {
                throw new ArgumentNullException();
            }
        }
        public virtual TORLERIOComPort torlerioComPort { get; set; }
        private BitmapImage image;
        protected bool isSelected;

        public BitmapImage Image
        {
            get { return image; }
            set { image = value; OnPropertyChanged("Image"); }
        }
        public virtual string Port { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, so bindings and ToString get a value before
        /// a name is assigned.
        /// </summary>
        protected string name = "";
        public virtual string Name
        {
            get { return name; }
            set { name = value; OnPropertyChanged("Name"); }
        }
        /// <summary>
        /// The base slot has no serial number: it reads as empty and ignores writes until a
        /// subclass overrides it.
        /// </summary>
        public virtual string SerialNumber { get { return ""; } set { } }
        /// <summary>
        /// This initializer runs for every new slot, so the WPF application and its resources must
        /// be loaded before any slot is constructed.
        /// </summary>
        protected string fullName = (string)Application.Current.FindResource("ConUnidentified");
        public virtual string FullName
        {
            get { return fullName; }
            set { fullName = value; OnPropertyChanged("FullName"); }
        }

        public virtual bool IsBusy
        {
            get => isBusy;
            set { isBusy = value; OnPropertyChanged("IsBusy"); }
        }

        public virtual bool NoPower { get; set; }
        protected bool hasDisconnected = false;
        public virtual bool HasDisconnected { get; set; } = false;
        public virtual bool UsbDisconnected { get; set; }

        public virtual bool IsComplete => false;
        /// <summary>
        /// True for any file-backed slot even when IsComplete is false, so file entries count as
        /// ready without the completeness check.
        /// </summary>
        public virtual bool IsCompleteOrFile => IsComplete || this is InverterFileVM;

        public virtual bool IsUnreadSlave => false;

        public virtual bool CanFWUpdate => false;
        public virtual bool CanCalibrateVolt => false;

        public bool IsSelected
        {
            get { return isSelected; }
            set { isSelected = value; OnPropertyChanged("IsSelected"); }
        }
        private bool contextMenuOpen = false;
        public bool ContextMenuOpen
        {
            get { return contextMenuOpen; }
            set { contextMenuOpen = value; OnPropertyChanged("ContextMenuOpen"); }
        }

        public virtual bool InverterInfoPanelCreated => false;

        private bool isBusy = false;

        protected string defaultName = "";
        public virtual string DefaultName
        {
            get => defaultName; set
            {
                defaultName = value;
                OnPropertyChanged("DefaultName");
            }
        }

        /// <summary>
        /// A null command leaves a bound button or menu item with no action; subclasses override
        /// these getters to expose the actions they support.
        /// </summary>
        public virtual RelayCommand FactoryResetCmd { get => null; protected set { } }
        public virtual RelayCommand EraseElogCmd { get => null; protected set { } }
        public virtual RelayCommand ResetOvrldCmd { get => null; protected set { } }
        public virtual RelayCommand UpdateFWCmd { get => null; protected set { } }
        public virtual RelayCommand ResetEoutCmd { get => null; protected set { } }
        public virtual RelayCommand CalibrateVoltCmd { get => null; protected set { } }
        public virtual RelayCommand OpenGraphCmd { get => null; protected set { } }
        public virtual RelayCommand OpenChangeFWDialogCmd { get => null; protected set { } }
        public virtual RelayCommand SaveCmd { get => null; protected set { } }
        public virtual RelayCommand SaveAsCmd { get => null; protected set { } }
        public virtual RelayCommand CloseCmd { get => null; protected set { } }
        public virtual RelayCommand ScanForSlavesCmd { get => null; protected set { } }
        public virtual RelayCommand RenameCmd { get => null; protected set { } }
        public virtual RelayCommand ChangeInverterIDCmd { get => null; protected set { } }
        public virtual RelayCommand ChangeComSettingsCmd { get => null; protected set { } }
        public virtual RelayCommand OpenFileLocationCmd { get => null; protected set { } }
        public virtual RelayCommand CloseAllCmd { get => null; protected set { } }
        public virtual RelayCommand PrintCmd { get => null; protected set { } }

        // helpers:
        public MainViewModel MainViewModel => MainViewModel.instance;
        /// <summary>
        /// Created on first read of StatusSyncer, so nothing is allocated for slots whose status is
        /// never used.
        /// </summary>
        private StatusSyncer statusSyncer;
        public StatusSyncer StatusSyncer
        {
            get
            {
                if (statusSyncer == null)
                {
                    // The slot passes itself as the syncer's owner; the second argument is left
                    // null.
                    statusSyncer = new StatusSyncer(this, null);
                }
                return statusSyncer;
            }
        }


        // ISyncer:
        public void StatusChanged()
        {
            // Callback through which the syncer reports a change it made itself, so bindings read
            // Status again from the syncer.
            OnPropertyChanged("Status");
        }
        public SyncStatus Status
        {
            get
            {
                return StatusSyncer.Status;
            }
            set
            {
                StatusSyncer.Status = value;
                OnPropertyChanged("Status");
            }
        }

    }
}
