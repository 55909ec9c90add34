/*
 * View model for one tab's page of parameters. It builds node view models for a parameter group,
 * wraps them under a base node and creates the WPF view bound to itself. Reads, sends and copies
 * go to ComPortManager with the base node or this frame, while loading from the inverter and
 * marking saved go to the base node. A dispatcher timer sets AutoRefreshing for one short interval
 * after each refresh. Initialize runs asynchronously, so the base node and view may not exist yet
 * when the constructor returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ZalroRio;
using ZenvoRia;
using WelreLor;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;
using SinusManager.View;

namespace SinusManager.ViewModel
{
    public class ParamFrameVM : ObservableObject
    {
        private InverterBaseVM inverter;
        private ObservableCollection<ParamNodeVM> nodes;
        private ParamNodeVM baseNode;
        private DispatcherTimer refreshIconTimer;
        private string name;
        private bool autoRefreshing = false;
        public ParamFrameVM(InverterBaseVM inverter, ParameterGroup node, ISyncer syncParent)
        {
            this.inverter = inverter;
            GetParametersCmd = new RelayCommand(() => GetParameters());
            SendParametersCmd = new RelayCommand(() => SendParameters());
            CopyFromCmd = new RelayCommand(() => CopyFrom());
            CopyToCmd = new RelayCommand(() => CopyTo());
            // Initialize is async void: the constructor does not wait for it, and an exception
            // inside it does not reach the code creating the frame.
            Initialize(node, syncParent);
        }

        public async void Initialize(ParameterGroup node, ISyncer syncParent)
        {
            // The child nodes are built first because baseNode is constructed around the finished
            // collection.
            nodes = await ParamNodeVM.CreateParamNodes(inverter, node, syncParent);

            baseNode = new ParamNodeVM(node, syncParent, nodes);
            // The view is a WPF control, so it is created on the UI thread even if Initialize
            // resumes on another thread after the await.
            Application.Current.Dispatcher.Invoke(() => { 
                FrameView = new ParamFrameV();
                FrameView.DataContext = this;

            });
            AutoRefreshing = false;
        }

        public RelayCommand GetParametersCmd { get; private set; }
        public RelayCommand SendParametersCmd { get; private set; }
        public RelayCommand CopyFromCmd { get; private set; }
        public RelayCommand CopyToCmd { get; private set; }
        public void CopyTo()
        {
            InverterBaseVM target = ComPortManager.CopyDialog(string.Format((string)Application.Current.FindResource("DiaCopyGroupTo"), Name), inverter, this);
            if (target != null)
            {
                ComPortManager.CopyTo(this, target);
            }
        }

        public void CopyFrom()
        {
            InverterBaseVM source = ComPortManager.CopyDialog(string.Format((string)Application.Current.FindResource("DiaCopyGroupFrom"), Name), inverter, this);
            if (source != null)
            {
                // The source frame is looked up by this frame's name in the source inverter's tab
                // bar, and the copy targets ComPortManager.CurrentInverterVM rather than the
                // inverter field.
                ComPortManager.CopyTo(ComPortManager.ParamTabBars[source.Inverter].ParamFrames[Name], ComPortManager.CurrentInverterVM);
            }
        }

        public void GetParameters()
        {
            ComPortManager.GetParameters(baseNode, false);
        }

        public void GetFromInverter()
        {
            baseNode.GetFromInverter(false);
        }

        public void Saved()
        {
            baseNode.Saved();
        }
        /// <summary>
        /// Searches the top-level nodes in order: a parameter node matches on its ID, and a group
        /// is searched through its own GetNodeByID. The first match wins; a null or empty ID, or no
        /// match, gives null.
        /// </summary>
        public ParamNodeVM GetNodeByID(string ID)
        {
            if (!string.IsNullOrEmpty(ID))
                foreach (var node in Nodes)
                {
                    if (node.NodeM is ParameterNode)
                    {
                        if (((ParameterNode)node.NodeM).ID == ID)
                        {
                            return node;
                        }
                    }
                    else if (node.NodeM is ParameterGroup)
                    {
                        var tempNodeVM = node.GetNodeByID(ID);
                        if (tempNodeVM != null)
                            return node.GetNodeByID(ID);
                    }
                }
            return null;
        }
        public void SendParameters()
        {
            ComPortManager.SendParameters(baseNode, true);
        }

        public void ConfirmParameters()
        {
            ComPortManager.SendParameters(baseNode, true);
        }

        /// <summary>
        /// Starts the timer only when it is not already running, so repeated calls during one
        /// interval do not extend it.
        /// </summary>
        public void AutoRefresh()
        {
            if (refreshIconTimer == null)
            {
                refreshIconTimer = new DispatcherTimer();
                refreshIconTimer.Tick += new EventHandler(RefreshIcon_Tick);
            }
            if (!refreshIconTimer.IsEnabled)
            {
                int maxRate = 1000;
                // The interval is three quarters of Globals.RefreshRate, capped at 1000 ms: for
                // example 800 gives 600 ms, and 2000 gives 1500, which is capped to 1000.
                int rate = (int)(Globals.RefreshRate * 0.75);
                if (rate > maxRate)
                    rate = maxRate;
                refreshIconTimer.Interval = TimeSpan.FromMilliseconds(rate);
                AutoRefreshing = true;
                refreshIconTimer.Start();
            }

        }

        /// <summary>
        /// The first tick clears the flag and stops the timer, so AutoRefreshing stays true for a
        /// single interval.
        /// </summary>
        private void RefreshIcon_Tick(object sender, EventArgs e)
        {
            AutoRefreshing = false;
            refreshIconTimer.Stop();
        }

        /// <summary>
        /// Raises the notification without changing the value, so bindings read AutoRefreshing
        /// again.
        /// </summary>
        public void RefreshAutoRefreshing()
        {
            OnPropertyChanged(nameof(AutoRefreshing));
        }

        public ObservableCollection<ParamNodeVM> Nodes
        {
            get { return nodes; }
            set
            {
                nodes = value;
                OnPropertyChanged(nameof(Nodes));
            }
        }

        /// <summary>
        /// With no name set, Name falls back to baseNode, which exists only once Initialize has
        /// passed its await.
        /// </summary>
        public string Name { 
            // A name set here is shown instead of the group's name.
            get { return name ?? baseNode.Name; }
            set { name = value; OnPropertyChanged(nameof(Name)); }
        }

        public void OpenPage()
        {
            // No read is requested while the inverter is marked disconnected.
            if (!inverter.HasDisconnected)
                ComPortManager.GetParameters(baseNode, true);
        }

        public ParamNodeVM BaseNode
        {
            get { return baseNode; }
        }
        public InverterBaseVM InverterVM
        {
            get { return inverter; }
        }
        public bool AutoRefreshing
        {
            get
            {
                return autoRefreshing;
            }
            set
            {
                autoRefreshing = value;
                OnPropertyChanged(nameof(AutoRefreshing));
            }
        }

        public ParamFrameV FrameView { get; set; }
    }
}
