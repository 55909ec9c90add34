using ZenvoRia;

namespace SinusManager.ViewModel
{
    /// <summary>
    /// A parameter group shown as a foldable node; its children are built from the group and
    /// report their status to it.
    /// </summary>
    public class ParamGroupNodeVM : ParamNodeVM
    {
        public ParamGroupNodeVM(InverterBaseVM inverter, ParameterGroup group, ISyncer syncParent) : base(group, syncParent)
        {
            UpdateChildren(inverter);
        }

        /// <summary>
        /// Builds the children again from the group, e.g. when the error log has grown.
        /// </summary>
        public void UpdateChildren(InverterBaseVM inverter)
        {
            Nodes = CreateParamNodes(inverter, NodeM, this).Result;
            OnPropertyChanged("ChildCount");
        }

        public string ChildCount
        {
            get { return Nodes == null || Nodes.Count == 0 ? "{ Empty }" : "{ " + Nodes.Count + " }"; }
        }
    }
}
