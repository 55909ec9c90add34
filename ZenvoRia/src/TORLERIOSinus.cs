/*
 * Top node of an inverter parameter file, read and written with XML root "TORLERIOSinus". It is
 * also its own IInverterInfo and COM settings, so every group and parameter below it resolves its
 * connection through this object. Parameter queries flatten Groups: each group contributes itself
 * when it is a T, followed by its own results. The InverterID setter re-parents the groups, so
 * loading reassigns it afterwards. Most members are written only when Globals.SaveCompatibility is
 * true and SaveFormat only when it is false. Modified combines this node's own flag with its
 * descendants.
 */
using System;
using System.Collections.Generic;
using WelreLor;
using System.ComponentModel;
using ZalroRio;
using System.Xml.Serialization; 
using DorteVik;
using System.IO.Ports;

namespace ZenvoRia 
{
    [System.Xml.Serialization.XmlRootAttribute("TORLERIOSinus", Namespace="", IsNullable = false)]
    public class TORLERIOSinus : BaseNode, IComparable, IInverterInfo, ICOMSettings, IVersion
    {
        #region Nonserialized
        [XmlIgnore()]
        public bool IsComplete = false;
        [XmlIgnore()]
        public string TemplateName { get; set; }

        /// <summary>
        /// This node's own change flag; the Modified override ORs it with the flags of the
        /// descendants.
        /// </summary>
        private bool modified = false;
        #endregion

		#region Serialized Attributes
        [XmlAttributeAttribute()]
        public int Fw { get; set; }
		[XmlAttributeAttribute()]
		public string SaveDate { get; set; }
        [XmlAttributeAttribute()]
        public string AppVersion { get; set; }

        [XmlAttributeAttribute()]
		[DefaultValueAttribute(DorteVik.Protocol.TORLERIO_SERIAL)]
        public Protocol Protocols { get; set; }
        /// <summary>
        /// The getter builds a new Version on each read, so changing the returned object leaves Fw
        /// and Protocols alone. The setter ignores null.
        /// </summary>
        [XmlIgnore]
        public Version SelectedVersion
        {
            get
            {
                return new Version() { Fw = Fw, Protocols = Protocols };
            }
            set
            {
                if (value != null)
                {
                    Fw = value.Fw;
                    Protocols = value.Protocols;
                }
            }
        }
        /// <summary>
        /// Static, so one list is shared by every instance and serves as the fallback for
        /// SelectableVersion.
        /// </summary>
        public static List<Version> Versions{ get; set; }
        /// <summary>
        /// Returns the instance list when one is set, otherwise the shared Versions. Setting null
        /// brings the fallback back.
        /// </summary>
        [XmlIgnore]
        public List<Version> SelectableVersion
        {
            get
            {
                if (selectableVersion != null)
                {
                    return selectableVersion;
                }
                else return Versions;
            }
            set
            {
                selectableVersion = value;
            }
        }
        // The file's own list: read and written apart from the Versions fallback above, so loading a file never adds to Versions.
        [XmlArray("SelectableVersion")]
        public List<Version> SelectableVersionXML { get { return selectableVersion; } set { selectableVersion = value; } }
        public Protocol Protocol { get; set; }
        [XmlIgnore]
        private int inverterid = 1;
        /// <summary>
        /// Each assignment sets Parent to this on every group in Groups and passes the ID down. It
        /// only reaches the groups present at that moment.
        /// </summary>
        public int InverterID 
        { 
            get { return inverterid; }
            set 
            {
                inverterid = value; 
                foreach (ParameterGroup group in Groups) 
                { 
                    group.Parent = this;
                    group.InverterID = inverterid;  
                } 
            } 
        }
        public string ComPort { get; set; }
        public Parity ComParity { get; set; }
        public StopBits ComStopBits { get; set; }
        public int ComDataBits { get; set; }
        public int ComBaudRate { get; set; }

        /// <summary>
        /// The bounds are inclusive; a maximum of 0 means that side has no upper limit (see
        /// ValidFirmware).
        /// </summary>
        public int MinCopVersion = 0;
        public int MaxCopVersion = 0;
        public int MinDSPVersion = 0;
        public int MaxDSPVersion = 0;

		[XmlArray("ParameterGroups")]
		[XmlArrayItem("ParameterGroup", typeof(ParameterGroup))]
		public List<ParameterGroup> Groups = new List<ParameterGroup>();
		[XmlArray("Commands")]
		[XmlArrayItem("Command", typeof(Command))]
		public List<Command> Commands = new List<Command>();
        [XmlArray("TuneCommands")]
        [XmlArrayItem("Command", typeof(Command))]
        public List<Command> TuneCommands = new List<Command>();
        [XmlArray("StopCommands")]
        [XmlArrayItem("Command", typeof(Command))]
        public List<Command> StopCommands = new List<Command>();

