/*
 * Speaks the TORLERIO serial frames on a stream port, one 16-bit value per parameter ID.
 * ReadParameter and WriteParameter go through Transact, which sends a request and checks the
 * answer's header. Transact and ReadRawParameter both fill fixed-length frames through Receive.
 * Only timeouts are retried, with Retries further attempts after the first; an unexpected or
 * refused answer is thrown at once as UnexpectedResponseException.
 */
using System;
using System.Text;
using Modbus.IO;
using ZalroRio;

namespace DorteVik
{
    /// <summary>
    /// Master for the TORLERIO serial frames (see SIProtocol): one 16-bit value per ID.
    /// </summary>
    public class TORLERIOSerialMaster : ISerialMaster
    {
        private readonly IStreamResource port;

        private TORLERIOSerialMaster(IStreamResource port)
        {
            this.port = port;
            Retries = 3;
            ReadTimeout = 1000;
            WriteTimeout = 1000;
        }

        public static TORLERIOSerialMaster Create(IStreamResource port)
        {
            return new TORLERIOSerialMaster(port);
        }

        public int Retries { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        public void ReadParameter(IParameterNode node, int slave)
        {
            // A read answer is twelve bytes: STX, address, ACK, the echoed five-character ID at
            // offset 3, and four hex digits at offset 8.
            byte[] answer = Transact(SIProtocol.Read(node.ID, (byte)slave), slave, true, ReadTimeout);
            if (Encoding.ASCII.GetString(answer, 3, SIProtocol.IDLENGTH) != node.ID)
                throw new UnexpectedResponseException("Answer for " + Encoding.ASCII.GetString(answer, 3, SIProtocol.IDLENGTH) + " to a read of " + node.ID);
            ushort value = SIProtocol.ParseValue(answer, 3 + SIProtocol.IDLENGTH);
            // Parameters that can go negative read the word as two's complement: 0xFFFE becomes -2
            // when Min is below zero, and 65534 otherwise.
            node.Value = node.Min < 0 ? (short)value : value;
        }

        public void WriteParameter(IParameterNode node, int slave)
        {
            // The value is cut to 16 bits, so -2 goes out as FFFE; with slave 0 no answer is
            // awaited.
            Transact(SIProtocol.Write(node.ID, (ushort)node.Value, (byte)slave), slave, false, WriteTimeout);
        }

        public string LogDataParameter(IParameterNode node)
        {
            return ((ushort)node.Value).ToString("X4");
        }

        /// <summary>
        /// Waits for a frame the drive sends by itself (EINFO progress, EERRO error).
        /// </summary>
        public (string ID, ushort value) ReadRawParameter()
        {
            // Unlike Transact, this sends nothing and keeps what is already buffered, and it takes
            // a frame from any address. With Retries 3, four timeouts pass before the last one is
            // rethrown.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    byte[] frame = Receive(3, ReadTimeout);
                    if (frame[0] != SIProtocol.STX || frame[2] != SIProtocol.ACK)
                        throw new UnexpectedResponseException("Unexpected frame start " + BitConverter.ToString(frame));
                    byte[] data = Receive(SIProtocol.IDLENGTH + SIProtocol.VALUELENGTH, ReadTimeout);
                    return (Encoding.ASCII.GetString(data, 0, SIProtocol.IDLENGTH), SIProtocol.ParseValue(data, SIProtocol.IDLENGTH));
                }
                catch (TimeoutException)
                {
                    if (attempt >= Retries) throw;
                }
            }
        }

        /// <summary>
        /// Sends a request and returns the answer (STX ADR ACK, with ID and value when withData);
        /// a broadcast returns null without waiting.
        /// </summary>
        private byte[] Transact(byte[] request, int slave, bool withData, int timeout)
        {
            for (int attempt = 0; ; attempt++)
            {
                // Stale bytes, such as a late answer from an earlier attempt, are dropped so the
                // header read starts at a fresh frame.
                port.DiscardInBuffer();
                port.WriteTimeout = WriteTimeout;
                port.Write(request, 0, request.Length);
                // A broadcast gets no answer, so it is sent once and never retried.
                if (slave == 0) return null;
                try
                {
                    byte[] head = Receive(3, timeout);
                    if (head[0] != SIProtocol.STX || head[1] != (byte)slave)
                        throw new UnexpectedResponseException("Unexpected answer " + BitConverter.ToString(head));
                    if (head[2] == SIProtocol.NAK)
                        throw new UnexpectedResponseException("Inverter " + slave + " refused " + Encoding.ASCII.GetString(request, 3, SIProtocol.IDLENGTH));
                    if (head[2] != SIProtocol.ACK)
                        throw new UnexpectedResponseException("Unexpected answer " + BitConverter.ToString(head));
                    // A write answer ends with the three-byte header.
                    if (!withData) return head;
                    byte[] answer = new byte[3 + SIProtocol.IDLENGTH + SIProtocol.VALUELENGTH];
                    head.CopyTo(answer, 0);
                    Receive(SIProtocol.IDLENGTH + SIProtocol.VALUELENGTH, timeout).CopyTo(answer, 3);
                    return answer;
                }
                catch (TimeoutException)
                {
                    // A timed-out attempt goes back to the top and resends the whole request.
                    if (attempt >= Retries) throw;
                }
            }
        }

        private byte[] Receive(int count, int timeout)
        {
            byte[] buffer = new byte[count];
            port.ReadTimeout = timeout;
            // A read may return fewer bytes than asked for, so this loops until count bytes
            // arrive; the timeout applies to each read call, not to the whole frame.
            for (int read = 0; read < count;)
                read += port.Read(buffer, read, count - read);
            return buffer;
        }
    }
}
