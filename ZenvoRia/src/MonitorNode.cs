/*
 * Top node of a monitor file, read and written with XML root "Monitor". It stores connection
 * settings, a Modbus base address and length, and a flat Parameters list. It is its own inverter
 * info and its own root: Parent reads null, and RootNode, NextNode, PreviousNode and Inverterinfo
 * all return this. For a child whose Parent chain ends here, BaseNode.Inverterinfo returns these
 * settings. Description and Function are XmlIgnore, so only Name and the Saveable members reach
 * the file.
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
    [System.Xml.Serialization.XmlRootAttribute("Monitor", Namespace = "", IsNullable = false)]
    public class MonitorNode : IInverterInfo, ICOMSettings, IVersion, INode
    {
        #region Saveable
        /// <summary>
        /// Kept in memory only, not written to the file.
        /// </summary>
        [XmlIgnore()]
        public string FileName = "";
        public int Fw { get; set; }
        public DorteVik.Protocol Protocols { get; set; }
        public int InverterID { get; set; }
        public DorteVik.Protocol Protocol { get; set; }

        public int ModbusBaseAddr { get; set; }
        public int ModbusLength { get; set; }
        public bool ModbusCapable { get; set; }

        public string ComPort { get; set; }
        public Parity ComParity { get; set; }
        public StopBits ComStopBits { get; set; }
        public int ComDataBits { get; set; }
        public int ComBaudRate { get; set; }

        /// <summary>
        /// Written as a Parameters element with one Parameter element per entry.
        /// </summary>
        [XmlArray("Parameters")]
        [XmlArrayItem("Parameter", typeof(ParameterNode))]
        public List<ParameterNode> Parameters = new List<ParameterNode>();
        #endregion

        #region not saveable from XML
        /// <summary>
        /// The getter returning null is what stops BaseNode's Parent walk at this node.
        /// </summary>
        [XmlIgnore()]
        public INode Parent { get { return null; } set { throw new NotImplementedException(); } }
        [XmlIgnore]
        public INode RootNode { get { return this; } }
        [XmlIgnore()]
        public INode NextNode { get { return this; } }
        [XmlIgnore()]
        public INode PreviousNode { get { return this; } }
        #endregion

        [XmlIgnore()]
        public IInverterInfo Inverterinfo { get { return this; } }
        [XmlIgnore]
        public bool Valid { get { throw new NotImplementedException(); } }
        public string Name { get;set;}
        [XmlIgnore()]
        public string Description { get; set; }
        /// <summary>
        /// Both image indices are fixed at 7.
        /// </summary>
        [XmlIgnore()]
        public int SelectedImageIndex { get { return 7; } }
        [XmlIgnore()]
        public int ImageIndex { get { return 7; } }
        /// <summary>
        /// A plain flag, not gathered from the Parameters list as in BaseNode.
        /// </summary>
        [XmlIgnore()]
        public bool Modified { get; set; }
        [XmlIgnore()]
        public bool Error { get; set; }
        [XmlIgnore()]
        public string Function { get; set; }

        public List<T> GetParameters<T>() where T : INode { throw new NotImplementedException(); }
        public List<T> GetParameters<T>(bool excludeHidden, bool includeErrorLog) where T : INode { throw new NotImplementedException(); }

        public T GetNodeSourceByFunctionName<T>(string name, bool excludeRefs) where T : INode { return default(T); }
        public T GetNodeByName<T>(string name) where T : INode { throw new NotImplementedException(); }
        /// <summary>
        /// Returns a new empty list, not Parameters, so searches built on GetAllParameters find
        /// nothing here.
        /// </summary>
        public List<T> GetAllParameters<T>() where T : INode { return new List<T>(); }
        
        public bool Supported(DorteVik.Protocol protocol) { throw new NotImplementedException(); }
        public double GetRealValue(DorteVik.Protocol protocol) { throw new NotImplementedException(); }
        public void SetRealValue(DorteVik.Protocol protocol, double value) { throw new NotImplementedException();}
        public List<T> GetParameters<T>(int modbusID) where T : INode { throw new NotImplementedException(); }
    }
}
