/*
 * Keeps the lists behind the port panel: serial ports found on the bus, drives identified on them,
 * drive files opened from disk, and one list holding all drives. All collections are static, so
 * every ComPortPanelVM instance reads and writes the same data. UpdatePanel brings ComPorts in
 * line with a fresh list of TORLERIOComPort objects. AddPort and RemovePort keep allInverters, the
 * per-type lists and the portGroup map consistent with each other. portGroup maps a port name to
 * the drives found there, and ComSettingsVM.ApplySettings walks it to push settings.
 */
using SinusManager.Model;
using ZenvoRia;
using WelreLor;
using SinusManager.View;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace SinusManager.ViewModel
{
    class ComPortPanelVM
    {
        private static ObservableCollection<ComPortVM> comPorts = new ObservableCollection<ComPortVM>();
        private static ObservableCollection<InverterVM> identifiedPorts = new ObservableCollection<InverterVM>();
        private static ObservableCollection<InverterFileVM> inverterFiles = new ObservableCollection<InverterFileVM>();
        private static ObservableCollection<InverterBaseVM> allInverters = new ObservableCollection<InverterBaseVM>();
        /// <summary>
        /// Each list here holds at least one drive, because AddPort creates the list on first use
        /// and RemovePort drops the key once its list is empty.
        /// </summary>
        private static Dictionary<string, List<InverterVM>> portGroup = new Dictionary<string, List<InverterVM>>();


        public ComPortPanelVM()
        {
            
        }

        /// <summary>
        /// Brings ComPorts in line with the given list. Ports are matched by reference to their
        /// TORLERIOComPort, not by name.
        /// </summary>
        public void UpdatePanel(List<WelreLor.TORLERIOComPort> comportNodes)
        {
            bool remove;
            // Walks backwards so that removing index i does not shift the entries still to be
            // checked.
            for (int i = comPorts.Count - 1; i >= 0; i--)
            {
                remove = true;
                foreach (WelreLor.TORLERIOComPort node in comportNodes)
                {
                    // Reference comparison: a port object recreated under the same name counts as
                    // a new port, so the old VM is removed and a new one is added.
                    if (comPorts[i].torlerioComPort == node)
                    {
                        remove = false;
                        break;
                    }
                }
                if (remove)
                {

                    // A vanished port keeps its DataManager entry only if it has its own settings;
                    // entries that hold only defaults are dropped.
                    if (!DataManager.ComPortData[comPorts[i].Port].HasComSettings)
                        DataManager.ComPortData.Remove(comPorts[i].Port);

                    MainViewModel.instance.UpdateComPortData();
                    comPorts.Remove(comPorts[i]);
                }
            }

            bool add;
            foreach (WelreLor.TORLERIOComPort node in comportNodes)
            {
                add = true;
                // Ports removed above can no longer match, so only nodes without a VM get a new
                // one.
                foreach (ComPortVM port in ComPorts)
                {
                    if (port.torlerioComPort == node)
                    {
                        add = false;
                        break;
                    }
                }
                if (add)
                {
                    ComPorts.Add(new ComPortVM(node));
                }
            }
        }

        public ObservableCollection<ComPortVM> ComPorts { get => comPorts; set => comPorts = value; }
        /// <summary>
        /// Each read wraps the backing list in a new read-only view, so callers can watch it but
        /// cannot change it.
        /// </summary>
        public ReadOnlyObservableCollection<InverterVM> IdentifiedPorts { get => new ReadOnlyObservableCollection<InverterVM>(identifiedPorts); }
        public ReadOnlyObservableCollection<InverterFileVM> InverterFiles { get => new ReadOnlyObservableCollection<InverterFileVM>(inverterFiles); }
        public ReadOnlyObservableCollection<InverterBaseVM> AllInverters { get => new ReadOnlyObservableCollection<InverterBaseVM>(allInverters); }
        public Dictionary<string, List<InverterVM>> PortGroup { get => portGroup; }

        public InverterFileVM AddSimulatedPort(TORLERIOSinus simPort, string filePath)
        {
            InverterFileVM file = new InverterFileVM(simPort, filePath);

            // AddPort runs before Name and Image are set, so the file is already in the lists when
            // those values change.
            AddPort(file);

            file.Name = simPort.Name;
            file.Image = (System.Windows.Media.Imaging.BitmapImage)System.Windows.Application.Current.Resources["FileIcon"];

            return file;
        }

        public void RemovePort(InverterBaseVM port)
        {
            if (port is InverterVM inverter)
            {

                if (IdentifiedPorts.Contains(inverter))
                {
                    // Drops the key once its last drive goes, so a present key always means at
                    // least one drive on that port.
                    portGroup[port.Port].Remove(inverter);
                    if (portGroup[port.Port].Count == 0)
                        portGroup.Remove(port.Port);

                    identifiedPorts.Remove(inverter);
                }

            }else if(port is InverterFileVM file)
            {
                if (inverterFiles.Contains(file))
                {
                    inverterFiles.Remove(file);
                }

            }

            // Runs for either type, so a drive that is missing from its type list is still taken
            // out of allInverters.
            if (allInverters.Contains(port))
            { 
                allInverters.Remove(port);
            }
        }

        public void AddPort(InverterBaseVM inverter)
        {
            allInverters.Add(inverter);

            if (inverter is InverterFileVM)
                inverterFiles.Add((InverterFileVM)inverter);
            else if (inverter is InverterVM)
            {
                // The list is created for the first drive on a port name, and later drives on the
                // same name are appended to it.
                if (portGroup.ContainsKey(inverter.Port))
                {
                    portGroup[inverter.Port].Add((InverterVM)inverter);
                }
                else
                {
                    portGroup[inverter.Port] = new List<InverterVM>();
                    portGroup[inverter.Port].Add((InverterVM)inverter);
                }
                identifiedPorts.Add((InverterVM)inverter);
            }
        }

        /// <summary>
        /// Static, so a ComPortVM can clear every selection before selecting itself.
        /// </summary>
        public static void UnselectAll()
        {
            foreach (ComPortVM port in comPorts)
            {
                port.IsSelected = false;
            }

            foreach (InverterBaseVM inverter in allInverters)
            {
                inverter.IsSelected = false;
            }
        }

        /// <summary>
        /// Closing only takes the drive out of the panel lists.
        /// </summary>
        public void ClosePort(InverterBaseVM inverter)
        {
            RemovePort(inverter);
        }
    }
}
