/*
 * Represents one device parameter as a raw integer Value plus the metadata to scale, limit, step
 * and name it, for either TORLERIO serial or Modbus. The active protocol is read from
 * Inverterinfo.Protocol on each access, so Min, Max, Bits, RealDigits, RealValue and Valid can
 * change when it changes. Modbus conversions are delegated to TORLERIOModBus. Editing methods such
 * as Increase and NextOption write through SetRealValue once per protocol, so both Value and the
 * Modbus representation are updated. ParameterGroup trees hold these nodes, and most XML
 * attributes are written only when Globals.SaveCompatibility is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using ZalroRio;
using DorteVik;
using WelreLor;

namespace ZenvoRia
{
    [Serializable]
    [XmlInclude(typeof(ParameterRef))]
    public class ParameterNode : BaseNode, IParameterNode, IModbusParameter
    {
        /// <summary>
        /// Not serialized; ParameterGroup.InverterID assigns it when a tree's ID is set.
        /// </summary>
        [XmlIgnore]
        public int InverterID {get; set;}

        /// <summary>
        /// Raw integer behind Value. For TORLERIO serial it is the real value times 10^Digits, so
        /// 1234 with Digits 2 is 12.34.
        /// </summary>
        private int value = 0;
        private string _unit = string.Empty;

        [XmlIgnore]
        public long Min
        {
            get
            {
                // A MinXML value from the file wins. Otherwise the limit comes from the protocol.
                // For TORLERIO serial, non-decimal formats start at 0. A decimal parameter is 16-bit
                // signed, or 32-bit when nextID names a second word. long.Parse throws on
                // non-numeric text.
                if(string.IsNullOrEmpty(MinXML))
                {
                    if (Inverterinfo.Protocol == Protocol.TORLERIO_SERIAL)
                    {
                        if (Format != NumberFormat.DECIMAL)
                            return 0;
                        else
                            return string.IsNullOrEmpty(nextID) ? short.MinValue : int.MinValue;
                    }
                    else
                        return TORLERIOModBus.Min(this, Format != NumberFormat.DECIMAL);
                }
                else
                {
                    return long.Parse(MinXML);
                }
            }
            // Stores the number as MinXML text, so from then on the getter parses it back instead
            // of asking the protocol.
            set
            {
                MinXML = value.ToString();
            }
        }
        [XmlIgnore]
        public long Max
        {
            get
            {
                // Non-decimal TORLERIO serial limits: 0xFFFF = 65535 for 16 bits. For 32 bits, -1 cast
                // to uint gives 4294967295.
                if (string.IsNullOrEmpty(MaxXML))
                {
                    if (Inverterinfo.Protocol == Protocol.TORLERIO_SERIAL)
                    {
                        if (Format == NumberFormat.DECIMAL)
                            return string.IsNullOrEmpty(nextID) ? short.MaxValue : int.MaxValue;
                        else
                            return (uint)(string.IsNullOrEmpty(nextID) ? 0xFFFF : -1);
                    }
                    else
                        return TORLERIOModBus.Max(this, Format != NumberFormat.DECIMAL);
                }
                else
                    return long.Parse(MaxXML);
            }
            // As with Min, the stored text then overrides the protocol-derived limit.
            set
            {
                MaxXML = value.ToString();
            }
        }

        [XmlIgnore]
        public int ModbusID { get; set; }

        [XmlIgnore]
        public bool Ignore { get; set; }

        [XmlAttribute]
        public string ID { get; set; }

        [XmlAttribute][DefaultValue(NumberFormat.DECIMAL)]
        public NumberFormat Format { get; set; }
        [XmlAttribute][DefaultValue("")]
        public string FWRange { get; set; }
        [XmlAttribute][DefaultValue("")]
        public string KW { get; set; }
        /// <summary>
        /// A non-empty nextID marks a 32-bit value. It widens the TORLERIO serial limits and makes
        /// Bits return 32.
        /// </summary>
        [XmlAttribute][DefaultValue("")]
        public string nextID { get; set; }
        [XmlAttribute][DefaultValue(true)]
        public bool PROG { get; set; }
        [XmlAttribute][DefaultValue(false)]
        public bool CTRL { get; set; }
        [XmlAttribute][DefaultValue(false)]
        public bool ReadOnly { get; set; }
        /// <summary>
        /// Marks a value whose low 24 bits hold the parameter and whose top byte is kept apart.
        /// HighValue, GetRealValue, SetRealValue and SetHighValue all treat it that way.
        /// </summary>
        [XmlAttribute][DefaultValue(false)]
        public bool spec24bit { get; set; }
        [XmlAttribute][DefaultValue(false)]
        public bool Hidden { get; set; }
        /// <summary>
        /// The constructor leaves this null, so when the Max attribute is absent from a file the
        /// Max getter uses protocol limits rather than 32767.
        /// </summary>
        [XmlAttribute("Max")][DefaultValue("32767")]
        public string MaxXML { get; set; }
        [XmlAttribute("Min")][DefaultValue("-32768")]
        public string MinXML { get; set; }
        /// <summary>
        /// Raw increment used by Increase and Decrease; StepFast serves the fast variants. Both are
        /// converted to real units by ScaleValue.
        /// </summary>
        [XmlAttribute][DefaultValue((short)1)]
        public short Step { get; set; }
        [XmlAttribute][DefaultValue((short)10)]
        public short StepFast { get; set; }
        [XmlAttribute][DefaultValue(-1)]
        public int TreeIndex { get; set; }
        [XmlAttribute][DefaultValue(false)]
        public bool MonitorEnabled { get; set; }
        /// <summary>
        /// Written as uppercase hex with no prefix, so ModbusID 26 becomes "1A", and parsed back as
        /// hex on load. int.Parse throws on non-hex text.
        /// </summary>
        [XmlAttribute("ModbusID")][DefaultValue("0")]
        public string ModbusIDXML { 
            get 
            {
                return ModbusID.ToString("X");
            }
            set 
            {
                ModbusID = int.Parse(value, System.Globalization.NumberStyles.HexNumber);
            }
             }
        [DefaultValue("")]
        public string Range { get; set; }
        [DefaultValue(0)]
        public int Digits { get; set; }
        [DefaultValue("")]
        public string Unit 
        {
            get
            {
                return _unit;
            }
            set
            {
                _unit = value;
            }
        }

        [XmlIgnore]
        public ushort HighValue
        {
            get
            {
                // Top byte of a 24-bit value. For TORLERIO serial it is bits 24-31 of Value: 0x12345678
                // gives 0x12. For Modbus it is the high byte of the second register.
                if(!spec24bit)
                    return 0;

                if (Inverterinfo.Protocol == Protocol.TORLERIO_SERIAL)
                    return (ushort)((Value & 0xFF000000) >> 24);
                else
                    return ModbusData == null ? (ushort)0 : (ushort)(ModbusData[1] >> 8);
            }
        }

        /// <summary>
        /// Read from the HighValue element. A nonzero value stays pending until the next Value
        /// assignment consumes it.
        /// </summary>
        [DefaultValue(0)][XmlElement("HighValue")]
        public ushort OldHighValue { get; set; }
        [DefaultValue(0)]
        public double DefaultValue { get; set; }

        [DefaultValue(0)]
        public virtual int Value
         {
             get 
             {
                 return this.value;
             }
             set 
             {
                 // The pending high part is added at bits 24-31, where HighValue reads it, and then
                 // cleared, so it is merged only once. OldHighValue 2 with value 5 gives 0x02000005.
                 this.value = value;
                 if (OldHighValue > 0)
                 {
                     this.value += OldHighValue << 24;
                     //The param value is now updated, remove the old value.
                     OldHighValue = 0;
                 }

                 // These checks use the assigned argument, not the merged result. They only ever
                 // raise Error, so nothing here clears it when a later value is valid. The limits
                 // follow the current protocol.
                 if (value < Min || value > Max)
                     Error = true;

                 if (ParameterOptions.Count > 0 && FindOption(value) == null)
                     Error = true;
             }
         }
        /// <summary>
        /// Returns the backing field directly, bypassing the virtual Value getter, so an override
        /// of Value does not change what this reports.
        /// </summary>
        public int ReadValue
        {
            get
            {
                return value;
            }
        }

        [DefaultValue(0)]
        public int ModbusDecimals { get; set; }
       
        [DefaultValue(ModbusType.UINT16)]
         public ModbusType ModbusType { get; set; }
        
        /// <summary>
        /// Raw Modbus registers; HighValue and SetHighValue treat index 1 as the second register.
        /// </summary>
        [DefaultValue(null)]
        public virtual ushort[] ModbusData { get; set; }
        [XmlArray("Options")]
        [XmlArrayItem("Option", typeof(ParameterOption))]
        public List<ParameterOption> ParameterOptions = new List<ParameterOption>();

        public ParameterNode(string ID, string Name, string Desc, string Range, int Digits, string Unit, bool ReadOnly)
            : this()
        {
            this.ID = ID;
            this.Name = Name;
            this.Description = Desc;
            this.Range = Range;
            this.Digits = Digits;
            this.Unit = Unit;
            this.ReadOnly = ReadOnly;
        }
        /// <summary>
        /// A null or non-ParameterNode source leaves the constructor defaults. Value is copied
        /// before the limits, so its range check runs against this node's default limits. Min and
        /// Max are assigned after MinXML and MaxXML, which writes the resolved limits back as text;
        /// a protocol-derived limit therefore becomes fixed in the copy. OldHighValue comes after
        /// Value, so it stays pending. ModbusData gets its own array, and the option objects are
        /// shared in a new list.
        /// </summary>
        public ParameterNode(INode source)
            : this()
        {
            if (source == null || !(source is ParameterNode))
                return;

            ParameterNode node = source as ParameterNode;
            this.ID = node.ID;
            this.Name = node.Name;
            this.nextID = node.nextID;
            this.spec24bit = node.spec24bit;
            this.PROG = node.PROG;
            this.Range = node.Range;
            this.Digits = node.Digits;
            this.Unit = node.Unit;
            this.Description = node.Description;
            this.Function = node.Function;
            this.Value = node.Value;
            this.MaxXML = node.MaxXML;
            this.MinXML = node.MinXML;           
            this.Min = node.Min;
            this.Max = node.Max;
            this.Step = node.Step;
            this.StepFast = node.StepFast;
            this.InverterID = node.InverterID;
            this.ReadOnly = node.ReadOnly;
            this.Modified = node.Modified;
            this.Error = node.Error;
            this.DefaultValue = node.DefaultValue;
            this.CTRL = node.CTRL;
            this.Format = node.Format;
            this.FWRange = node.FWRange;
            this.Hidden = node.Hidden;
            this.Ignore = node.Ignore;
            this.KW = node.KW;
            this.TreeIndex = node.TreeIndex;
            this.OldHighValue = node.OldHighValue;
            this.ModbusDecimals = node.ModbusDecimals;
            this.ModbusID = node.ModbusID;
            this.ModbusType = node.ModbusType;
            if (node.ModbusData != null)
                this.ModbusData = (ushort[])node.ModbusData.Clone();
            if (node.ParameterOptions != null)
            {
                this.ParameterOptions = new List<ParameterOption>();

                foreach (var item in node.ParameterOptions)
                    this.ParameterOptions.Add(item);
            }
        }

        /// <summary>
        /// Sets members to the values in their DefaultValue attributes. XmlSerializer omits a
        /// member equal to its default when saving and does not assign it when loading, so these
        /// assignments supply it.
        /// </summary>
        public ParameterNode() : base("")
        {
            TreeIndex = -1;
            Step = 1;
            StepFast = 10;
            PROG = true;
            InverterID = 1;
            ID = "";
            Unit = "";
            Description = "";
            ModbusID = 0;
            ModbusDecimals = 0;
            ModbusType = ModbusType.UINT16;
        }

        /// <summary>
        /// Copies only members of other that differ from their defaults, so a default in other (for
        /// example Step 1 or Value 0) never overwrites a value here. The options list is shared by
        /// reference. OldHighValue is copied before Value so the setter merges it: high 1 with
        /// value 10 gives 0x0100000A.
        /// </summary>
        public void CopyValues(ParameterNode other)
        {
            if (other.Format != NumberFormat.DECIMAL)
                Format = other.Format;
            if (!string.IsNullOrWhiteSpace(other.FWRange))
                FWRange = other.FWRange;
            if (!string.IsNullOrWhiteSpace(other.nextID))
                nextID = other.nextID;
            // The compared strings are the DefaultValue texts of MaxXML and MinXML, so only a
            // limit that differs from them is copied.
            if (other.MaxXML != null && other.MaxXML != "32767")
                MaxXML = other.MaxXML;
            if (other.MinXML != null && other.MinXML != "-32768")
                MinXML = other.MinXML;
            if (other.Step != 1)
                Step = other.Step;
            if (other.StepFast != 10)
                StepFast = other.StepFast;
            if (other.TreeIndex != -1)
                TreeIndex = other.TreeIndex;
            if(!string.IsNullOrWhiteSpace(other.Name))
                Name = other.Name;
            if (!string.IsNullOrWhiteSpace(other.Description))
                Description = other.Description;
            if (!string.IsNullOrWhiteSpace(other.Function))
                Function = other.Function;
            if (!string.IsNullOrWhiteSpace(other.Range))
                Range = other.Range;
            if (other.Digits != 0)
                Digits = other.Digits;
            if (!string.IsNullOrWhiteSpace(other.Unit))
                Unit = other.Unit;
            if (other.OldHighValue != 0)
                OldHighValue = other.OldHighValue;
            if (other.DefaultValue != 0.0)
                DefaultValue = other.DefaultValue;
            // Value is set through its setter, so its range and option checks run and any pending
            // OldHighValue is merged.
            if (other.Value != 0)
                Value = other.Value;
            if (other.ParameterOptions.Count > 0)
                ParameterOptions = other.ParameterOptions;
        }

        /// <summary>
        /// Returns 0 both for an empty list and when Value matches no option, so an unknown value
        /// behaves like the first option.
        /// </summary>
        private int FindOptionIndex()
        {
            for (int x = 0; x < ParameterOptions.Count; x++)
            {
                if (Value == ParameterOptions[x].Value)
                    return x;
            }
            return 0;
        }

        /// <returns>FWRange has a value and is within range OR FWRange is empty</returns>
        public bool InRange(int fw)
        {
            if (string.IsNullOrEmpty(FWRange)) return true;

            // FWRange is a comma list of single versions or low-high spans, where a high of 0
            // means no upper bound. "100-0,150" accepts 150 and 200 but not 99, and "90-120"
            // rejects 121. Entries with more than one dash are skipped. int.Parse throws on an
            // empty or non-numeric entry.
            String[] FwNumbers = FWRange.Split(',');
            foreach (string item in FwNumbers)
            {
                String[] Fw = item.Split('-');

                if (Fw.Length == 1)
                {
                    if (fw == int.Parse(Fw[0]))
                        return true;
                    
                }
                else if (Fw.Length == 2)
                {
                    int low = int.Parse(Fw[0]);
                    int high = int.Parse(Fw[1]);

                    if (fw >= low && (fw <= high || high == 0))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the option's Info text exactly and uses the first hit. An unknown text leaves
        /// Value unchanged. The option value is assigned to Value directly, without scaling.
        /// </summary>
        public void SetOption(string option)
        {
            for (int x = 0; x < ParameterOptions.Count; x++)
            {
                if (ParameterOptions[x].Info == option)
                {
                    Value = ParameterOptions[x].Value;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns null when no option has this value. The Value setter and IsValueInRange treat
        /// that null as an error.
        /// </summary>
        public ParameterOption FindOption(int value)
        {
            for (int x = 0; x < ParameterOptions.Count; x++)
            {
                if (value == ParameterOptions[x].Value)
                    return ParameterOptions[x];
            }
            return null;
        }

        /// <summary>
        /// Wraps from the last option to the first. An unmatched Value counts as index 0, so it
        /// moves to the second option. The list must not be empty. The option value goes through
        /// SetRealValue, which for TORLERIO serial multiplies it by 10^Digits.
        /// </summary>
        public void NextOption()
        {

            int index = FindOptionIndex() + 1;

            if (index >= ParameterOptions.Count)
                index = 0;

            SetRealValue(Protocol.TORLERIO_SERIAL, ParameterOptions[index].Value);
            SetRealValue(Protocol.MODBUS_RTU, ParameterOptions[index].Value);
        }

        /// <summary>
        /// Wraps from the first option to the last. An unmatched Value counts as index 0, so it
        /// also moves to the last option.
        /// </summary>
        public void PrevOption()
        {
            int index = FindOptionIndex() - 1;

            if (index < 0)
                index = ParameterOptions.Count - 1;

            SetRealValue(Protocol.TORLERIO_SERIAL, ParameterOptions[index].Value);
            SetRealValue(Protocol.MODBUS_RTU, ParameterOptions[index].Value);
        }

        /// <summary>
        /// Returns the first option rather than null when Value matches none.
        /// </summary>
        public ParameterOption CurrentOption()
        {
            if (ParameterOptions == null || ParameterOptions.Count == 0)
                return null;
            return ParameterOptions[FindOptionIndex()];
        }

        /// <summary>
        /// Shows the matching option's Info. When options exist but none match, it shows "Undefined
        /// value: " with the raw Value. Without options it shows the scaled RealValue.
        /// </summary>
        public override string ToString()
        {
            if (ParameterOptions != null && ParameterOptions.Count > 0)
            {
                for (int x = 0; x < ParameterOptions.Count; x++)
                {
                    if (ParameterOptions[x].Value == Value)
                        return ParameterOptions[x].Info;
                }

                return "Undefined value: " + Value.ToString();
            }
            else
                return RealValue.ToString();

        }

        /// <summary>
        /// Step is raw, so ScaleValue turns it into real units: Step 1 with 2 decimals adds 0.01. A
        /// step that would pass RealMin or RealMax is dropped, not clamped. For example, 327.60
        /// plus 0.1 with RealMax 327.67 leaves the value as it was.
        /// </summary>
        public void Increase()
        {
            if (ParameterOptions != null && ParameterOptions.Count > 0)
                NextOption();
            else
            {
                double newValue = RealValue + ScaleValue(Step);
                if (newValue <= RealMax && newValue >= RealMin)
                {
                    SetRealValue(Protocol.TORLERIO_SERIAL, newValue);
                    SetRealValue(Protocol.MODBUS_RTU, newValue);
                }
            }
        }
        public void Decrease()
        {
            if (ParameterOptions != null && ParameterOptions.Count > 0)
                PrevOption();
            else
            {
                double newValue = RealValue - ScaleValue(Step);
                if (newValue <= RealMax && newValue >= RealMin)
                {
                    SetRealValue(Protocol.TORLERIO_SERIAL, newValue);
                    SetRealValue(Protocol.MODBUS_RTU, newValue);
                }
            }
        }
        /// <summary>
        /// Same as Increase, but with StepFast; with options it still moves by one option.
        /// </summary>
        public void IncreaseFast()
        {
            if (ParameterOptions != null && ParameterOptions.Count > 0)
                NextOption();
            else
            {
                double newValue = RealValue + ScaleValue(StepFast);
                if (newValue <= RealMax && newValue >= RealMin)
                {
                    SetRealValue(Protocol.TORLERIO_SERIAL, newValue);
                    SetRealValue(Protocol.MODBUS_RTU, newValue);
                }
            }
        }
        public void DecreaseFast()
        {
            if (ParameterOptions != null && ParameterOptions.Count > 0)
                PrevOption();
            else
            {
                double newValue = RealValue - ScaleValue(StepFast);
                if (newValue <= RealMax && newValue >= RealMin)
                {
                    SetRealValue(Protocol.TORLERIO_SERIAL, newValue);
                    SetRealValue(Protocol.MODBUS_RTU, newValue);
                }
            }
        }

        #region IONode Members
        /// <summary>
        /// Reads in the current protocol's scaling; the setter writes both representations.
        /// </summary>
        [XmlIgnore]
        public virtual double RealValue 
        {
            get 
            {
                return GetRealValue(Inverterinfo.Protocol);
            }
            set 
            {
                SetRealValue(Protocol.TORLERIO_SERIAL, value);
                SetRealValue(Protocol.MODBUS_RTU, value);
            }
        }

        /// <summary>
        /// Decimals for the current protocol: Digits for TORLERIO serial, ModbusDecimals otherwise.
        /// </summary>
        [XmlIgnore]
        public int RealDigits
        {
            get
            {
                if (Inverterinfo.Protocol == Protocol.TORLERIO_SERIAL)
                    return Digits;
                else return ModbusDecimals;
            }
        }

        [XmlIgnore]
        public double RealMin
        {
            get
            {
                // Scaled by the current protocol's decimals, as the value is: Min -32768 with 2
                // gives -327.68.
                return Min / Math.Pow(10, RealDigits);
            }
        }
        [XmlIgnore]
        public double RealMax
        {
            get
            {
                return Max / Math.Pow(10, RealDigits);
            }
        }

        /// <summary>
        /// Width in bits. TORLERIO serial gives 16, or 32 with nextID. Modbus follows ModbusType,
        /// with 32 for any type other than the 8-, 16- and 24-bit ones.
        /// </summary>
        [XmlIgnore]
        public int Bits
        {
            get 
            {
                if (Inverterinfo.Protocol == Protocol.TORLERIO_SERIAL)
                {
                    if (!string.IsNullOrEmpty(nextID))
                        return 32;
                    return 16;
                }
                else
                {
                    switch (ModbusType)
                    {
                        case ModbusType.UINT16:
                        case ModbusType.SINT16:
                            return 16;
                        case ModbusType.UINT8:
                            return 8;
                        case ModbusType.UINT24:
                            return 24;
                        default:
                            return 32;
                    }
                }
            }
        }

        /// <summary>
        /// True only when the firmware falls in FWRange and the current protocol can address the
        /// parameter. Both GetParameters paths that take excludeHidden use it to drop parameters.
        /// </summary>
        [XmlIgnore]
        public override bool Valid
        {
            get
            {
                return InRange(Inverterinfo.Fw) && Supported(Inverterinfo.Protocol);
            }
        }

        /// <summary>
        /// Checks wether the parameter has been modified or not
        /// </summary>
        [XmlIgnore]
        
        public override bool Modified
        {
            get
            {
                return modified;
            }
            set 
            {
                modified = value;                
            }
        }

        private bool modified;
        /// <summary>
        /// Explicit error flag. Error also reports true whenever IsValueInRange is false.
        /// </summary>
        private bool error;

        [XmlIgnore]
        public override bool Error
        {
            get
            {
                // Set by a failed read or write, or computed from the current value.
                return error || !IsValueInRange;
            }
            set { error = value; }
        }
        #endregion

        #region INode Members

        [XmlIgnore]
        public override int ImageIndex
        {
            get { return 4; }
        }

        [XmlIgnore]
        public override int SelectedImageIndex
        {
            get { return 4; }
        }

        [XmlIgnore]
        public override INode Parent
        {
            get;
            set;
        }

        /// <summary>
        /// Follows Parent links to the top of the tree; ASCII parameters search the tree from
        /// there.
        /// </summary>
        [XmlIgnore]
        public override INode RootNode
        {
            get { return Parent != null ? Parent.RootNode : this; }
        }

        public override List<T> GetParameters<T>(bool excludeHidden, bool includeErrorLog)
        {
            List<T> list = new List<T>();

            if (this is T && Valid && (!excludeHidden || !Hidden))
            {

                // An ASCII-format parameter stands for all parameters in the tree that share its
                // Function and fit the current firmware, so the whole set is returned, itself
                // included if it matches. Those entries are not filtered by Hidden or Supported.
                if (Format == NumberFormat.ASCII)
                {
                    var parameters = RootNode.GetAllParameters<ParameterNode>().Where(param => param.Function == Function && param.InRange(Inverterinfo.Fw));
                    foreach (var param in parameters)
                        list.Add((T)(object)param);
                }
                else
                {
                    list.Add((T)(object)this);
                }
            }
            
            return list;
        }

        /// <summary>
        /// Matches only this node, by ModbusID; unlike the other query it ignores Valid and Hidden.
        /// </summary>
        public override List<T> GetParameters<T>(int modbusID)
        {
            List<T> list = new List<T>();

            if (this is T && ModbusID == modbusID)
                list.Add((T)(object)this);

            return list;
        }

        public override List<T> GetAllParameters<T>()
        {
            List<T> list = new List<T>();            

            if (this is T)
                list.Add((T)(object)this);

            return list;
        }

        #endregion

        #region IModbusParameter Members

        public override bool Supported(Protocol protocol)
        {
            bool valid = false;
            switch (protocol)
            {
                case Protocol.MODBUS_RTU:
                case Protocol.MODBUS_ASCII:
                    // Modbus needs a positive register ID, and TORLERIO serial needs a five-character
                    // ID. Any other protocol reports unsupported.
                    valid = ModbusID > 0;
                    break;
                case Protocol.TORLERIO_SERIAL:
                    valid = !string.IsNullOrEmpty(ID) && ID.Length == 5;
                    break;
                default:
                    break;
            }

            return valid;
        }

        /// <summary>
        /// Starts from DefaultValue, which is also returned when the Modbus conversion throws,
        /// since the exception is swallowed. Serial divides by 10^Digits, so Value 1234 with Digits
        /// 2 gives 12.34. With spec24bit only the low 24 bits count, so 0x02000064 with Digits 0
        /// gives 100.
        /// </summary>
        public override double GetRealValue(Protocol protocol)
        {
            double value = DefaultValue;

            if (protocol == Protocol.TORLERIO_SERIAL)
            {
                if (spec24bit)
                    value = (Value & 0x00FFFFFF) / Math.Pow(10, Digits);
                else
                    value = Value / Math.Pow(10, Digits);
            }
            else
            {
                try
                {
                    value = TORLERIOModBus.GetRealValue(this);
                }
                catch { }
            }
            return value;
        }
        /// <summary>
        /// With options, the scaled value truncated to int must equal an option value, so 2.7 is
        /// checked as 2. Otherwise the scaled value must lie between RealMin and RealMax.
        /// </summary>
        public bool IsValueInRange
        {
            get 
            {
                if (ParameterOptions.Count > 0 && FindOption((int)RealValue) == null)
                    return false;

                return RealValue >= RealMin && RealValue <= RealMax;
            }          
        }
        public override void SetRealValue(Protocol protocol, double value)
        {
            // The guard reads Inverterinfo.Protocol, not the protocol argument. Under TORLERIO serial,
            // "E02" IDs are therefore skipped for both representations. ID must not be null.
            if (!ID.StartsWith("E02") || Inverterinfo.Protocol != Protocol.TORLERIO_SERIAL) //Don't modify ELG-values
            {

                // For spec24bit the top byte of Value is kept and only the low 24 bits are
                // replaced. Value 0x05000000 with value 1.5 and Digits 1 gives 15, so the result
                // is 0x0500000F. Math.Round rounds halves to even, so 0.125 with Digits 2 gives
                // 12.
                if (protocol == Protocol.TORLERIO_SERIAL)
                {
                    this.Value = spec24bit ? (int)((Value & 0xFF000000L) + (0x00FFFFFFL & (int)Math.Round(value * Math.Pow(10, Digits)))) : (int)Math.Round(value * Math.Pow(10, Digits));
                }
                else
                    TORLERIOModBus.SetRealValue(this, value);
            }
        }

        public int GetRawValue(double val)
        {
            // Same scaling as the TORLERIO serial path, but without the 24-bit masking.
            return (int)Math.Round(val * Math.Pow(10, Digits));
        }

        /// <summary>
        /// Replaces only the top byte. For TORLERIO serial that is bits 24-31 of Value, so Value
        /// 0x00001234 with 7 gives 0x07001234. For Modbus it is the high byte of the second
        /// register, keeping its low byte. Nothing happens unless spec24bit is set, or for Modbus
        /// when fewer than two registers exist.
        /// </summary>
        public void SetHighValue(Protocol protocol, ushort val)
        {
            if (!spec24bit)
                return;
           
            if (protocol == Protocol.TORLERIO_SERIAL)
                Value = (Value & 0x00FFFFFF) + (val << 24);
            else
            {
                if (ModbusData == null || ModbusData.Length < 2)
                    return;
                ModbusData[1] = (ushort)((ModbusData[1] & 0xFF) + (val << 8));
            }
        }       
       
        #endregion

        #region helper methods

        /// <summary>
        /// Divides a raw step by 10 to the power of the current protocol's decimals, so 10 with 1
        /// decimal gives 1.0.
        /// </summary>
        private double ScaleValue(double value)
        {
            return Inverterinfo.Protocol == Protocol.TORLERIO_SERIAL ? value / Math.Pow(10, Digits) : value / Math.Pow(10, ModbusDecimals);
        }

        #endregion

        #region should serialize

        /// <summary>
        /// XmlSerializer calls ShouldSerializeX before writing member X. With SaveCompatibility
        /// off, these members are left out of the file and keep whatever the constructor gives them
        /// when read back.
        /// </summary>
        public bool ShouldSerializeRange() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeDefaultValue() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeModbusType() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeFWRange() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeKW() { return Globals.SaveCompatibility; }
        public bool ShouldSerializenextID() { return Globals.SaveCompatibility; }
        public bool ShouldSerializePROG() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeCTRL() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeReadOnly() { return Globals.SaveCompatibility; }
        public bool ShouldSerializespec24bit() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeHidden() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeMaxXML() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeMinXML() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeUnit() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeDigits() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeStep() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeStepFast() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeTreeIndex() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeMonitorEnabled() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeReadValue() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeFormat() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeParameterOptions() { return Globals.SaveCompatibility; }

        /// <summary>
        /// E02 and E04 IDs write their register data when ModbusData is null or its first register
        /// is nonzero, regardless of SaveCompatibility. A non-empty ID shorter than three
        /// characters makes Substring throw.
        /// </summary>
        public bool ShouldSerializeModbusData()
        {
            if (!string.IsNullOrEmpty(ID) && (ID.Substring(0, 3) == "E02" || ID.Substring(0, 3) == "E04"))
            {
                return ModbusData == null || ModbusData[0] != 0;
            }
            else
                return Globals.SaveCompatibility;
        }

        public bool ShouldSerializeModbusDecimals() { return Globals.SaveCompatibility; }

        #endregion

    }
}
