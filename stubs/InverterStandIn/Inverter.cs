// Stands in for the inverter itself (a drive on a serial line, which cannot be had here): it
// answers Modbus RTU, Modbus ASCII and the TORLERIO serial frames (DorteVik.SIProtocol) on a
// pseudo-terminal, from a parameter table built from a TORLERIOSinus definition.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DorteVik;
using Modbus.Device;
using ZalroRio;
using ZenvoRia;

namespace InverterStandIn
{
    /// <summary>
    /// A simulated drive at SlaveID. Every parameter keeps its value in its node's Value (the
    /// serial representation; a nextID names its high 16 bits); a Modbus register is that value
    /// encoded by TORLERIOModBus. Writes are kept, an unknown ID or register is refused, slave 0 is
    /// a broadcast (acted on, answered only to a Modbus read), other slave IDs are ignored. Partial class: more
    /// behaviour (e.g. bootloaders) goes in further files.
    /// </summary>
    public partial class Inverter : IDisposable
    {
        private readonly PseudoTerminal line = new PseudoTerminal();
        private readonly Dictionary<string, (ParameterNode Node, bool High)> byID = new Dictionary<string, (ParameterNode, bool)>();
        private readonly Dictionary<int, (ParameterNode Node, int Word)> byRegister = new Dictionary<int, (ParameterNode, int)>();
        private readonly Thread thread;
        private volatile bool running = true;

        /// <summary>
        /// Serial IDs and Modbus registers of the mode, SMODE and command parameters (TORLERIOComPort
        /// uses them); added when the definition lacks them. The drive starts in STOP (0 would be
        /// INHIBIT, not serially controllable) and SMODE PROG.
        /// </summary>
        public const string ModeID = "E0029", SModeID = "E00AE", CommandID = "E00AD", SioErrID = "E00AC";

        public Inverter(TORLERIOSinus definition, int slaveID)
        {
            SlaveID = slaveID;
            foreach (ParameterNode node in definition.GetParameters<ParameterNode>())
                Add(node);
            Add(new ParameterNode(ModeID, "Mode", "", "", 0, "", false) { ModbusID = 660, Value = (int)SIProtocol.MODE.STOP });
            Add(new ParameterNode(SModeID, "SMODE", "", "", 0, "", false));
            Add(new ParameterNode(CommandID, "Command", "", "", 0, "", false) { ModbusID = 664 });
            Add(new ParameterNode(SioErrID, "SioErr", "", "", 0, "", true) { ModbusID = ParameterFunction.SioErr.ModbusId });
            thread = new Thread(Run) { IsBackground = true, Name = "Inverter stand-in " + PortName };
            thread.Start();
        }

        /// <summary>
        /// The inverter definition the program ships (SinusManager/Inverters, copied next to
        /// this assembly), loaded as the program loads it.
        /// </summary>
        public static TORLERIOSinus ShippedDefinition()
        {
            return TORLERIOSinus.ScanForXMLFiles(Path.Combine(AppContext.BaseDirectory, "Inverters"))[0];
        }

        /// <summary>
        /// The serial port name to open (the pseudo-terminal's slave side).
        /// </summary>
        public string PortName { get { return line.SlavePath; } }

        public int SlaveID { get; set; }

        /// <summary>
        /// The parameter under a serial ID, or null.
        /// </summary>
        public ParameterNode this[string id] { get { return byID.TryGetValue(id, out var entry) ? entry.Node : null; } }

        public void Dispose()
        {
            running = false;
            thread.Join();
            line.Dispose();
        }

        protected void Send(byte[] data)
        {
            line.Write(data);
        }

        private void Add(ParameterNode node)
        {
            if (!string.IsNullOrEmpty(node.ID) && !byID.ContainsKey(node.ID))
                byID[node.ID] = (node, false);
            if (!string.IsNullOrEmpty(node.nextID) && !byID.ContainsKey(node.nextID))
                byID[node.nextID] = (node, true);
            if (node.ModbusID > 0)
                for (int word = 0; word < (node.ModbusType <= ModbusType.SINT16 ? 1 : 2); word++)
                    if (!byRegister.ContainsKey(node.ModbusID + word))
                        byRegister[node.ModbusID + word] = (node, word);
        }

        private void Run()
        {
            List<byte> input = new List<byte>();
            while (running)
            {
                byte[] data = line.Read(20);
                if (data.Length == 0)
                {
                    // Silence ends a frame: what is left can never complete.
                    input.Clear();
                    continue;
                }
                input.AddRange(data);
                for (int used; input.Count > 0 && (used = Receive(input)) > 0;)
                    input.RemoveRange(0, used);
            }
        }

        /// <summary>
        /// Handles the first complete frame in input; returns the bytes it used, or 0 while the
        /// frame is incomplete.
        /// </summary>
        protected virtual int Receive(List<byte> input)
        {
            if (Bootloader != null) return ReceiveBoot(input);
            if (input[0] == ':')
                return ReceiveAscii(input);
            int used = ReceiveRtu(input);
            if (used == 0 && input[0] == SIProtocol.STX)
                used = ReceiveTORLERIO(input);
            return used;
        }

        #region TORLERIO serial
        private int ReceiveTORLERIO(List<byte> input)
        {
            if (input.Count < 4) return 0;
            int length;
            switch (input[2])
            {
                case SIProtocol.READ: length = 3 + SIProtocol.IDLENGTH; break;
                case SIProtocol.WRITE: length = 3 + SIProtocol.IDLENGTH + SIProtocol.VALUELENGTH; break;
                case SIProtocol.CONTROL: length = input[3] == SIProtocol.SMODE_SET ? 5 : 4; break;
                default: return input.Count;
            }
            if (input.Count < length) return 0;
            byte[] frame = input.Take(length).ToArray();
            byte addr = frame[1];
            if (addr != SlaveID && addr != 0) return length;
            byte[] answer = AnswerTORLERIO(frame, addr);
            if (addr != 0) Send(answer);
            return length;
        }

