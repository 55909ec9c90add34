using System;
using System.Collections.Generic;

namespace WelreLor
{
    /// <summary>
    /// One message between the program and a gateway node over TCP. Layout: type (1 byte),
    /// reply flag (1), message id (4, low byte first), MAC address (6), payload length (2, low
    /// byte first), payload.
    /// </summary>
    public class TORLERIOPacket
    {
        private const int HEADER = 14;
        private byte[] payload = new byte[0];
        private bool reply;

        public TORLERIOMessageTypes MessageType { get; private set; }
        public int MessageID { get; private set; }
        public byte[] MAC_Adress_From { get; private set; }
        /// <summary>
        /// The payload as text, one character a byte.
        /// </summary>
        public string Payload { get { return System.Text.Encoding.Latin1.GetString(payload); } }

        public TORLERIOPacket(byte[] mac, TORLERIOMessageTypes type, bool reply, int id)
        {
            MAC_Adress_From = (byte[])mac.Clone();
            MessageType = type;
            this.reply = reply;
            MessageID = id;
        }

        public TORLERIOPacket(List<byte> data)
        {
            MessageType = (TORLERIOMessageTypes)data[0];
            reply = data[1] != 0;
            MessageID = BitConverter.ToInt32(data.GetRange(2, 4).ToArray(), 0);
            MAC_Adress_From = data.GetRange(6, 6).ToArray();
            payload = data.GetRange(HEADER, data[12] | (data[13] << 8)).ToArray();
        }

        /// <summary>
        /// True when data holds a whole packet from its first byte.
        /// </summary>
        public static bool PacketReady(List<byte> data)
        {
            return data.Count >= HEADER && data.Count >= HEADER + (data[12] | (data[13] << 8));
        }

        public void SetPayloadBytes(byte[] data)
        {
            payload = (byte[])data.Clone();
        }

        public byte[] GetPayloadBytes()
        {
            return payload;
        }

        public byte[] GetPacketData()
        {
            List<byte> data = new List<byte>() { (byte)MessageType, (byte)(reply ? 1 : 0) };
            data.AddRange(BitConverter.GetBytes(MessageID));
            data.AddRange(MAC_Adress_From);
            data.Add((byte)payload.Length);
            data.Add((byte)(payload.Length >> 8));
            data.AddRange(payload);
            return data.ToArray();
        }
    }
}
