// Stands in for NModbus (not served on NuGet): a Modbus RTU / ASCII serial master with the
// members the program calls (CreateRtu, CreateAscii, Transport, ReadHoldingRegisters,
// WriteMultipleRegisters).
using System.IO;
using Modbus.IO;

namespace Modbus.Device
{
    public interface IModbusSerialMaster
    {
        ModbusSerialTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public class ModbusSerialMaster : IModbusSerialMaster
    {
        private ModbusSerialMaster(ModbusSerialTransport transport)
        {
            Transport = transport;
        }

        public ModbusSerialTransport Transport { get; private set; }

        public static ModbusSerialMaster CreateRtu(IStreamResource streamResource)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(streamResource));
        }

        public static ModbusSerialMaster CreateAscii(IStreamResource streamResource)
        {
            return new ModbusSerialMaster(new ModbusAsciiTransport(streamResource));
        }

        /// <summary>
        /// Unlike NModbus, which throws on a count above 125, this stub checks no count, only the
        /// answer's byte count.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] answer = Transport.UnicastMessage(slaveAddress, new byte[] { 3, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints });
            if (answer[1] != 2 * numberOfPoints)
                throw new IOException("Answer holds " + answer[1] + " bytes for " + numberOfPoints + " registers");
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)(answer[2 + 2 * i] << 8 | answer[3 + 2 * i]);
            return registers;
        }

        /// <summary>
        /// NModbus throws above 123 registers; this stub takes any number.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] pdu = new byte[6 + 2 * data.Length];
            pdu[0] = 16;
            pdu[1] = (byte)(startAddress >> 8);
            pdu[2] = (byte)startAddress;
            pdu[4] = (byte)data.Length;
            pdu[5] = (byte)(2 * data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                pdu[6 + 2 * i] = (byte)(data[i] >> 8);
                pdu[7 + 2 * i] = (byte)data[i];
            }
            Transport.UnicastMessage(slaveAddress, pdu);
        }
    }
}
