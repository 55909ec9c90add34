// Stands in for NModbus (not served on NuGet): the line a master talks over (Modbus.IO's
// IStreamResource) and its SerialPort adapter.
using System.IO.Ports;

namespace Modbus.IO
{
    /// <summary>
    /// Timeouts in milliseconds; Read throws TimeoutException when nothing arrives within ReadTimeout.
    /// </summary>
    public interface IStreamResource
    {
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        void DiscardInBuffer();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }

    public class SerialPortAdapter : IStreamResource
    {
        private readonly SerialPort serialPort;

        public SerialPortAdapter(SerialPort serialPort)
        {
            this.serialPort = serialPort;
        }

        public int ReadTimeout { get { return serialPort.ReadTimeout; } set { serialPort.ReadTimeout = value; } }
        public int WriteTimeout { get { return serialPort.WriteTimeout; } set { serialPort.WriteTimeout = value; } }
        public void DiscardInBuffer() { serialPort.DiscardInBuffer(); }
        public int Read(byte[] buffer, int offset, int count) { return serialPort.Read(buffer, offset, count); }
        public void Write(byte[] buffer, int offset, int count) { serialPort.Write(buffer, offset, count); }
    }
}
