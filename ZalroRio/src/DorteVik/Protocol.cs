using System;

namespace DorteVik
{
    /// <summary>
    /// Flags enum, so one Protocols value can combine several protocols; test a protocol with a
    /// bitwise AND, not with equality.
    /// </summary>
    [Flags, Serializable]
    public enum Protocol
    {
        /// <summary>
        /// The values are distinct powers of two so they can be OR-ed; e.g. TORLERIO_SERIAL |
        /// MODBUS_RTU = 0x03.
        /// </summary>
        TORLERIO_SERIAL = 0x01,
        MODBUS_RTU = 0x02,
        MODBUS_ASCII = 0x04
    }
}
