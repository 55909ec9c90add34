// Stands in for NModbus (not served on NuGet): the serial transports (RTU with CRC-16, ASCII
// with LRC) behind ModbusSerialMaster.
using System;
using System.IO.Ports;

namespace Modbus.Device
{
    public abstract class ModbusSerialTransport
    {
        protected ModbusSerialTransport(SerialPort serialPort)
        {
            SerialPort = serialPort;
            Retries = 3;
            ReadTimeout = 1000;
            WriteTimeout = 1000;
        }

        protected SerialPort SerialPort { get; private set; }
        public int Retries { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
    }

    public class ModbusRtuTransport : ModbusSerialTransport
    {
        public ModbusRtuTransport(SerialPort serialPort) : base(serialPort) { }
    }

    public class ModbusAsciiTransport : ModbusSerialTransport
    {
        public ModbusAsciiTransport(SerialPort serialPort) : base(serialPort) { }
    }
}
