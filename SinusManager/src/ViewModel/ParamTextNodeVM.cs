using ZenvoRia;
using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;

namespace SinusManager.ViewModel
{
    /// <summary>
    /// Shows a number parameter as an editable text in the parameter's format; the model takes
    /// the typed value only when it is confirmed (sent or saved).
    /// </summary>
    public class ParamTextNodeVM : ParamNodeVM
    {
        private string value = "";

        public ParamTextNodeVM(BaseNode node, ISyncer syncParent) : base(node, syncParent)
        {
            ReadOnly = (node as ParameterNode).ReadOnly;
            GetFromInverter(false);
        }

        /// <summary>
        /// Set by the view; run after a send so the view can format the text and put its caret back.
        /// </summary>
        public RelayCommand ValueFormattedCmd { get; set; }

        public string Value
        {
            get { return value; }
            set
            {
                this.value = value;
                OnPropertyChanged("Value");
            }
        }

        public string Unit
        {
            get { return (NodeM as ParameterNode).Unit; }
        }

        public string ValueToText(double realValue)
        {
            long raw = (long)realValue;
            switch ((NodeM as ParameterNode).Format)
            {
                case NumberFormat.HEX: return "0x" + raw.ToString("X4");
                case NumberFormat.HEX8: return "0x" + raw.ToString("X2");
                case NumberFormat.BIN: return Convert.ToString(raw & 0xFFFF, 2).PadLeft(16, '0');
                case NumberFormat.BIN8: return Convert.ToString(raw & 0xFF, 2).PadLeft(8, '0');
                case NumberFormat.TIME: return DateTimeOffset.FromUnixTimeSeconds(raw).LocalDateTime.ToString();
                default: return realValue.ToString("F" + Math.Max(0, (NodeM as ParameterNode).RealDigits), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The typed text as a value, read in the format ValueToText writes (decimal with ',' or '.',
        /// hex with or without "0x", binary digits, a date), or null when it is no such value or out of range.
        /// </summary>
        private double? TextToValue(string text)
        {
            text = text ?? "";
            double v;
            switch ((NodeM as ParameterNode).Format)
            {
                case NumberFormat.HEX:
                case NumberFormat.HEX8:
                    if (!long.TryParse(text.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hex)) return null;
                    v = hex; break;
                case NumberFormat.BIN:
                case NumberFormat.BIN8:
                    if (!long.TryParse(text, NumberStyles.BinaryNumber, CultureInfo.InvariantCulture, out long bin)) return null;
                    v = bin; break;
                case NumberFormat.TIME:
                    if (!DateTime.TryParse(text, out DateTime time)) return null;
                    v = new DateTimeOffset(time).ToUnixTimeSeconds(); break;
                default:
                    if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return null;
                    break;
            }
            if (v < MinValue || v > MaxValue)
                return null;
            return v;
        }

        public override void ValueChanged()
        {
            base.ValueChanged();
            Modified = Value != ValueToText((NodeM as ParameterNode).RealValue);
        }

        /// <summary>
        /// A valid entry is shown in the parameter's format; anything else goes back to the model's value.
        /// </summary>
        public override void LostFocus()
        {
            Value = ValueToText(TextToValue(Value) ?? (NodeM as ParameterNode).RealValue);
            ValueChanged();
        }

        public override void ConfirmParameter(bool onlyModified)
        {
            if (!onlyModified || (Modified && onlyModified))
            {
                Save();
                (NodeM as ParameterNode).Modified = true;
            }
            else
            {
                (NodeM as ParameterNode).Modified = false;
            }
        }

        public override void SendParameter()
        {
            ConfirmParameter(false);
            ComPortManager.SendParameters(this, false);
            ValueFormattedCmd?.Execute(null);
        }

        public override void Save()
        {
            double? v = TextToValue(Value);
            if (v != null)
                (NodeM as ParameterNode).RealValue = v.Value;
        }

        public override void Saved()
        {
            Save();
            Modified = false;
            base.Saved();
        }

        public override void Refresh()
        {
            GetFromInverter(false);
        }

        public override void GetFromInverter(bool onlyUnmodified)
        {
            if (!onlyUnmodified || !Modified)
            {
                bool hasModified = (NodeM as ParameterNode).Modified;
                Value = ValueToText((NodeM as ParameterNode).RealValue);
                base.GetFromInverter(onlyUnmodified);
                if (hasModified)
                    Modified = true;
            }
            else
            {
                ValueChanged();
            }
        }

        public override void CopyFrom(Dictionary<string, ParamNodeVM> fromNodes, InverterBaseVM to)
        {
            if (fromNodes.TryGetValue(((ParameterNode)NodeM).ID, out ParamNodeVM from) && from is ParamTextNodeVM)
            {
                Value = ((ParamTextNodeVM)from).Value;
                ValueChanged();
                (NodeM as ParameterNode).Modified = true;
            }
        }
    }
}
