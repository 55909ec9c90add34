/*
 * Carries serial-port traffic over a TCP connection to a gateway node. Outgoing bytes are wrapped
 * in packets addressed to the node's MAC, while incoming bytes are cut into packets and serial
 * payloads land in inBuffer for Read and ReadBuffer. The constructor starts a reader and a
 * keepalive sender; Connect then runs a handshake that waits for the node's APPLVALID packet,
 * which supplies its name and MAC. Any failed send, failed receive or closed connection only sets
 * the disconnect flag, which ends both loops and makes IsOpen false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.ComponentModel;
using ZalroRio;

namespace WelreLor
{
    /// <summary>
    /// The class is its own Modbus stream resource, so Modbus reads and writes go through the same
    /// packet channel.
    /// </summary>
    public class TORLERIOConnection : TORLERIOComPort, Modbus.IO.IStreamResource
    {
        private TcpClient client;
        /// <summary>
        /// Holds only APPLVALID packets, which the reader queues for the handshake; it is shared
        /// across threads under its own lock.
        /// </summary>
        private List<WelreLor.TORLERIOPacket> packetbuffer = new List<TORLERIOPacket>();
        /// <summary>
        /// Node MAC, filled in by the handshake from the node's APPLVALID packet; every outgoing
        /// packet is addressed with it.
        /// </summary>
        byte[] mac_adress  = new byte[6];
        /// <summary>
        /// Set by any failed send or receive; it stops the reader and sender loops and makes IsOpen
        /// false and Remove true. Nothing resets it.
        /// </summary>
        private bool disconnect = false;
        
        public bool IsBusy { get; set; }
        public bool Remove { get { return disconnect; } }
        /// <summary>
        /// Open while the node is connected; the port scan drops the port once it is not.
        /// </summary>
        public override bool IsOpen { get { return !disconnect; } }

        public string MAC_Adress
        {
            // Each byte becomes two uppercase hex digits joined by colons, so 0A 1B 2C 3D 4E 5F
            // gives 0A:1B:2C:3D:4E:5F; the padding keeps the leading zero that ToString("X")
            // drops.
            get
            {
                string mac = "";
                for (int i = 0; i < 6; i++)
                {
                    mac += mac_adress[i].ToString("X").PadLeft(2, '0');
                    if (i < 5) mac += ":";
                }
                return mac;
            }
        }


        public BackgroundWorker InitializeConnection = new BackgroundWorker();
        private BackgroundWorker ConnectionReader = new BackgroundWorker();
        private BackgroundWorker BackgroundSender = new BackgroundWorker();
        private BackgroundWorker RenameThread = new BackgroundWorker();

        /// <summary>
        /// Every send increments this first, and the reader raises it to the highest id received,
        /// so the next outgoing id exceeds every id seen so far.
        /// </summary>
        private int current_messageid = 0;

        public TORLERIOConnection(TcpClient client) : base("Unknown")
        {
            inBuffer = new List<byte>();
            this.client = client;
            // A Receive that gets no data for 10 s throws, and the reader then treats the
            // connection as lost.
            this.client.Client.ReceiveTimeout = 10000;
            this.client.Client.SendTimeout = 10000;
            ConnectionReader.DoWork += new DoWorkEventHandler(ConnectionReader_DoWork);
            InitializeConnection.DoWork += new DoWorkEventHandler(InitializeConnection_DoWork);
            BackgroundSender.DoWork += new DoWorkEventHandler(BackgroundSender_DoWork);
            RenameThread.DoWork += new DoWorkEventHandler(RenameThread_DoWork);
            IsBusy = true;
            ConnectionReader.RunWorkerAsync();
            BackgroundSender.RunWorkerAsync();
            ClearLog();
        }

        public override void ClearCom()
        {
            lock (inBuffer)
            {
                inBuffer.Clear();
            }
            lock (packetbuffer)
            {
                packetbuffer.Clear();
            }
        }

        public override void ConnectForDspFlash()
        {
            
        }

        public override void ConnectForCoPFlash(int baudrate)
        {
            
        }

        public override void ConnectForReading(IInverterInfo info)
        {
            
        }

        public override void Close()
        {
            
        }

        public override void Rename(string name)
        {
            // Caps the name at 63 characters, leaving room for the zero byte that the rename adds.
            // If a rename send is still running, Name changes but no new packet goes out.
            if (name.Length < 63) Name = name; else Name = name.Substring(0, 63);
            if (!RenameThread.IsBusy)
            {
                Log("Changing name of node to " + Name + "\r\n");
                RenameThread.RunWorkerAsync();
            }
        }

        protected override void CheckForData()
        {
            
        }

        public override void Write(byte[] data, int start, int length)
        {
            try
            {
                // Each write goes out as one SERIALDATA packet whose payload is only the slice
                // from start of the given length; a failed send marks the connection lost instead
                // of throwing.
                current_messageid++;
                TORLERIOPacket p = new TORLERIOPacket(mac_adress, TORLERIOMessageTypes.MSG_TORLERIO_SERIALDATA, false, current_messageid);
                p.SetPayloadBytes(new ArraySegment<byte>(data, start, length).ToArray());
                client.Client.Send(p.GetPacketData());
            }
            catch
            {
                Disconnect();
            }
        }

        public override Modbus.IO.IStreamResource StreamResource { get { return this; } }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        public void DiscardInBuffer()
        {
            lock (inBuffer) inBuffer.Clear();
        }

        /// <summary>
        /// Takes up to count bytes the node relayed from its line, waiting up to ReadTimeout for the first.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            // Waits only for the first byte and then returns at most what is buffered, e.g. count
            // 10 with 4 bytes queued returns 4.
            if (!System.Threading.SpinWait.SpinUntil(() => inBuffer.Count > 0, ReadTimeout)) throw new TimeoutException("No answer through gateway node " + Name);
            lock (inBuffer)
            {
                count = Math.Min(count, inBuffer.Count);
                inBuffer.CopyTo(0, buffer, offset, count);
                inBuffer.RemoveRange(0, count);
            }
            return count;
        }

        public override void ReadBuffer(List<byte> target)
        {
            lock (inBuffer)
            {
                // Copying and clearing under one lock means bytes the reader appends meanwhile are
                // neither lost nor duplicated.
                for (int i = 0; i < inBuffer.Count; i++) target.Add(inBuffer[i]);
                inBuffer.Clear();
            }
        }

        public override void OpenCOMPort(bool logError = true)
        {
            
        }

        private void BackgroundSender_DoWork(object sender, DoWorkEventArgs e)
        {
            PerformanceCounter pc = new PerformanceCounter();
            double t = 0.0;
            while (!disconnect)
            {
                // Polls every 100 ms and adds up the elapsed seconds; once the total passes 5 s, a
                // GETVERSION packet goes out and the total restarts.
                System.Threading.Thread.Sleep(100);
                t += pc.UpdateDeltaTime();
                if (t > 5.0)
                {
                    // Locking this keeps the keepalive send and the rename send from running at
                    // the same time.
                    lock (this)
                    {
                        try
                        {
                            current_messageid++;
                            client.Client.Send((new TORLERIOPacket(mac_adress, TORLERIOMessageTypes.MSG_TORLERIO_GETVERSION, false, current_messageid)).GetPacketData());
                        }
                        catch
                        {
                            Disconnect();
                        }
                        
                    }
                    t = 0.0;
                }
            }
        }

        private void RenameThread_DoWork(object sender, DoWorkEventArgs e)
        {
            List<byte> bytes = new List<byte>();
            // Each char is cast to one byte, up to 63 of them, and a zero byte ends the string, so
            // the payload is at most 64 bytes.
            for (int i = 0; i < Name.Length && i < 63; i++) bytes.Add((byte)Name[i]);
            bytes.Add(0);
            lock (this)
            {
                try
                {
                    current_messageid++;
                    TORLERIOPacket p = new TORLERIOPacket(mac_adress, TORLERIOMessageTypes.MSG_TORLERIO_SETALIAS, false, current_messageid);
                    p.SetPayloadBytes(bytes.ToArray());
                    client.Client.Send(p.GetPacketData());
                }
                catch
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Received bytes gather in one buffer across passes; each whole packet at its front is
        /// taken off and handled, and a partial one waits for the rest.
        /// </summary>
        private void ConnectionReader_DoWork(object sender, DoWorkEventArgs e)
        {
            List<byte> buffer = new List<byte>();
            while (!disconnect)
            {
                byte[] chunk = new byte[1024];
                int sizereaded = 0;
                try
                {
                    // Blocks until data arrives or ReceiveTimeout passes; timeouts and socket
                    // errors reach the catch and end the reader.
                    sizereaded = client.Client.Receive(chunk);
                    if (sizereaded == 0) { Disconnect(); return; } // the node closed the connection
                }
                catch
                {
                    Disconnect();
                    return;
                }

                for (int i = 0; i < sizereaded; i++)
                {
                    buffer.Add(chunk[i]);
                }

                while (TORLERIOPacket.PacketReady(buffer))
                {
                    TORLERIOPacket p = new TORLERIOPacket(buffer);
                    // Removes exactly this packet's length, so the bytes of any following packet
                    // stay at the front of buffer.
                    buffer.RemoveRange(0, p.GetPacketData().Length);
                    if (p.MessageID > current_messageid) current_messageid = p.MessageID;
                    // Replies to GETVERSION are dropped, and packets of any unlisted type are
                    // discarded as well.
                    switch (p.MessageType)
                    {
                        case TORLERIOMessageTypes.MSG_TORLERIO_SERIALDATA:
                            lock (inBuffer)
                            {
                                foreach (byte b in p.GetPayloadBytes())
                                    inBuffer.Add(b);
                            }
                            break;
                        case TORLERIOMessageTypes.MSG_TORLERIO_GETVERSION:
                            break;
                        case TORLERIOMessageTypes.MSG_TORLERIO_APPLVALID:
                            lock (packetbuffer)
                            {
                                packetbuffer.Add(p);
                            }
                            break;
                    }
                }
            }
        }

        private void InitializeConnection_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument passed to Connect comes back as Result, whether the handshake succeeds
            // or times out.
            e.Result = e.Argument;
            PerformanceCounter pc = new PerformanceCounter();
            double t = 0.0;
            // Waits up to 2 s for the reader to queue an APPLVALID packet; on timeout it returns
            // with Name and MAC unchanged.
            while (packetbuffer.Count < 1 && t < 2.0)
            {
                System.Threading.Thread.Sleep(0);
                t += pc.UpdateDeltaTime();
            }
            if (t >= 2.0)
            {
                return;
            }
            lock (packetbuffer)
            {
                TORLERIOPacket p = packetbuffer[0];
                if (p.MessageType == TORLERIOMessageTypes.MSG_TORLERIO_APPLVALID)
                {
                    // The payload carries the node's alias padded with zero chars, which are
                    // trimmed here.
                    Name = p.Payload.TrimEnd('\0');
                    for (int i = 0; i < 6; i++) mac_adress[i] = p.MAC_Adress_From[i];
                    Log("Got connection from " + client.Client.RemoteEndPoint.ToString() + "\r\nMAC:" + MAC_Adress + "\r\n\r\n");
                    // Answers with an APPLVALID packet flagged true that echoes the node's message
                    // id.
                    TORLERIOPacket send = new TORLERIOPacket(mac_adress, TORLERIOMessageTypes.MSG_TORLERIO_APPLVALID, true, p.MessageID);
                    try
                    {
                        client.Client.Send(send.GetPacketData());
                    }
                    catch
                    {
                        Disconnect();
                    }
                    packetbuffer.RemoveAt(0);
                }
            }
        }

        public void Connect(object client_node, RunWorkerCompletedEventHandler h)
        {
            // Registers h to run when the handshake ends and starts the handshake with client_node
            // as its argument.
            InitializeConnection.RunWorkerCompleted += h;
            InitializeConnection.RunWorkerAsync(client_node);
        }

        public void Disconnect()
        {
            disconnect = true;
        }

        public bool Dupe(TORLERIOConnection n)
        {
            // Two connections count as duplicates when their remote endpoints, address and port,
            // print the same text.
            System.Net.IPEndPoint ip = (System.Net.IPEndPoint)client.Client.RemoteEndPoint;
            System.Net.IPEndPoint ip2 = (System.Net.IPEndPoint)n.client.Client.RemoteEndPoint;
            return ip.ToString() == ip2.ToString();
        }

    }
}
