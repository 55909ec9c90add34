/*
 * Edits a text value that the inverter stores across several parameters sharing this node's
 * Function, two characters per value, low byte first. Initialize takes the matching sibling view
 * models as read-only children and reads the current text. Text sets Modified by comparing against
 * the text last read or sent. SendParameter pads and encodes the text, writes it into the children
 * and sends it. GetFromInverter reads it again. ValueToAscii is also used by InverterVM to read
 * serial numbers.
 */
using ZenvoRia;
using ZalroRio;
using DorteVik;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelreLor;

namespace SinusManager.ViewModel
{
    public class ParamAsciiNodeVM : ParamNodeVM
    {
        private string unmodifiedText = "";
        private string text = "";

        public ParamAsciiNodeVM(BaseNode node, ISyncer syncParent) : base(node, syncParent)
        {
            ((ParameterNode)node).ReadOnly = !Globals.ShowHiddenParameters;
            ReadOnly = ((ParameterNode)node).ReadOnly;
        }

        public void Initialize(ObservableCollection<ParamNodeVM> siblingNodes)
        {
            // Uses the same filter and ID order as ValueToAscii: same Function, valid for the
            // firmware, and not this node itself.
            List<ParameterNode> insideNodes = NodeM.RootNode.GetAllParameters<ParameterNode>()
                                 .Where(param => param.Function == NodeM.Function && param.InRange(NodeM.Inverterinfo.Fw) && param != NodeM)
                                 .OrderBy(param => param.ID)
                                 .ToList();

            Nodes = new ObservableCollection<ParamNodeVM>();

            foreach (var sibling in siblingNodes)
            {
                if (insideNodes.Contains<BaseNode>(sibling.NodeM))
                {
                    Nodes.Add(sibling);
                    // Children are locked so they can be edited only through Text.
                    sibling.ReadOnly = true;
                }
            }

            unmodifiedText = ValueToAscii((ParameterNode)NodeM);
            Text = unmodifiedText;
        }

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
                if (text != unmodifiedText)
                {
                    Modified = true;
                }
                else
                {
                    Modified = false;
                }
                OnPropertyChanged("Text");
            }
        }

        public static string ValueToAscii(ParameterNode node)
        {
            string val = string.Empty;

            var ascii_param = node.RootNode.GetAllParameters<ParameterNode>().Where(param => param.Function == node.Function &&
                                    param.InRange(node.Inverterinfo.Fw) &&
                                    param != node).OrderBy(param => param.ID);

            foreach (var char_param in ascii_param)
            {
                // Example: values 0x4241 then 0x0043 give "ABC" followed by a NUL character. No
                // matching parameters gives an empty string.
                val += Convert.ToChar(char_param.Value & 0xFF).ToString();
                val += Convert.ToChar(char_param.Value >> 8).ToString();
            }
            return val;
        }

        public static ushort[] AsciiToValue(string text)
        {
            var conversion = text.ToCharArray();
            List<ushort> list = new List<ushort>();
            ushort lo_mask = 0xFF;
            int i;
            for (i = 0; i < conversion.Length; i += 2)
            {
                // Only the low character is masked to 8 bits. For the high one, the cast to ushort
                // drops anything shifted past 16 bits. "ABC" encodes to 0x4241, 0x0043, with a
                // zero high byte for odd lengths.
                ushort lo = (ushort)(lo_mask & conversion[i]);
                ushort hi = i + 1 < conversion.Length ? conversion[i + 1] : (ushort)0;
                list.Add((ushort)(hi << 8 | lo));
            }
            return list.ToArray();
        }

        public override void SendParameter()
        {
            ConfirmParameter(false);
            // Pads to at least ten characters, which is five values. The loop below indexes
            // converted by child position, so there must be no more children than encoded values.
            Text = Text.PadRight(10);
            var converted = AsciiToValue(Text);

            int index = 0;
            foreach(var child in Nodes)
            {
                // Children are unlocked and marked modified so that SendParameters writes them;
                // GetFromInverter locks them again.
                child.ReadOnly = false;
                ((ParameterNode)child.NodeM).ReadOnly = false;
                ((ParamTextNodeVM)child).Value = converted[index].ToString() ?? "";
                ((ParameterNode)child.NodeM).Value = converted[index];
                child.NodeM.Modified = true;
                child.Modified = true;
                index++;
            }

            // The sent text becomes the new baseline, which clears the Modified set when Text was
            // padded.
            unmodifiedText = Text;
            Modified = false;
            ComPortManager.SendParameters(this, false);
        }

        public override void ConfirmParameter(bool onlyModified)
        {
            // For APP_TYPE only the view flag is cleared and the model flag is left alone.
            // Otherwise the test reduces to "not onlyModified, or Modified".
            if ((NodeM as ParameterNode).Format == NumberFormat.APP_TYPE)
            {
                Modified = false;
            }
            else if (!onlyModified || (Modified && onlyModified))
            {
                (NodeM as ParameterNode).Modified = true;
            }
            else
            {
                (NodeM as ParameterNode).Modified = false;
            }
        }

        public override void GetFromInverter(bool onlyUnmodified)
        {
            // Reading again resets the baseline, so Text comes back unmodified; each child
            // refreshes and is locked.
            unmodifiedText = ValueToAscii((ParameterNode)NodeM);
            Text = unmodifiedText;
            if (Nodes != null)
            {
                foreach (ParamNodeVM n in Nodes)
                {
                    n.GetFromInverter(onlyUnmodified);
                    ((ParameterNode)n.NodeM).ReadOnly = true;
                    n.ReadOnly = true;
                }
            }
        }
    }
}
