/*
 * Adapts a library Modbus serial master to ISerialMaster. Each call first copies this object's
 * retries and timeouts onto the master's transport. The RTU and ASCII subclasses differ only in
 * the master built around the port.
 */
using System;
using Modbus.Device;
using Modbus.IO;
using ZalroRio;

namespace DorteVik
{
    /// <summary>
    /// Reads (FC03) and writes (FC16) a node's registers at its ModbusID, encoded by
    /// TORLERIOModBus; a read sets Value (in Digits) as well as ModbusData.
    /// </summary>
    public abstract class ModbusParameterMaster : ISerialMaster
    {
        private readonly IModbusSerialMaster master;

        protected ModbusParameterMaster(IModbusSerialMaster master)
        {
            this.master = master;
            Retries = 3;
            ReadTimeout = 1000;
            WriteTimeout = 1000;
        }

        public int Retries { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        public void ReadParameter(IParameterNode node, int slave)
        {
            master.Transport.Retries = Retries;
            master.Transport.ReadTimeout = ReadTimeout;
            // Types declared up to SINT16 in ModbusType fit in one register; every later type is
            // read as two.
            ushort count = (ushort)(node.ModbusType <= ModbusType.SINT16 ? 1 : 2);
            node.ModbusData = master.ReadHoldingRegisters((byte)slave, (ushort)node.ModbusID, count);
            // Value is the real value in fixed point with Digits decimals: a real 12.345 with
            // Digits 2 gives about 1234.5, which rounds to 1234.
            node.Value = (int)Math.Round(TORLERIOModBus.GetRealValue(node) * Math.Pow(10, node.Digits));
        }

        public void WriteParameter(IParameterNode node, int slave)
        {
            master.Transport.Retries = Retries;
            // The write also waits for the slave's answer, so reading that answer uses
            // WriteTimeout too.
            master.Transport.ReadTimeout = WriteTimeout;
            master.Transport.WriteTimeout = WriteTimeout;
            // Only ModbusData is sent and Value is ignored, so callers set the registers first,
            // for example through TORLERIOModBus.SetRealValue.
            master.WriteMultipleRegisters((byte)slave, (ushort)node.ModbusID, node.ModbusData);
        }

        public string LogDataParameter(IParameterNode node)
        {
            return TORLERIOModBus.DataToString(node.ModbusData, 255);
        }
    }

    public class ModbusRtuSerialMaster : ModbusParameterMaster
    {
        private ModbusRtuSerialMaster(IStreamResource port) : base(ModbusSerialMaster.CreateRtu(port)) { }

        public static ModbusRtuSerialMaster Create(IStreamResource port)
        {
            return new ModbusRtuSerialMaster(port);
        }
    }

    public class ModbusAsciiSerialMaster : ModbusParameterMaster
    {
        private ModbusAsciiSerialMaster(IStreamResource port) : base(ModbusSerialMaster.CreateAscii(port)) { }

        public static ModbusAsciiSerialMaster Create(IStreamResource port)
        {
            return new ModbusAsciiSerialMaster(port);
        }
    }
}
