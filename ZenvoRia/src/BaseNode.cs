/*
 * Base for nodes in the parameter tree. Subclasses supply the traversals (GetParameters,
 * GetAllParameters), and every lookup here scans one of those lists in order and returns the first
 * match. Inverterinfo climbs the Parent links to the top node and uses that node's settings when
 * it implements IInverterInfo, otherwise a BasicInverterInfo kept on this node. Modified is
 * gathered from the non-hidden descendants. Description, Name and Function are written to XML only
 * while Globals.SaveCompatibility is true, through XmlSerializer's ShouldSerialize convention.
 */
using System.Collections.Generic;
using WelreLor;
using System.ComponentModel;
using ZalroRio;
using System.Xml.Serialization; 
using DorteVik;

namespace ZenvoRia
{
	public abstract class BaseNode : INode
	{
		#region Serialized Attributes
		[System.ComponentModel.DefaultValue("")]
		public virtual string Description { get; set; }
		[System.ComponentModel.DefaultValue("")]
		public string Function { get; set; }
		public virtual string Name { get; set; }
		#endregion
		#region XMLIgnore
		/// <summary>
		/// Fallback settings, used only when the top node is not an IInverterInfo. They are created
		/// on the first read, so later reads return the same object.
		/// </summary>
		private IInverterInfo basic = null;
        [XmlIgnore()]
        public virtual IInverterInfo Inverterinfo
        {
            get
            { 
                // Follows Parent until it is null, so the Parent links must end; a cycle would
                // loop here forever.
                INode node = this;
                while (node.Parent != null) node = node.Parent;
                if (node is IInverterInfo) return node as IInverterInfo; else
                    if (basic != null) return basic; else { basic = new BasicInverterInfo(); return basic; }
            }
            // Kept for a node without an inverter root; TORLERIOSinus overrides this to copy the settings.
            set { basic = value; }
        }
        [XmlIgnore()]
        public virtual bool Error { get; set; }
        [XmlIgnore()]
        public virtual bool Modified
        {
            // True as soon as any node from GetParameters<INode>(true, true) reports Modified.
            // Hidden nodes are left out and the error log is included. The node's own state is not
            // part of this check, so TorlerioSinus adds its own flag.
            get { foreach (INode node in GetParameters<INode>(true, true)) if (node.Modified) return true; return false; }
            set { foreach (INode node in GetParameters<INode>(true, true)) node.Modified = value; }
        }
        [XmlIgnore]
        public abstract bool Valid { get;}
        [XmlIgnore()]
        public abstract INode Parent {get;set;}
        [XmlIgnore]
        public abstract INode RootNode { get; }
		[XmlIgnore()]
        public abstract int SelectedImageIndex { get; }
        [XmlIgnore()]
        public abstract int ImageIndex { get; }
        #endregion
        #region Virtual
        /// <summary>
        /// Checks this node first, then the default list (hidden nodes included), and returns
        /// default(T) when nothing matches. The cast goes through object because C# has no direct
        /// conversion from a class to an interface-constrained type parameter.
        /// </summary>
        public virtual T GetNodeByName<T>(string name) where T : INode
        {
            if (this is T && Name == name) { object o = this; return (T)o; }
            foreach (T node in GetParameters<T>()) { if (node.Name == name) return node; }
            return default(T);
        }
        /// <summary>
        /// Searches the unfiltered GetAllParameters list. When excludeRefs is true, ParameterRef
        /// entries are passed over, so the match found is a node that holds the value itself.
        /// </summary>
        public virtual T GetNodeSourceByFunctionName<T>(string name, bool excludeRefs) where T : INode
        {
            foreach (T node in GetAllParameters<T>()) 
            { 
                if (node is ParameterRef && excludeRefs) continue;
                if (node.Function == name) return node; 
            }
            return default(T);
        }

		/// <summary>
		/// Default view: hidden nodes included (excludeHidden false), error log included.
		/// </summary>
		public virtual List<T> GetParameters<T>() where T : INode { return GetParameters<T>(false, true); }
        #endregion
        #region Should not be overridden anywhere
        /// <summary>
        /// Two passes. A Function match anywhere in the list wins over an earlier node that matches
        /// only by display name or serial ID. For example, if node A matches by name and a later
        /// node B matches by FunctionName, B is returned.
        /// </summary>
        public ParameterNode GetParameter(ParameterFunction function)
        {
            foreach (ParameterNode node in GetParameters<ParameterNode>(false, true)) if (node.Function == function.FunctionName) return node;
            foreach (ParameterNode node in GetParameters<ParameterNode>(false, true)) if (node.Name == function.DisplayName || node.ID == function.TORLERIOSerialID) return node;
            return null;
        }
        /// <summary>
        /// Same two-pass order as above, keyed on the other node's Function, then its Name or ID.
        /// </summary>
        public ParameterNode GetParameter(ParameterNode other)
        {
            foreach (ParameterNode node in GetParameters<ParameterNode>(false, true)) if (node.Function == other.Function) return node;
            foreach (ParameterNode node in GetParameters<ParameterNode>(false, true)) if ((node.Name == other.Name) || (node.ID == other.ID)) return node;
            return null;
        }
        public ParameterNode GetParameter(string ID)
        {
            foreach (ParameterNode node in GetParameters<ParameterNode>(false, true)) if (node.ID == ID) return node;
            return null;
        }
        /// <summary>
        /// Like GetParameter(ParameterFunction), but only nodes that implement IParameterNode are
        /// compared by ID.
        /// </summary>
        public T GetParameter<T>(ParameterFunction function) where T : INode
        {
            foreach (T node in GetParameters<T>()) if (node.Function == function.FunctionName) return node;
            foreach (T node in GetParameters<T>())
            {
                if ((node.Name == function.DisplayName)) return node;
                if (node is IParameterNode && (node as IParameterNode).ID == function.TORLERIOSerialID) return node;  
            }
            return default(T);
        }
        #endregion
        /// <summary>
        /// excludeHidden drops hidden nodes; includeErrorLog controls whether error-log nodes are
        /// listed.
        /// </summary>
        public abstract List<T> GetParameters<T>(bool excludeHidden, bool includeErrorLog) where T : INode;
        public abstract List<T> GetParameters<T>(int modbusID) where T : INode;
        public abstract List<T> GetAllParameters<T>() where T : INode;
        public abstract bool Supported(Protocol protocol);
        public abstract double GetRealValue(Protocol protocol);
        public abstract void SetRealValue(Protocol protocol, double value);

        /// <summary>
        /// TorlerioSinus passes null here, so its Name stays null until it is set or loaded.
        /// </summary>
        public BaseNode(string name) { this.Name = name; }

        public bool ShouldSerializeDescription() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeName() { return Globals.SaveCompatibility; }
        public bool ShouldSerializeFunction() { return Globals.SaveCompatibility; }
	}
}