        public int SelectedTuneIndex = 0;
        public int SelectedStartIndex = -1;
        public int SelectedStopIndex = 0;
        [XmlIgnore]
        public bool AutoRefresh = false;
        #endregion
        #region Not Serialized
        [XmlIgnore()]
        public string FileName = "";
        #endregion
        #region Init
		/// <summary>
		/// Passes null as the Name. The Inverterinfo assignment copies the current global COM
		/// defaults into this object's own properties. Protocols and SaveFormat are set to their
		/// DefaultValue values, so the serializer omits them unless they are changed.
		/// </summary>
		public TORLERIOSinus() : base(null)
		{
			Groups = new List<ParameterGroup>();
			Inverterinfo = Globals.Default;
			Description = "";
			Protocols = Protocol.TORLERIO_SERIAL;
            SaveFormat = SaveFormats.SINUS2;
		}
        #endregion

        /// <summary>
        /// Lower bounds are always checked; upper bounds only when they are above 0. Example:
        /// MinCopVersion 100 and MaxCopVersion 0 accept CoP 500, while MaxCopVersion 400 rejects
        /// it.
        /// </summary>
        public bool ValidFirmware(int CoPVersion, int DSPVersion)
		{
			if (CoPVersion < MinCopVersion)
				return false;

			if (MaxCopVersion > 0)
			{
				if (CoPVersion > MaxCopVersion)
					return false;
			}
			if (DSPVersion < MinDSPVersion)
				return false;

			if (MaxDSPVersion > 0)
			{
				if (DSPVersion > MaxDSPVersion)
					return false;
			}
			return true;
		}
        /// <summary>
        /// Prefers a matching known version. Otherwise firmware 428 or later gets TORLERIO serial plus both
        /// Modbus variants, and anything older gets TORLERIO serial only.
        /// </summary>
        public void SetVersion(int fw)
        {
            if (SelectableVersion != null) foreach (Version v in SelectableVersion) if (v.Fw == fw) { SelectedVersion = v; return; }

            SelectedVersion = new Version() { Fw = fw, Protocols = (fw >= 428 ? Protocol.TORLERIO_SERIAL | Protocol.MODBUS_RTU | Protocol.MODBUS_ASCII : Protocol.TORLERIO_SERIAL) };
        }
		/// <summary>
		/// Looks only in the shared Versions list, not in this instance's SelectableVersion.
		/// Returns null when Versions is null or has no entry with that firmware.
		/// </summary>
		public static Version GetVersion(int fw)
		{
			if (Versions != null)
			{
				foreach (Version version in Versions)
				{
					if (version.Fw == fw)
					{
						return version;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Both writes are needed. The first clears only this node's own flag through the override,
		/// and the second pushes false to every descendant, so Modified then reads false.
		/// </summary>
		public void Saved()
		{
			Modified = false;
			base.Modified = false;
		}
        
		/// <summary>
		/// Returns the first parameter, hidden ones included, whose ID matches exactly, or null.
		/// </summary>
		public virtual ParameterNode GetNodeByID<T>(string ID)
		{
			foreach (ParameterNode node in GetParameters<ParameterNode>())
			{
				if (node.ID == ID)
					return node;
			}
			return null;
		}
		public override bool Modified
		{
			get
			{
				return base.Modified || modified;
			}
			set
			{
				modified = value;
			}
		}
		/// <summary>
		/// Orders by MinCopVersion, descending; equal versions give 0. obj must be a TORLERIOSinus
		/// or a null dereference follows.
		/// </summary>
		int IComparable.CompareTo(Object obj)
		{
			TORLERIOSinus other = obj as TORLERIOSinus;
			return other.MinCopVersion.CompareTo(MinCopVersion);

		}
		#region Implement interface INode
        public override int ImageIndex { get { return 2; } }
        public override int SelectedImageIndex { get { return 2; } }
        [XmlIgnore()]
        public override INode Parent { get; set; }
        [XmlIgnore]
        public override INode RootNode { get { return this; } }
        #endregion

        #region Most overrideden
        /// <summary>
        /// The getter returns this object. The setter never replaces it: it copies each
        /// IInverterInfo property from the value onto this instance by reflection, so setters with
        /// side effects, such as InverterID's, run.
        /// </summary>
        [XmlIgnore()]
        public override IInverterInfo Inverterinfo
        {
            get { return this; }
            set
            {
                System.Reflection.PropertyInfo[] piarray = typeof(IInverterInfo).GetProperties();
                foreach (System.Reflection.PropertyInfo pi in piarray)
                {
                    GetType().GetProperty(pi.Name).SetValue(this, pi.GetValue(value, null), null);
                }
            }
        }
        public override List<T> GetParameters<T>(int modbusID)
        {
            List<T> result = new List<T>();
            // Concatenates the groups' results. The groups themselves are not added and are not
            // filtered by Hidden or Valid.
            foreach (ParameterGroup group in Groups) { result.AddRange(group.GetParameters<T>(modbusID)); }
            return result;
        }
        public override List<T> GetParameters<T>(bool excludeHidden, bool includeErrorLog)
        {
            List<T> result = new List<T>();

            foreach (ParameterGroup group in Groups)
            {
                // & binds tighter than ||, so a group is skipped when it is hidden and
                // excludeHidden is set, or when it is not Valid. Invalid groups are skipped even
                // with excludeHidden false.
                if (group.Hidden & excludeHidden || !group.Valid) continue;
                // The group comes before its own entries; for example, GetParameters<INode> yields
                // a group and then its nodes.
                if (group is T) result.Add((T)(object)group);
                result.AddRange(group.GetParameters<T>(excludeHidden, includeErrorLog));
            }
            return result;
        }
        /// <summary>
        /// Unlike GetParameters, this ignores Hidden and Valid and returns every group and entry.
        /// </summary>
        public override List<T> GetAllParameters<T>()
        {
            List<T> result = new List<T>();

            foreach (ParameterGroup group in Groups)
            {
                if (group is T) result.Add((T)(object)group);
                result.AddRange(group.GetAllParameters<T>());
            }
            return result;
        }
        [XmlIgnore]
        public override bool Valid { get { return true; } }

        public override bool Supported(Protocol protocol) { throw new NotImplementedException(); }
        public override double GetRealValue(Protocol protocol) { throw new NotImplementedException(); }
        public override void SetRealValue(Protocol protocol, double value) { throw new NotImplementedException(); }
        #endregion

        /// <summary>
        /// For each source parameter in range for the source firmware, finds a target with the same
        /// ID by scanning all targets. The cost therefore grows with the product of both parameter
        /// counts.
        /// </summary>
        public void CopyValues(TORLERIOSinus other, bool copyModbusdata)
        {
            //Raw Copy
            foreach (ParameterNode sourceNode in other.GetAllParameters<ParameterNode>())
            {
                if (!sourceNode.InRange(other.SelectedVersion.Fw)) continue;

                foreach (ParameterNode targetNode in this.GetAllParameters<ParameterNode>())
                {
                    if (sourceNode.ID == targetNode.ID)
                    {
                        // This continue moves on to the next target, so a later target with the
                        // same ID can still receive the value.
                        if (!targetNode.InRange(other.SelectedVersion.Fw)) continue;
                        targetNode.Value = sourceNode.Value;
                        // Raw ModbusData is copied when copyModbusdata is set or the target ID
                        // begins with E02 or E04. Otherwise it is rebuilt from the target's
                        // TORLERIO serial real value, which reflects the Value just copied.
                        if (copyModbusdata || (!string.IsNullOrEmpty(targetNode.ID) && (targetNode.ID.Substring(0,3) == "E02" || targetNode.ID.Substring(0, 3) == "E04"))) targetNode.ModbusData = sourceNode.ModbusData;
                        else targetNode.ModbusData = TORLERIOModBus.ValueToArray(targetNode, targetNode.GetRealValue(Protocol.TORLERIO_SERIAL));
                        // Only the first target that takes the value is updated.
                        break;
                    }
                }
            }
        }

        public static List<TORLERIOSinus> ScanForXMLFiles(string path)
        {
            List<TORLERIOSinus> result = new List<TORLERIOSinus>();
            // Directory.GetFiles without a pattern lists only the top directory; subfolders are
            // not searched.
            foreach (String filename in System.IO.Directory.GetFiles(path))
            {
                System.IO.FileInfo file = new System.IO.FileInfo(filename);
                // An ordinal, case-sensitive compare, so a file ending in ".XML" is skipped.
                if (file.Extension.Equals(".xml"))
                {
                    TORLERIOSinus item = ObjectXMLSerializer<TORLERIOSinus>.Load(file.FullName);
                    item.FileName = file.Name;
                    // Assigning the ID to itself runs the setter after all groups are loaded, so
                    // each group gets this as Parent and the same ID.
                    item.InverterID = item.InverterID;
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// Written only when SaveCompatibility is false, and even then left out when it equals
        /// SINUS2.
        /// </summary>
        [DefaultValue(SaveFormats.SINUS2)]
        [XmlAttributeAttribute()]
        public SaveFormats SaveFormat { get; set; }
        public enum SaveFormats { SINUS2, SINUS3 }

        public bool ShouldSerializeSaveFormat() { return !Globals.SaveCompatibility; }
        /// <summary>
        /// With SaveCompatibility off, the command lists, version list, protocol, COM settings,
        /// firmware limits and selected indices are all left out of the XML.
        /// </summary>
        public bool ShouldSerializeCommands() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeTuneCommands() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeStopCommands() { return Globals.SaveCompatibility; }
        /// <summary>
        /// Null means SelectableVersion falls back to the shared Versions.
        /// </summary>
        private List<Version> selectableVersion = null;
        public bool ShouldSerializeSelectableVersionXML() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeProtocol() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeComPort() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeComParity() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeComStopBits() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeComDataBits() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeComBaudRate() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeModified() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeMinCopVersion() { return Globals.SaveCompatibility; }
        public bool ShouldSerialize() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeMaxCopVersion() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeMinDSPVersion() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeMaxDSPVersion() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeSelectedTuneIndex() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeSelectedStartIndex() { return Globals.SaveCompatibility;}
        public bool ShouldSerializeSelectedStopIndex() { return Globals.SaveCompatibility; }
	}
}
