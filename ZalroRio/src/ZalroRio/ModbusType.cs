namespace ZalroRio
{
    /// <summary>
    /// Modbus data type
    /// UINT (32 bit) = bit 24-32 | bit 16-24 | bit 8-16 | bit 0-8
    /// 
    /// UINT24 (24 bit) = bit 16-24 | bit 8-16 | bit 0-8
    /// 
    /// SINT16 (16 bit) UINT16, SINT16 = bit 8-16 | bit 0-8
    /// 
    /// UINT8 (8 bit) = bit 0-8
    /// </summary>
    public enum ModbusType
    {
        /// <summary>
        /// 8 bits
        /// (ModbusData[0] &amp; 0x0FF);
        /// </summary>
        UINT8,

        /// <summary>
        /// 16 bits
        /// ((ModbusData[0] &amp; 0x0FF) &lt;&lt; 8) | ((ModbusData[0] &amp; 0x0FF00) >> 8);
        /// </summary>
        UINT16,

        /// <summary>
        /// 16 bits
        /// ((ModbusData[0] &amp; 0x0FF) &lt;&lt; 8) | ((ModbusData[0] &amp; 0x0FF00) >> 8);
        /// </summary>
        SINT16,

        /// <summary>
        /// 24 bits, first 8 bits must be = 0
        /// ((ModbusData[0] &amp; 0x0FF0000) >> 8), ((ModbusData[0] &amp; 0x0FF) &lt;&lt; 8) | ((ModbusData[0] &amp; 0x0FF00) >> 8);
        /// </summary>
        UINT24,

        /// <summary>
        /// 32 bits, (ModbusData[1] &lt;&lt; 16) | ModbusData[0], [(ModbusData[1] &lt;&lt; 16) | ModbusData[0]] &lt;&lt; 16 
        /// </summary>
        UINT32,

        /// <summary>
        /// 32 bits, (ModbusData[1] &lt;&lt; 16) | ModbusData[0]
        /// </summary>
        SINT32,

        /// <summary>
        /// SINT32 times 2
        /// </summary>
        SINT32times2
    }
}
