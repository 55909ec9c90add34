/*
 * Abstract view model for one inverter slot: it holds a TORLERIOSinus unit together with its
 * communication state, inverter type, file path and firmware number. The constructor wires each
 * relay command to a method that hands the work to ComPortManager, FileManager or a dialog view
 * model. Setting Inverter copies the unit's firmware number into FirmwareVersion, which CompareFW
 * then reads. GetNodeByID and InverterInfoPanelCreated use the current unit to find its parameter
 * tab bar or info panel in ComPortManager.
 */
using CommunityToolkit.Mvvm.Input;
using ZenvoRia;
using OxyPlot;
using SinusManager.Model;
using SinusManager.View;
using Spire.Pdf;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SinusManager.ViewModel {
	public abstract class InverterBaseVM : ComSlotVM {
		protected TORLERIOSinus sinus = null;
		protected ComState comState = ComState.NONE;
		protected string filePath = "";
		private InverterType inverterType = InverterType.NULL;

		/// <summary>
		/// Commands are created here so they already exist when views bind to them.
		/// </summary>
		public InverterBaseVM() {
			CloseCmd = new RelayCommand(() => Close());
			SaveCmd = new RelayCommand(() => Save());
			SaveAsCmd = new RelayCommand(() => SaveAs());
			OpenChangeFWDialogCmd = new RelayCommand(() => OpenChangeFWDialog());
			RenameCmd = new RelayCommand(() => Rename());
			PrintCmd = new RelayCommand(() => Print());
			OpenFileLocationCmd = new RelayCommand(() => OpenFileLocation());
		}

        #region CloseCmd
        public override RelayCommand CloseCmd { get; protected set; }
        private void Close() {
			// An incomplete unit is closed with askForSave cleared. The result of
			// CloseInverter decides whether the dialogs below are closed as well.
			bool askForSave = true;
			if(!IsComplete) 
				askForSave = false;
			if(ComPortManager.CloseInverter(this, askForSave))
				if(this is InverterVM) {
					VoltCalibrationDialogVM.Close((InverterVM)this);
					GraphPlotterDialogVM.Stop((InverterVM)this);
				}
		}
		#endregion

		#region SaveCmd
		public override RelayCommand SaveCmd { get; protected set; }
		private void Save() {
			FileManager.SaveInverterFile(this);
		}
		#endregion

		#region SaveAsCmd
		public override RelayCommand SaveAsCmd { get; protected set; }
		private void SaveAs() {
			FileManager.SaveAsInverterFile(this);
		}
		#endregion

		#region OpenChangeFWDialogCmd
		public override RelayCommand OpenChangeFWDialogCmd { get; protected set; }
		public void OpenChangeFWDialog() {
			ChangeFWDialog dialog = new ChangeFWDialog();
			dialog.Owner = MainWindow.instance;
			dialog.FileName = Name;
			// Each known version becomes a combo item, and the one whose Fw equals the unit's
			// firmware is preselected; if none matches, SelectedItem stays unset. ShowDialog
			// blocks until the dialog closes.
			ObservableCollection<CmbBoxItem<ZenvoRia.Version>> cmbboxitems = new ObservableCollection<CmbBoxItem<ZenvoRia.Version>>();
			foreach(ZenvoRia.Version version in TORLERIOSinus.Versions) {
				CmbBoxItem<ZenvoRia.Version> cmbboxitem = new CmbBoxItem<ZenvoRia.Version>(version);
				if(version.Fw == Inverter.Fw) {
					dialog.SelectedItem = cmbboxitem;
				}
				cmbboxitems.Add(cmbboxitem);
			}
			dialog.ComboBoxItems = cmbboxitems;
			dialog.inverterBase = this;
			dialog.ShowDialog();
		}
		#endregion

		#region UpdateErrorLog
		public void UpdateErrorLog() {
			ELog.UpdateChildren(this);
			// The flag is cleared after the children are rebuilt, which marks the log update as
			// handled.
			torlerioComPort.ErrorLogHasUpdated = false;
		}
		#endregion

		#region CompareFW
		/// <summary>
		/// True for equal numbers or matching bands: other ≤4999 needs this ≤4999; other 5000–5099
		/// needs this ≤5099; other ≥5100 needs this ≥5100. For example, other 5050 with this 4900
		/// gives true, but other 4900 with this 5050 gives false.
		/// </summary>
		public bool CompareFW(InverterBaseVM other) {
			if(other.FirmwareVersion == FirmwareVersion)
				return true;
			else if(other.FirmwareVersion <= 4999) {
				if(FirmwareVersion <= 4999)
					return true;
			}
			else if(other.FirmwareVersion <= 5099) {
				if(FirmwareVersion <= 5099)
					return true;
			}
			else if(other.FirmwareVersion >= 5100) {
				if(FirmwareVersion >= 5100)
					return true;
			}
			return false;
		}
		#endregion

		#region GetNodeByID
		public ParamNodeVM GetNodeByID(string ID) {
            // The tab bar is looked up with the current unit as key; null is returned when no bar
            // is found or the ID is empty.
            ParamTabBarVM paramTabBar = ComPortManager.ParamTabBars[sinus];
            if (paramTabBar != null && !string.IsNullOrEmpty(ID)) {
                return paramTabBar.GetNodeByID(ID);
            }
            return null;
		}
		#endregion

		#region RenameCmd
		public override RelayCommand RenameCmd { get; protected set; }
		private void Rename() {
            if (Inverter != null) {
                ComPortManager.GetInverterInfoPanel(Inverter).OpenRenameDialog();
            }
		}
		#endregion

		#region PrintCmd
		public override RelayCommand PrintCmd { get; protected set; }
		public void Print() {
			ParamPrintDialogVM.Open(this);
		}
		#endregion

		#region OpenFileLocationCmd
		public override RelayCommand OpenFileLocationCmd { get; protected set; }
		private void OpenFileLocation() {
			// GetDirectoryName gives an empty or null result for a bare name or a root path, and
			// in that case Explorer is not started.
			string dir = Path.GetDirectoryName(Inverter.FileName);
			if(!string.IsNullOrEmpty(dir)) {
				Process.Start("explorer.exe", dir);
			}
		}
		#endregion
		public TORLERIOSinus Inverter {
			get {
				return sinus;
			}
			set {
				sinus = value;
                // A null unit leaves FirmwareVersion at its previous value; Status is raised
                // because it depends on the unit.
                if (Inverter != null) FirmwareVersion = Inverter.Fw;
                OnPropertyChanged("Inverter");
				OnPropertyChanged("Status");
			}
		}
		public ComState ComState {
			get {
				return comState;
			}
			set {
				comState = value;
				OnPropertyChanged("ComState");
			}
		}
		public InverterType InverterType {
			get {
				return inverterType;
			}
			set {
				inverterType = value;
				OnPropertyChanged("InverterType");
			}
		}
		public int FirmwareVersion { get; set; }
		public ParamGroupNodeVM ELog { get; set; }
		public string FilePath {
			get {
				return filePath;
			}
			set {
				filePath = value;
			}
		}
		/// <summary>
		/// True once ComPortManager holds an info panel for the current unit.
		/// </summary>
		public override bool InverterInfoPanelCreated { get { return ComPortManager.GetInverterInfoPanel(sinus) != null; } }
	}
}
