// Stands in for a gateway node (a TCP-to-serial bridge in front of a drive, which cannot be had
// here): it connects to the program's gateway port, greets with its name and MAC address, and
// relays the payload of SERIALDATA packets to its serial line and what the line answers back.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WelreLor;

namespace Tests
{
    public sealed class GatewayNode : IDisposable
    {
        private readonly TcpClient client = new TcpClient() { NoDelay = true };
        private readonly SerialPort line;
        private readonly byte[] mac;
        private readonly Thread thread;
        private int id = 100;

        public GatewayNode(string linePort, string name, byte[] mac)
        {
            this.mac = mac;
            line = new SerialPort(linePort, 9600, Parity.Even, 7, StopBits.One) { ReadTimeout = 20 };
            line.Open();
            client.Connect(IPAddress.Loopback, Globals.GatewayPort);
            TORLERIOPacket greeting = new TORLERIOPacket(mac, TORLERIOMessageTypes.MSG_TORLERIO_APPLVALID, false, ++id);
            greeting.SetPayloadBytes(System.Text.Encoding.Latin1.GetBytes(name + "\0"));
            client.Client.Send(greeting.GetPacketData());
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        private void Run()
        {
            byte[] chunk = new byte[1024];
            List<byte> received = new List<byte>();
            for (int size; (size = Receive(chunk)) > 0;)
            {
                received.AddRange(chunk[..size]);
                while (TORLERIOPacket.PacketReady(received))
                {
                    TORLERIOPacket p = new TORLERIOPacket(received);
                    received.RemoveRange(0, p.GetPacketData().Length);
                    if (p.MessageType == TORLERIOMessageTypes.MSG_TORLERIO_SERIALDATA) Relay(p);
                }
            }
        }

        private void Relay(TORLERIOPacket p)
        {
            line.Write(p.GetPayloadBytes(), 0, p.GetPayloadBytes().Length);
            // The answer is whatever the line sends until it falls silent, in two packets sent as
            // TCP may deliver them: the first cut in its header, its rest joined to the second.
            List<byte> answer = new List<byte>(), packets = new List<byte>();
            for (DateTime end = DateTime.Now.AddMilliseconds(200); DateTime.Now < end;)
            {
                try { answer.Add((byte)line.ReadByte()); }
                catch (TimeoutException) { if (answer.Count > 0) break; }
            }
            foreach (List<byte> half in new[] { answer.GetRange(0, answer.Count / 2), answer.GetRange(answer.Count / 2, answer.Count - answer.Count / 2) })
            {
                TORLERIOPacket reply = new TORLERIOPacket(mac, TORLERIOMessageTypes.MSG_TORLERIO_SERIALDATA, false, ++id);
                reply.SetPayloadBytes(half.ToArray());
                packets.AddRange(reply.GetPacketData());
            }
            client.Client.Send(packets.GetRange(0, 10).ToArray());
            Thread.Sleep(50);
            client.Client.Send(packets.GetRange(10, packets.Count - 10).ToArray());
        }

        private int Receive(byte[] chunk)
        {
            try { return client.Client.Receive(chunk); }
            catch (SocketException) { return 0; }
        }

        public void Dispose()
        {
            // The reader ends on the shutdown; closing first would take the socket from under it.
            client.Client.Shutdown(SocketShutdown.Both);
            thread.Join();
            client.Close();
            line.Close();
        }
    }
}
