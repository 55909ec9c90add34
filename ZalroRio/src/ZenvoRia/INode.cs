using System.Collections.Generic;
using ZalroRio;
using DorteVik;

namespace ZenvoRia
{
    /// <summary>
    /// INode interface
    /// </summary>
    public interface INode
    {
        /// <summary>
        /// Parent node
        /// </summary>
        INode Parent { get; set; }

        /// <summary>
        /// Root node
        /// </summary>
        INode RootNode { get; }

        /// <summary>
        /// Provides method to get inverter data
        /// </summary>
        IInverterInfo Inverterinfo { get; }

        /// <summary>
        /// Valid node, ie. exist in the current firmware version
        /// </summary>
        bool Valid { get; }

        /// <summary>
        /// Node name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Node description
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Used by PlcTree as index image that is displayed when node is selected
        /// PlcTree.ImageList.Images[ImageIndex]
        /// </summary>
        int SelectedImageIndex { get; }

        /// <summary>
        /// Used by PlcTree as index image that is displayed by child node
        /// </summary>
        int ImageIndex { get; }

        /// <summary>
        /// Mark node as modified by user
        /// </summary>
        bool Modified { get; set; }

        /// <summary>
        /// Mark node as bad, used by ValidateFile method
        /// Bad nodes are high lighted in Tree
        /// </summary>
        bool Error { get; set; }
        
        /// <summary>
        /// TORLERIO Serial interface function name
        /// </summary>
        string Function { get; set; }

        /// <summary>
        /// Get parameters
        /// </summary>
        /// <typeparam name="T">INode</typeparam>
        /// <param name="modbusID">modbus address 0-99999999</param>
        /// <returns>List of nodes found</returns>
        List<T> GetParameters<T>(int modbusID) where T : INode;

        /// <summary>
        /// Get nodes with specified type
        /// </summary>
        /// <typeparam name="T">INode</typeparam>
        /// <returns>List of nodes found</returns>
        List<T> GetParameters<T>() where T : INode;

        /// <summary>
        /// Get all parameters
        /// </summary>
        /// <typeparam name="T">INode</typeparam>
        /// <param name="excludeHidden">exclude hidden nodes</param>
        /// <param name="includeErrorLog">include error log data</param>
        /// <returns>All nodes with specified type</returns>
        List<T> GetParameters<T>(bool excludeHidden, bool includeErrorLog) where T : INode;

        /// <summary>
        /// Find node by function, exclude refs to error log data
        /// </summary>
        /// <typeparam name="T">INode</typeparam>
        /// <param name="name">function name</param>
        /// <param name="excludeRefs">exclude refs</param>
        /// <returns>found node</returns>
        T GetNodeSourceByFunctionName<T>(string name, bool excludeRefs) where T : INode;
        
        /// <summary>
        /// Find node by name, node.name
        /// </summary>
        /// <typeparam name="T">INode</typeparam>
        /// <param name="name">node name</param>
        /// <returns>found node</returns>
        T GetNodeByName<T>(string name) where T : INode;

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
        bool Supported(Protocol protocol);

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
        double GetRealValue(Protocol protocol);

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
        void SetRealValue(Protocol protocol, double value);
    }
}
