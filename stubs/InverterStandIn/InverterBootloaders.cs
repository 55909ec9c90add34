// Part of the inverter stand-in: how its bootloaders and the G3 update plug into the drive. While
// Bootloader is set (the drive was reset into it) every byte goes to it; a write of the reset
// parameter goes to the G3 update.
using System.Collections.Generic;
using ZalroRio;
using ZenvoRia;

namespace InverterStandIn
{
    public partial class Inverter
    {
        public Bootloader Bootloader { get; set; }

        public G3Update G3Update { get; } = new G3Update();

        private int ReceiveBoot(List<byte> input)
        {
            foreach (byte b in input)
                Send(Bootloader.Receive(b));
            return input.Count;
        }

        private void Written(ParameterNode node, int value)
        {
            if (node.ID == ParameterFunction.Reset.TORLERIOSerialID || node.ModbusID == ParameterFunction.Reset.ModbusId)
                G3Update.ResetWritten((ushort)node.Value, (ushort)value, (byte)SlaveID, Send);
        }
    }
}
