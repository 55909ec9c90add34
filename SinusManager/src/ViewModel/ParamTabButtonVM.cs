/*
 * Drives one tab button. Its command opens the tab named by Name through the shared tab bar in
 * ComPortManager, or clears the page when the tab is already selected. It also serves as the
 * ISyncer handed to its ParamFrameVM, keeping its sync status in a StatusSyncer and raising Status
 * when StatusChanged is called.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace SinusManager.ViewModel
{
    public class ParamTabButtonVM : ObservableObject, ISyncer
    {
        private bool isSelected;
        private StatusSyncer statusSyncer;

        public string Name { get; set; }
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public RelayCommand OpenTabCmd { get; private set; }

        public ParamTabButtonVM(InverterBaseVM inverter, string name)
        {
            // The syncer must exist before Status is set, because Status reads and writes through
            // it.
            statusSyncer = new StatusSyncer(this, inverter);
            Status = SyncStatus.OK;
            IsSelected = false;
            Name = name;
            OpenTabCmd = new RelayCommand(() => OpenTab());
        }

        private void OpenTab()
        {
            // Clicking an already selected tab toggles it off, which empties the page.
            if (!IsSelected)
            {
                ComPortManager.ParamTabBar.OpenTab(Name);
            }
            else
            {
                ComPortManager.ParamTabBar.ClearFrame();
            }
        }

        public StatusSyncer StatusSyncer
        {
            get { return statusSyncer; }
        }

        public void StatusChanged()
        {
            OnPropertyChanged(nameof(Status));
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
                OnPropertyChanged(nameof(Status));
            }
        }
    }
}
