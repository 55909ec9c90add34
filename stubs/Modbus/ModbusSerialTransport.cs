// Stands in for NModbus (not served on NuGet): the serial transports (RTU with CRC-16, ASCII
// with LRC) behind ModbusSerialMaster.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Modbus.IO;

namespace Modbus.Device
{
    public abstract class ModbusSerialTransport
    {
        protected ModbusSerialTransport(IStreamResource streamResource)
        {
            StreamResource = streamResource;
            Retries = 3;
            ReadTimeout = 1000;
            WriteTimeout = 1000;
        }

        protected IStreamResource StreamResource { get; private set; }
        public int Retries { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        /// <summary>
        /// Sends slave + pdu and returns the answer's pdu; a broadcast write (slave 0) returns null at
        /// once; a read at slave 0 awaits the one drive on the line. Timeouts and garbled answers are retried, an exception reply is not.
        /// </summary>
        internal byte[] UnicastMessage(byte slave, byte[] pdu)
        {
            for (int attempt = 0; ; attempt++)
            {
                StreamResource.DiscardInBuffer();
                StreamResource.WriteTimeout = WriteTimeout;
                byte[] frame = BuildFrame(slave, pdu);
                StreamResource.Write(frame, 0, frame.Length);
                if (slave == 0 && pdu[0] != 3) return null;
                StreamResource.ReadTimeout = ReadTimeout;
                try
                {
                    byte[] answer = ReadAnswer();
                    if (answer[0] != slave || (answer[1] & 0x7F) != pdu[0])
                        throw new IOException("Answer from slave " + answer[0] + " function " + answer[1] + " to a request to slave " + slave + " function " + pdu[0]);
                    if ((answer[1] & 0x80) != 0)
                        throw new SlaveException(slave, pdu[0], answer[2]);
                    return answer.Skip(1).ToArray();
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    if (attempt >= Retries) throw;
                }
            }
        }

        /// <summary>
        /// Length of the part of an RTU answer between its function code and its CRC, read from its first byte.
        /// </summary>
        protected static int PduLength(byte function, byte first)
        {
            if ((function & 0x80) != 0) return 1;
            // Here only function 3 takes its length from the byte count, and every other function
            // gets 4; NModbus also reads the byte count for functions 1, 2 and 4, so their answers
            // are framed by a fixed 4 bytes in this stub.
            return function == 3 ? first + 1 : 4;
        }

        protected abstract byte[] BuildFrame(byte slave, byte[] pdu);

        /// <summary>
        /// Reads one answer frame and returns slave + pdu, checksum checked.
        /// </summary>
        protected abstract byte[] ReadAnswer();

        protected byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
                read += StreamResource.Read(buffer, read, count - read);
            return buffer;
        }
    }

    public class ModbusRtuTransport : ModbusSerialTransport
    {
        public ModbusRtuTransport(IStreamResource streamResource) : base(streamResource) { }

        public static ushort Crc(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        protected override byte[] BuildFrame(byte slave, byte[] pdu)
        {
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = slave;
            pdu.CopyTo(frame, 1);
            ushort crc = Crc(frame, pdu.Length + 1);
            frame[pdu.Length + 1] = (byte)crc;
            frame[pdu.Length + 2] = (byte)(crc >> 8);
            return frame;
        }

        protected override byte[] ReadAnswer()
        {
            byte[] head = ReadBytes(3);
            byte[] frame = head.Concat(ReadBytes(PduLength(head[1], head[2]) - 1 + 2)).ToArray();
            int length = frame.Length - 2;
            if (Crc(frame, length) != (frame[length] | frame[length + 1] << 8))
                throw new IOException("CRC error in the answer");
            return frame.Take(length).ToArray();
        }
    }

    public class ModbusAsciiTransport : ModbusSerialTransport
    {
        public ModbusAsciiTransport(IStreamResource streamResource) : base(streamResource) { }

        public static byte Lrc(byte[] data, int count)
        {
            byte lrc = 0;
            for (int i = 0; i < count; i++)
                lrc += data[i];
            return (byte)-lrc;
        }

        protected override byte[] BuildFrame(byte slave, byte[] pdu)
        {
            byte[] message = new byte[] { slave }.Concat(pdu).ToArray();
            message = message.Concat(new byte[] { Lrc(message, message.Length) }).ToArray();
            return Encoding.ASCII.GetBytes(":" + Convert.ToHexString(message) + "\r\n");
        }

        protected override byte[] ReadAnswer()
        {
            while (ReadBytes(1)[0] != ':') { }
            StringBuilder text = new StringBuilder();
            for (char c = (char)ReadBytes(1)[0]; c != '\r'; c = (char)ReadBytes(1)[0])
                text.Append(c);
            ReadBytes(1);
            byte[] message;
            try { message = Convert.FromHexString(text.ToString()); }
            catch (FormatException) { throw new IOException("Answer is not hex: " + text); }
            if (message.Length < 3 || Lrc(message, message.Length - 1) != message[message.Length - 1])
                throw new IOException("LRC error in the answer");
            return message.Take(message.Length - 1).ToArray();
        }
    }
}
