using ZalroRio;
using ZenvoRia;

namespace SinusManager.ViewModel
{
    /// <summary>
    /// One error-log entry of an OPTIMAL drive. The entry (E02xx) holds the error code in its high
    /// byte and the operating hours below it; its "-info" parameter (E04xx) holds the current in
    /// 0.1 A in the low 16 bits and the voltage in V in the high 16 bits. Built without a node it
    /// is the header row of the log.
    /// </summary>
    public class ParamErrorNodeVM : ParamNodeVM
    {
        private ParameterNode infoNode;

        public ParamErrorNodeVM(BaseNode node, ISyncer syncParent) : base(node, syncParent)
        {
            ReadOnly = true;
        }

        public void SetInfoNode(ParameterNode node)
        {
            infoNode = node;
            OnPropertyChanged(string.Empty);
        }

        private ParameterNode Entry
        {
            get { return NodeM as ParameterNode; }
        }

        private double Current
        {
            get { return (infoNode.Value & 0xFFFF) / 10.0; }
        }

        private int Volt
        {
            get { return (infoNode.Value >> 16) & 0xFFFF; }
        }

        public string ErrorName
        {
            get
            {
                if (Entry == null) return "Error";
                return (Entry.Inverterinfo as TORLERIOSinus)?.GetParameter(ParameterFunction.Status)?.FindOption(Entry.HighValue)?.ToString() ?? "";
            }
        }

        public string Hours
        {
            get { return Entry == null ? "Hours" : Entry.RealValue + " h"; }
        }

        public string Ampere
        {
            get { return Entry == null ? "Current" : infoNode == null ? "" : Current + " A"; }
        }

        public string Watt
        {
            get { return Entry == null ? "Power" : infoNode == null ? "" : (int)(Current * Volt) + " W"; }
        }

        public string Voltage
        {
            get { return Entry == null ? "Voltage" : infoNode == null ? "" : Volt + " v"; }
        }

        public override void GetFromInverter(bool onlyUnmodified)
        {
            base.GetFromInverter(onlyUnmodified);
            OnPropertyChanged(string.Empty);
        }
    }
}
