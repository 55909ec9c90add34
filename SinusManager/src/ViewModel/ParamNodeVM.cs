/*
 * Wraps one parameter tree node in a bindable view model and builds the view models for a node's
 * children. Each instance holds its model node, an optional child collection and a StatusSyncer
 * tied to a parent syncer. Recursive methods such as Saved, GetFromInverter and SendToInverter
 * walk the children depth-first. Commands are created on first read and forward to virtual hooks
 * that subclasses override. CreateParamNodes emits one group view model per non-empty group, then
 * one view model per remaining parameter, with special handling for error-log entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

using ZenvoRia;
using WelreLor;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;

namespace SinusManager.ViewModel
{
    public class ParamNodeVM : ObservableObject, ISyncer
    {
        private BaseNode nodeM;
        private ObservableCollection<ParamNodeVM> nodes;

        private RelayCommand gotFocusCmd;
        private RelayCommand lostFocusCmd;
        private RelayCommand valueChangedCmd;
        private RelayCommand getParameterCmd;
        private RelayCommand sendParameterCmd;
        private RelayCommand addToMonitorCmd;

        private StatusSyncer statusSyncer;

        /// <summary>
        /// Leaves NodeM, Nodes and the syncer null, so Status reads UNIDENTIFIED, Status
        /// assignments are ignored and Modified reads false.
        /// </summary>
        public ParamNodeVM()
        {
            Name = "NULL";
        }

        /// <summary>
        /// With a null node nothing is set: Name, NodeM and the syncer all stay null.
        /// </summary>
        public ParamNodeVM(BaseNode node, ISyncer syncParent)
        {
            if (node != null)
            {
                statusSyncer = new StatusSyncer(this, syncParent);
                StatusSyncer.Parent = syncParent;
                // ReadOnly is still false at this point, so the Status setter does pass OK to the
                // new syncer.
                Status = SyncStatus.OK;
                Name = node.Name;
                NodeM = node;
            }
        }

        public ParamNodeVM(BaseNode node, ISyncer syncParent, ObservableCollection<ParamNodeVM> nodes) : this(node, syncParent)
        {
            Nodes = nodes;
        }

        /// <summary>
        /// Each command is built on first read and cached in its field, so later bindings get the
        /// same instance.
        /// </summary>
        public RelayCommand GotFocusCmd => gotFocusCmd ?? (gotFocusCmd = new RelayCommand(() => this.GotFocus()));

        /// <summary>
        /// The focus and value hooks do nothing here and exist for subclasses to override.
        /// </summary>
        public virtual void GotFocus()
        {
        }

        public RelayCommand LostFocusCmd => lostFocusCmd ?? (lostFocusCmd = new RelayCommand(() => this.LostFocus()));

        public virtual void LostFocus()
        {
        }

        public RelayCommand ValueChangedCmd => valueChangedCmd ?? (valueChangedCmd = new RelayCommand(() => this.ValueChanged()));

        public virtual void ValueChanged()
        {
        }

        public RelayCommand GetParameterCmd => getParameterCmd ?? (getParameterCmd = new RelayCommand(() => this.GetParameter()));

        public virtual void GetParameter()
        {
            ComPortManager.GetParameters(this, false);
        }

        public RelayCommand SendParameterCmd => sendParameterCmd ?? (sendParameterCmd = new RelayCommand(() => this.SendParameter()));

        /// <summary>
        /// Calls ConfirmParameter with onlyModified true before sending, so an overriding subclass
        /// can commit pending edits before ComPortManager sends this node.
        /// </summary>
        public virtual void SendParameter()
        {
            ConfirmParameter(true);
            ComPortManager.SendParameters(this, true);
        }

        public virtual void ConfirmParameter(bool onlyModified)
        {
        }

        public virtual void Save()
        {
        }

        public virtual void Refresh()
        {
        }

        /// <summary>
        /// The base version only recurses into the children; subclasses add the actual copying.
        /// </summary>
        public virtual void CopyFrom(Dictionary<string,ParamNodeVM> fromNodes, InverterBaseVM to)
        {
            if(Nodes != null)
            {
                foreach(ParamNodeVM node in Nodes)
                {
                    // When the target is an InverterFileVM, every child is copied. Otherwise a
                    // child must not be ReadOnly, and its model must either not be a hidden
                    // ParameterNode or be a non-hidden ParameterGroup. For example, a writable
                    // child whose model is a hidden ParameterNode is skipped when copying to a
                    // non-file target.
                    if(to is InverterFileVM || (!node.ReadOnly && ((!(node.NodeM is ParameterNode) || !(node.NodeM as ParameterNode).Hidden) || (node.NodeM as ParameterGroup != null && !(node.NodeM as ParameterGroup).Hidden))))
                        node.CopyFrom(fromNodes, to);
                }
            }
        }

        public RelayCommand AddToMonitorCmd => addToMonitorCmd ?? (addToMonitorCmd = new RelayCommand(() => this.AddToMonitor()));

        /// <summary>
        /// Works as a toggle: one call adds this node to the current InverterVM's graph and sets
        /// IsMonitoring, and the next call removes it. When CurrentInverterVM is not an InverterVM,
        /// nothing changes.
        /// </summary>
        public virtual void AddToMonitor()
        {
            if (ComPortManager.CurrentInverterVM is InverterVM)
                if (!IsMonitoring)
                {
                    (ComPortManager.CurrentInverterVM as InverterVM).AddParamToGraph(this);
                    IsMonitoring = true;
                }
                else
                {
                    (ComPortManager.CurrentInverterVM as InverterVM).RemoveParamFromGraph(this);
                    IsMonitoring = false;
                }
        }

        /// <summary>
        /// Clears Modified on this node and all its descendants; through the Modified setter, each
        /// one also gets status OK.
        /// </summary>
        public virtual void Saved()
        {
            Modified = false;
            if (Nodes != null)
            {
                foreach (ParamNodeVM node in Nodes)
                {
                    node.Saved();
                }
            }
        }

        /// <summary>
        /// Searches only the direct children, not deeper levels. It skips children whose model is
        /// not a ParameterNode and returns the first exact ID match, or null.
        /// </summary>
        public ParamNodeVM GetNodeByID(String ID)
        {
            foreach (ParamNodeVM pnvm in nodes)
            {
                if (pnvm.NodeM as ParameterNode != null)
                {
                    if ((pnvm.NodeM as ParameterNode).ID == ID)
                        return pnvm;
                }
            }
            return null;
        }

        /// <summary>
        /// Refreshes the children first and then raises ValueChanged on this node, so an override
        /// of ValueChanged sees the updated children.
        /// </summary>
        public virtual void GetFromInverter(bool onlyUnmodified)
        {
            if (Nodes != null)
            {
                foreach (ParamNodeVM node in Nodes)
                {
                    node.GetFromInverter(onlyUnmodified);
                }
            }
            ValueChanged();
        }

        public virtual void SendToInverter()
        {
            if (Nodes != null)
            {
                foreach (ParamNodeVM node in Nodes)
                {
                    node.SendToInverter();
                }
            }
            ValueChanged();
        }

        bool readOnly = false;
        bool isOpen = false;
        /// <summary>
        /// Nodes whose model is not a ParameterNode, such as groups, always report false.
        /// </summary>
        public bool Modified
        {
            get
            {
                if (NodeM == null || NodeM as ParameterNode == null)
                    return false;
                else
                    return modified;
            }
            // For a writable ParameterNode, the flag is mirrored to the model; a read-only model
            // forces the local flag back to false. Status is then NOTSYNCED when true is assigned
            // to a non-ReadOnly view model, and OK otherwise.
            set
            {
                modified = value;
                if (NodeM != null && NodeM as ParameterNode != null)
                {
                    if (!(NodeM as ParameterNode).ReadOnly)
                        nodeM.Modified = modified;
                    else
                        modified = false;
                }
                if (value == true && !ReadOnly)
                    Status = SyncStatus.NOTSYNCED;
                else
                    Status = SyncStatus.OK;
            }
        }

        bool modified = false;

        public bool IsOpen
        {
            get
            {
                return isOpen;
            }
            set
            {
                isOpen = value;
                this.OnPropertyChanged("IsOpen");
            }
        }

        public string Name { get; set; }

        public string Description
        {
            get
            {
                return NodeM.Description;
            }
        }


        public bool ReadOnly
        {
            get
            {
                return readOnly;
            }
            set
            {
                readOnly = value;
                this.OnPropertyChanged("ReadOnly");
            }
        }

        /// <summary>
        /// Reads the syncer's root, so it needs an instance built with a non-null node.
        /// </summary>
        public bool IsFromInverterFile
        {
            get
            {
                if (StatusSyncer.Root is InverterFileVM)
                    return true;
                else
                    return false;
            }
        }

        bool isMonitoring = false;
        public bool IsMonitoring
        {
            get
            {
                return isMonitoring;
            }
            set
            {
                isMonitoring = value;
                this.OnPropertyChanged("IsMonitoring");
            }
        }

        /// <summary>
        /// MinValue, MaxValue, ValueType and Range cast NodeM to ParameterNode, so they only apply
        /// to parameter nodes.
        /// </summary>
        public double MinValue
        {
            get
            {
                return (NodeM as ParameterNode).RealMin;
            }
        }

        public double MaxValue
        {
            get
            {
                return (NodeM as ParameterNode).RealMax;
            }
        }

        public string ValueType
        {
            get
            {
                return (NodeM as ParameterNode).Format.ToString() ?? "";
            }
        }

        public virtual string Range
        {
            get
            {
                return (NodeM as ParameterNode).Range;
            }
        }

        public BaseNode NodeM
        {
            get
            {
                return nodeM;
            }
            set
            {
                nodeM = value;
                this.OnPropertyChanged("NodeM");
            }
        }

        public ObservableCollection<ParamNodeVM> Nodes
        {
            get
            {
                return nodes;
            }
            set
            {
                nodes = value;
                this.OnPropertyChanged("Nodes");
            }
        }
        /// <summary>
        /// Null for instances built without a node.
        /// </summary>
        public StatusSyncer StatusSyncer { get { return statusSyncer; } }

        /// <summary>
        /// Raises the Status change only, so bindings re-read the value held by the syncer.
        /// </summary>
        public void StatusChanged()
        {
            this.OnPropertyChanged("Status");
        }


        /// <summary>
        /// Delegates to the syncer; assignments are ignored when there is no syncer or the view
        /// model is ReadOnly.
        /// </summary>
        public SyncStatus Status
        {
            get
            {
                if (StatusSyncer != null)
                    return StatusSyncer.Status;
                else
                    return SyncStatus.UNIDENTIFIED;
            }
            set
            {
                if (StatusSyncer != null && !ReadOnly)
                {
                    StatusSyncer.Status = value;
                    this.OnPropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// Despite its name, it returns a new collection holding only pn's direct children, one
        /// level deep. The result is empty when pn.Nodes is null, and changing it does not change
        /// pn.Nodes.
        /// </summary>
        public ObservableCollection<ParamNodeVM> Traverse(ParamNodeVM pn)
        {
            ObservableCollection<ParamNodeVM> foundNodes = new ObservableCollection<ParamNodeVM>();
            if (pn.Nodes != null)
                foreach (ParamNodeVM child in pn.Nodes)
                {
                    foundNodes.Add(child);
                }
            return foundNodes;
        }

        public static async Task<ObservableCollection<ParamNodeVM>> CreateParamNodes(InverterBaseVM ib, BaseNode baseNode, ISyncer syncParent)
        {
            ObservableCollection<ParamNodeVM> createdNodes = new ObservableCollection<ParamNodeVM>();
            // Records every parameter already placed, whether inside a group or emitted on its
            // own, so each parameter appears at most once.
            HashSet<ParameterNode> added = new HashSet<ParameterNode>();
            List<ParameterNode> paramNodes = baseNode.GetParameters<ParameterNode>();
            List<ParameterGroup> paramGroups = baseNode.GetParameters<ParameterGroup>();

            
            // All of a group's parameters are marked as placed, even hidden ones. A group with no
            // parameters produces nothing, and the group named "E-logg" is also stored as ib.ELog.
            foreach (ParameterGroup g in paramGroups)
            {
                foreach (ParameterNode n in g.GetParameters<ParameterNode>())
                {
                    added.Add(n);
                }
                List<ParameterNode> nodes = g.GetParameters<ParameterNode>();
                if (nodes.Count >= 1)
                {
                    ParamGroupNodeVM newNode = new ParamGroupNodeVM(ib, g, syncParent);
                    if (newNode != null)
                    {
                        if (g.Name == "E-logg")
                        {
                            ib.ELog = newNode;
                        }
                        createdNodes.Add(newNode);
                    }
                }
            }


            // skipNext, once set, is never cleared. For the rest of the loop, every parameter
            // except OPTIMAL info nodes is dropped. It is set when an E02 entry has HighValue 0,
            // or when an earlier entry set skipErrorLog. For example, with entries A (HighValue 5,
            // Value 3) and B (HighValue 0), both A and B are shown and everything after B is
            // skipped.
            bool skipErrorLog = false;
            bool firstElog = true;
            bool skipNext = false;

            ParamErrorNodeVM prevErrorNode = null;

            ParamAsciiNodeVM asciiNode = null;
            foreach (ParameterNode n in paramNodes)
            {
                if (added.Contains(n) || (n.Hidden && !Globals.ShowHiddenParameters))
                    continue;

                added.Add(n);
                // On OPTIMAL, an "E-logg…-info" parameter attaches to the most recently created
                // error node and clears it. Each error node therefore gets at most one info node,
                // and an info node with no pending error node is dropped.
                if (n.Name.StartsWith("E-logg") && n.Name.EndsWith("-info") && ib.InverterType == InverterType.OPTIMAL)
                {
                    if (prevErrorNode != null)
                    {
                        prevErrorNode.SetInfoNode(n);
                        prevErrorNode = null;
                    }
                }
                else
                {
                    if (skipNext)
                    {
                        skipErrorLog = true;
                        continue;
                    }

                    ParamNodeVM newNode;
                    if (!string.IsNullOrEmpty(n.ID) && n.ID.StartsWith("E02"))
                    {
                        // On OPTIMAL, a single header error node with no model is added before the
                        // first E02 entry.
                        if (firstElog && ib.InverterType == InverterType.OPTIMAL)
                        {
                            ParamNodeVM header = new ParamErrorNodeVM(null, null);
                            createdNodes.Add(header);
                            firstElog = false;
                        }

                        if (n.HighValue == 0 || skipErrorLog == true)
                            skipNext = true;

                        string ErrorText = "";
                        // The error text is the inverter Status option matching HighValue, and
                        // stays empty when no option matches.
                        ParameterNode inverterStatus = (n.Inverterinfo as TORLERIOSinus).GetParameter(ZalroRio.ParameterFunction.Status);
                        if (inverterStatus.FindOption(n.HighValue) != null)
                            ErrorText = inverterStatus.FindOption(n.HighValue).ToString();

                        if (n.HighValue == 0 || n.Value == 0)
                        {
                            skipErrorLog = true;
                        }

                        // On G2, the entry is shown as plain text: a name "E-logg-3" becomes "3 -
                        // " followed by the error text.
                        if (ib.InverterType == InverterType.G2)
                        {
                            newNode = new ParamTextNodeVM(n, syncParent);
                            newNode.Name = newNode.Name.Replace("E-logg-", "") + " - " + ErrorText;
                        }
                        else
                        {
                            // Kept in prevErrorNode so that a following info parameter can attach
                            // to it.
                            prevErrorNode = new ParamErrorNodeVM(n, syncParent);
                            newNode = prevErrorNode;
                        }
                    }
                    else if (n.ParameterOptions.Count > 0)
                    {
                        newNode = new ParamComboNodeVM(n, syncParent);
                    }
                    else if (n.Format == NumberFormat.ASCII)
                    {
                        // Only the last ASCII node is kept, so only that one gets Initialize
                        // below.
                        asciiNode = new ParamAsciiNodeVM(n, syncParent);
                        newNode = asciiNode;
                    }
                    else
                    {
                        newNode = new ParamTextNodeVM(n, syncParent);
                    }
                    if (newNode != null)
                    {
                        createdNodes.Add(newNode);
                    }

                }
            }

            // Runs after the loop so that Initialize receives the complete list of created nodes.
            if (asciiNode != null)
            {
                asciiNode.Initialize(createdNodes);
            }
            // All the work above is synchronous, and the result is returned in an already
            // completed task.
            return await Task.FromResult(createdNodes);
        }
    }
}