        private byte[] AnswerTORLERIO(byte[] frame, byte addr)
        {
            if (frame[2] == SIProtocol.CONTROL)
            {
                if (frame[3] == SIProtocol.SMODE_SET)
                    Store(this[SModeID], frame[4]);
                else if (frame[3] == SIProtocol.STOP || frame[3] == SIProtocol.RUN)
                    Store(this[ModeID], (int)(frame[3] == SIProtocol.STOP ? SIProtocol.MODE.STOP : SIProtocol.MODE.RUN));
                else
                    return SIProtocol.Nak(addr);
                return SIProtocol.Ack(addr);
            }
            string id = Encoding.ASCII.GetString(frame, 3, SIProtocol.IDLENGTH);
            if (!byID.TryGetValue(id, out var entry))
                return SIProtocol.Nak(addr);
            int value = entry.Node.Value;
            if (frame[2] == SIProtocol.READ)
                return SIProtocol.Data(id, (ushort)(entry.High ? value >> 16 : value), addr);
            ushort word = SIProtocol.ParseValue(frame, 3 + SIProtocol.IDLENGTH);
            Store(entry.Node, entry.High ? (value & 0xFFFF) | (word << 16) : entry.Node.Min < 0 && string.IsNullOrEmpty(entry.Node.nextID) ? (short)word : (int)(value & 0xFFFF0000) | word);
            return SIProtocol.Ack(addr);
        }
        #endregion

        #region Modbus
        private int ReceiveRtu(List<byte> input)
        {
            if (input.Count < 8) return 0;
            int length = input[1] == 16 ? 9 + input[6] : 8;
            if (input.Count < length) return 0;
            byte[] frame = input.Take(length).ToArray();
            if (ModbusRtuTransport.Crc(frame, length - 2) != (frame[length - 2] | frame[length - 1] << 8))
                return input[0] == SIProtocol.STX ? 0 : input.Count;
            byte[] answer = AnswerModbus(frame.Take(length - 2).ToArray());
            if (answer != null)
            {
                ushort crc = ModbusRtuTransport.Crc(answer, answer.Length);
                Send(answer.Concat(new byte[] { (byte)crc, (byte)(crc >> 8) }).ToArray());
            }
            return length;
        }

        private int ReceiveAscii(List<byte> input)
        {
            int end = input.IndexOf((byte)'\n');
            if (end < 0) return 0;
            string text = Encoding.ASCII.GetString(input.ToArray(), 1, end - 1).TrimEnd('\r');
            byte[] message;
            try { message = Convert.FromHexString(text); }
            catch (FormatException) { return end + 1; }
            if (message.Length < 3 || ModbusAsciiTransport.Lrc(message, message.Length - 1) != message[message.Length - 1])
                return end + 1;
            byte[] answer = AnswerModbus(message.Take(message.Length - 1).ToArray());
            if (answer != null)
                Send(Encoding.ASCII.GetBytes(":" + Convert.ToHexString(answer.Concat(new byte[] { ModbusAsciiTransport.Lrc(answer, answer.Length) }).ToArray()) + "\r\n"));
            return end + 1;
        }

        /// <summary>
        /// Answer (slave + pdu) to a request (slave + pdu), or null when none is due.
        /// </summary>
        private byte[] AnswerModbus(byte[] request)
        {
            byte slave = request[0], function = request[1];
            if (slave != SlaveID && slave != 0) return null;
            int start = request[2] << 8 | request[3], count = request[4] << 8 | request[5];
            byte[] answer;
            if (Enumerable.Range(start, count).Any(r => !byRegister.ContainsKey(r)))
                answer = new byte[] { slave, (byte)(function | 0x80), 2 };
            else if (function == 3)
            {
                answer = new byte[3 + 2 * count];
                answer[1] = function;
                answer[2] = (byte)(2 * count);
                for (int i = 0; i < count; i++)
                {
                    ushort register = Registers(byRegister[start + i].Node)[byRegister[start + i].Word];
                    answer[3 + 2 * i] = (byte)(register >> 8);
                    answer[4 + 2 * i] = (byte)register;
                }
            }
            else if (function == 16)
            {
                for (int i = 0; i < count; i++)
                {
                    var (node, word) = byRegister[start + i];
                    ushort[] registers = Registers(node);
                    registers[word] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                    node.ModbusData = registers;
                    Store(node, (int)Math.Round(TORLERIOModBus.GetRealValue(node) * Math.Pow(10, node.Digits)));
                }
                answer = request.Take(6).ToArray();
            }
            else
                answer = new byte[] { slave, (byte)(function | 0x80), 1 };
            answer[0] = slave;
            return slave == 0 && function != 3 ? null : answer;
        }

        private static ushort[] Registers(ParameterNode node)
        {
            if (node.spec24bit) node.ModbusData = new ushort[] { 0, (ushort)(node.Value >> 24 << 8) }; // the top byte (an error code) as on the serial line
            return TORLERIOModBus.ValueToArray(node, node.Value / Math.Pow(10, node.Digits));
        }
        #endregion

        /// <summary>
        /// Keeps a written value; the hook for behaviour a write starts.
        /// </summary>
        protected virtual void Store(ParameterNode node, int value)
        {
            Written(node, value);
            node.Value = value;
        }
    }
}
