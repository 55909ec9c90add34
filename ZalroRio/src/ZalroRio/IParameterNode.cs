using ZenvoRia;
using DorteVik;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ZalroRio
{
    /// <summary>
    /// Serialization contract for one parameter node; members marked XmlIgnore are computed or
    /// runtime state and never reach the file, and each DefaultValue attribute keeps a matching
    /// value out of the XML.
    /// </summary>
    public interface IParameterNode : INode, IModbusParameter
    {
        /// <summary>
        /// Inverter ID (status poll) is sent in the first parameter that is polled in Status class (Monitoring). 
        /// Therfore the InverterID is stored in the Status class bat each parameter must be able to en/de-crypt the data
        /// </summary>
        [XmlIgnore]
        int InverterID { get; set; }

        /// <summary>
        /// Min Value
        /// </summary>
        [XmlIgnore]
        long Min { get; set; }

        /// <summary>
        /// Max Value
        /// </summary>
        [XmlIgnore]
        long Max { get; set; }

        /// <summary>
        /// Modbus address
        /// </summary>
        [XmlIgnore]
        new int ModbusID { get; set; }

        /// <summary>
        /// TORLERIO serial ID E[0-9A-F]4, 64536 - 65535 (FFF8 - FFFF)
        /// </summary>
        [XmlAttribute]
        string ID { get; set; }

        /// <summary>
        /// <para>Firmware range xx-yy where xx is FW min and yy is FW max</para>
        /// <para></para>
        /// <para>E00FF-F001 are unknown parameters, therefore there FW range are 1-11111111</para>
        /// <para></para>
        /// <para>In the XML document the ID and FWRange is splitted</para>
        /// <para></para>
        /// <para>xml</para>
        /// <para>E00FF-F001</para>
        /// <para></para>
        /// <para>generates</para>
        /// <para>ID="E00FF"</para>
        /// <para>FWRange="F001"</para>
        /// </summary>
        [XmlAttribute]
        [DefaultValue("")]
        string FWRange { get; set; }

        /// <summary>
        /// TORLERIO serial ID E[0-9A-F]4 to the next parameter
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue("")]
        string nextID { get; set; }

        /// <summary>
        /// Programmable
        /// </summary>
        [XmlAttribute]
        [DefaultValue(true)]
        bool PROG { get; set; }

        /// <summary>
        /// <para>Control parameters</para>
        /// <para>Specify where the Parameter are used in the PLC-tree</para>
        /// <para>false: Monitoring</para>
        /// <para>true: Control</para>
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        bool CTRL { get; set; }

        /// <summary>
        /// Read only
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        bool ReadOnly { get; set; }

        /// <summary>
        /// Used to set high value (bit 32-24) to 0
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        bool spec24bit { get; set; }

        /// <summary>
        /// Max Value (XML format)
        /// </summary>
        [XmlAttribute("Max")]
        [DefaultValue("")]
        string MaxXML { get; set; }

        /// <summary>
        /// Min Value (XML format)
        /// </summary>
        [XmlAttribute("Min")]
        [DefaultValue("")]
        string MinXML { get; set; }

        /// <summary>
        /// Step size when button up or down is pressed (small step)
        /// </summary>
        [XmlAttribute]
        [DefaultValue(1)]
        short Step { get; set; }

        /// <summary>
        /// Step size when button up or down is pressed (fast step)
        /// </summary>
        [XmlAttribute]
        [DefaultValue(10)]
        short StepFast { get; set; }

        /// <summary>
        /// Tree image
        /// </summary>
        [XmlAttribute]
        [DefaultValue(-1)]
        int TreeIndex { get; set; }

        /// <summary>
        /// Allow poll data status
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        bool MonitorEnabled { get; set; }

        /// <summary>
        /// <para>Modbus ID (XML format) supports extended format</para>
        /// <para>xx-yy</para>
        /// <para></para>
        /// <para>where xx low value and yy high value</para>
        /// </summary>
        [XmlAttribute("ModbusID")]
        [DefaultValue("0")]
        string ModbusIDXML { get; set; }

        /// <summary>
        /// String format of min max value min-max
        /// </summary>
        [DefaultValue("")]
        string Range { get; set; }

        /// <summary>
        /// String format of digits
        /// </summary>
        [DefaultValue(0)]
        int Digits { get; set; }

        /// <summary>
        /// Parameter unit, used by Tooltip
        /// </summary>
        [DefaultValue("")]
        string Unit { get; set; }

        /// <summary>
        /// Bit 24-31 of Modbus data
        /// </summary>
        [XmlIgnore]
        ushort HighValue { get; }

        /// <summary>
        /// TORLERIO ctrl value
        /// </summary>
        [DefaultValue(0)]
        int Value { get; set; }

        /// <summary>
        /// TORLERIO monitoring value
        /// </summary>
        int ReadValue { get; }

        /// <summary>
        /// Default value
        /// </summary>
        [DefaultValue(0)]
        double DefaultValue { get; set;}

        /// <summary>
        /// <para>Modbus decimals 0-10</para>
        /// <para></para>
        /// <para>If ModbusDecimals is set 2 the value 12345 mean 12345/10^2 = 123.45 (read as 123.45)</para>
        /// </summary>
        [DefaultValue(0)]
        new int ModbusDecimals { get; set; }

        /// <summary>
        /// <para>Modbus data type</para>
        /// <para>UINT8, UINT16, SINT16, UINT24, UINT32, SINT32, SINT32times2</para>
        /// <para></para>
        /// <para>SINT32times2 = SINT32 times 2</para>
        /// <para></para>
        /// <para>(file version &lt;= 1.0.2.0)</para>
        /// <para>SINT32times2 data is multiple of two when data are received. (Eg 1230 will be stored 615. When the node value are read back it will be multipled by two (615*2 = 1230)</para>
        /// <para></para>
        /// <para>(file version >= 1.0.3.0)</para>
        /// <para>SINT32times2 is32 bits data will be multiplied by 2 (read) or divived by 2 (write)</para>
        /// </summary>
        [DefaultValue(ModbusType.SINT16)]
        new ModbusType ModbusType { get; set; }

        /// <summary>
        /// Modbus data
        /// </summary>
        [DefaultValue(null)]
        new ushort[] ModbusData { get; set; }

        /// <summary>
        /// Value with decimals
        /// </summary>
        [XmlIgnore]
        double RealValue { get; set; }

        /// <summary>
        /// Decimal digits to the right of the radix point
        /// </summary>
        [XmlIgnore]
        int RealDigits { get; }

        /// <summary>
        /// Real Min value
        /// </summary>
        [XmlIgnore]
        double RealMin { get; }

        /// <summary>
        /// Real Max Value
        /// </summary>
        [XmlIgnore]
        double RealMax { get; }
       
        /// <summary>
        /// Bits 8, 16, 24, 32
        /// </summary>
        [XmlIgnore]
        int Bits { get; }

        /// <summary>
        /// True if Value are in range min-max
        /// </summary>
        [XmlIgnore]
        bool Valid { get; }

        /// <summary>
        /// True if the Value are modified
        /// </summary>
        [XmlIgnore]
        new bool Modified { get; set; }

        /// <summary>
        /// True if lack of communication or launched because of lack of FW supported. USed to high light tree item in ValidateFile method
        /// </summary>
        [XmlIgnore]
        bool Error { get; set; }

        /// <summary>
        /// Used by PlcTree as index image that is displayed by child node
        /// </summary>
        [XmlIgnore]
        int ImageIndex { get; }

        /// <summary>
        /// Used by PlcTree as index image that is displayed when node is selected
        /// PlcTree.ImageList.Images[ImageIndex]
        /// </summary>
        [XmlIgnore]
        int SelectedImageIndex { get; }

        /// <summary>
        /// Parent node
        /// </summary>
        [XmlIgnore]
        INode Parent { get; set; }

        /// <summary>
        /// Root node
        /// </summary>
        [XmlIgnore]
        INode RootNode { get; }

        /// <summary>
        /// Node description
        /// </summary>
        [DefaultValue("")]
        string Description { get; set; }

        /// <summary>
        /// Provides method to get inverter data
        /// </summary>
        [XmlIgnore()]
        new IInverterInfo Inverterinfo { get; set; }

        /// <summary>
        /// TORLERIO Serial interface function name
        /// </summary>
        [DefaultValue("")]
        string Function { get; set; }

        /// <summary>
        /// Node name
        /// </summary>
        new string Name { get; set; }

        /// <summary>
        /// True if Value are in range FW min-FW max (TORLERIO serial)
        /// </summary>
        bool IsValueInRange { get; }

        /// <summary>
        /// Check if the parameter exist in the firmware version
        /// </summary>
        /// <param name="fw">Firmware</param>
        /// <returns>true if function exist</returns>
        bool InRange(int fw);

        /// <summary>
        /// Value String representation
        /// </summary>
        /// <returns>value</returns>
        string ToString();

        /// <summary>
        /// Increase Modbus data
        /// Set Modified = true
        /// </summary>
        void Increase();

        /// <summary>
        /// Decrease Modbus data
        /// Set Modified = true
        /// </summary>
        void Decrease();

        /// <summary>
        /// Increase Modbus data using step size StepFast
        /// Set Modified = true
        /// </summary>
        void IncreaseFast();

        /// <summary>
        /// Decrease Modbus data using step size StepFast
        /// Set Modified = true
        /// </summary>
        void DecreaseFast();

        /// <summary>
        /// Get all parameters
        /// </summary>
        /// <typeparam name="T">INode</typeparam>
        /// <param name="excludeHidden">exclude hidden nodes</param>
        /// <param name="includeErrorLog">include error log data</param>
        /// <returns>All nodes with specified type</returns>
        List<T> GetParameters<T>(bool excludeHidden, bool includeErrorLog) where T : INode;

        /// <summary>
        /// Get all parameters form root node (Main.all)
        /// </summary>
        /// <typeparam name="T">INode</typeparam>
        /// <returns>all parameters</returns>
        List<T> GetAllParameters<T>() where T : INode;

        /// <summary>
        /// True if protocol are supported
        /// </summary>
        /// <param name="protocol">dortevik</param>
        /// <returns>true if supported</returns>
        new bool Supported(Protocol protocol);

        /// <summary>
        /// Get real node value
        /// 
        /// Modbus
        /// Real value is ModbusData[ ...] / 10 ^ ModbusDecimals
        /// 
        /// TORLERIO serial
        /// Real value is Value / 10 ^ Digits
        /// </summary>
        /// <param name="protocol">dortevik</param>
        /// <returns>node value</returns>
        new double GetRealValue(Protocol protocol);

        /// <summary>
        /// Set real node value
        /// Min,Max range is validated
        /// 
        /// Modbus
        /// Set ModbusData[ ...] = value * 10 ^ ModbusDecimals
        /// 
        /// TORLERIO serial
        /// Set Value = value * 10 ^ Digits
        /// </summary>
        /// <param name="protocol">dortevik</param>
        /// <param name="value">value</param>
        new void SetRealValue(Protocol protocol, double value);

        /// <summary>
        /// Get parameters
        /// </summary>
        /// <typeparam name="T">INode</typeparam>
        /// <returns>List of nodes found</returns>
        List<T> GetParameters<T>() where T : INode;

        /// <summary>
        /// Find node by name, node.name
        /// </summary>
        /// <typeparam name="T">INode</typeparam>
        /// <param name="name">node name</param>
        /// <returns>found node</returns>
        T GetNodeByName<T>(string name) where T : INode;

        /// <summary>
        /// Find node by function, exclude refs to error log data
        /// </summary>
        /// <typeparam name="T">INode</typeparam>
        /// <param name="name">function name</param>
        /// <param name="excludeRefs">exclude refs</param>
        /// <returns>found node</returns>
        T GetNodeSourceByFunctionName<T>(string name, bool excludeRefs) where T : INode;
    }
}
