using System.Xml.Serialization;

namespace ZalroRio
{
    /// <summary>
    /// XML Modbus parameters
    /// </summary>
    public interface IModbusParameter
    {
        /// <summary>
        /// Modbus parameter / address 0-99999999
        /// </summary>
        int ModbusID { get; set; }

        /// <summary>
        /// Modbus parameter decimals 0-10
        /// </summary>
        int ModbusDecimals { get; set; }

        /// <summary>
        /// Modbus parameter type
        /// </summary>
        ModbusType ModbusType { get; set; }

        /// <summary>
        /// Modbus data
        /// </summary>
        ushort[] ModbusData { get; set; }
    }
}
