using System.IO.Ports;
using DorteVik;

namespace ZenvoRia
{
    /// <summary>
    /// Defaults for this family: Modbus RTU at 19200 baud, 8 data bits, even parity and 1 stop bit.
    /// </summary>
    public class G3InverterInfo:BasicInverterInfo
    {
        public G3InverterInfo()
        {
            ComBaudRate = 19200;
            ComDataBits = 8;
            ComStopBits = StopBits.One;
            ComParity = Parity.Even;
            Protocol = DorteVik.Protocol.MODBUS_RTU;
            ModbusCapable = true;
        }
    }
}
