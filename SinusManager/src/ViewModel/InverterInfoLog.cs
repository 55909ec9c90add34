/*
 * Captures an inverter's serial-port settings, protocol and ID at the moment a log entry is made,
 * so an entry can show which connection it concerns.
 */
using DorteVik;
using System.IO.Ports;

namespace SinusManager.ViewModel
{
    public struct InverterInfoLog
    {
        public InverterInfoLog(ZalroRio.IInverterInfo inverter)
        {
            // A null inverter yields -1 for baud rate, data bits and ID; LogEntry.ShowToolTip
            // reads a baud rate not above zero as having no connection details to show.
            if (inverter == null)
            {
                baudRate = -1;
                dataBits = -1;
                parity = Parity.None;
                protocol = default(Protocol);
                stopBits = StopBits.One;
                inverterID = -1;
            }
            else
            {
                baudRate = inverter.ComBaudRate;
                dataBits = inverter.ComDataBits;
                parity = inverter.ComParity;
                protocol = inverter.Protocol;
                stopBits = inverter.ComStopBits;
                inverterID = inverter.InverterID;
            }
        }
        public int baudRate;
        public int dataBits;
        public Parity parity;
        public Protocol protocol;
        public StopBits stopBits;
        public int inverterID;
    }
}
