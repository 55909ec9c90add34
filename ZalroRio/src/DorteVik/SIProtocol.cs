using System;
using System.Text;

namespace DorteVik
{
    /// <summary>
    /// The TORLERIO serial frame, the one description both ends (master and drive) use:
    /// <para>request: STX ADR CTL DATA</para>
    /// <para>  read:  CTL = READ, DATA = ID (5 ASCII characters, "E" + 4 hex digits)</para>
    /// <para>  write: CTL = WRITE, DATA = ID + value (4 upper-case hex digits, 16 bits)</para>
    /// <para>  mode:  CTL = CONTROL, DATA = $52 STOP / $43 RUN</para>
    /// <para>  smode: CTL = CONTROL, DATA = $53 + the SMODE byte</para>
    /// <para>answer:  STX ADR ACK (write, mode, smode), STX ADR ACK ID value (read),
    /// STX ADR NAK (unknown ID or refused)</para>
    /// <para>A drive also sends read answers by itself: "EINFO" (progress) and "EERRO" (error).</para>
    /// <para>A 32-bit value is two 16-bit words, the high word under the parameter's nextID.
    /// ADR 0 is a broadcast: every drive acts, none answers.</para>
    /// </summary>
    public static class SIProtocol
    {
        public enum MODE { STOP = 1, RUN = 2 }
        public enum SMODE { PROG = 0, COMM = 1, CTRL = 2 }

        public const byte STX = 0x00;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
        public const byte READ = 0x01;
        public const byte WRITE = 0x02;
        public const byte CONTROL = 0x03;
        public const byte STOP = 0x52;
        public const byte RUN = 0x43;
        public const byte SMODE_SET = 0x53;
        public const int IDLENGTH = 5;
        public const int VALUELENGTH = 4;

        public static byte[] SetMode(MODE mode, byte addr)
        {
            return new byte[] { STX, addr, CONTROL, mode == MODE.STOP ? STOP : RUN };
        }

        public static byte[] SetSMode(SMODE smode, byte addr)
        {
            return new byte[] { STX, addr, CONTROL, SMODE_SET, (byte)smode };
        }

        public static byte[] Ack(byte addr)
        {
            return new byte[] { STX, addr, ACK };
        }

        public static byte[] Nak(byte addr)
        {
            return new byte[] { STX, addr, NAK };
        }

        public static byte[] Read(string id, byte addr)
        {
            return Frame(addr, READ, id);
        }

        public static byte[] Write(string id, ushort value, byte addr)
        {
            return Frame(addr, WRITE, id + value.ToString("X4"));
        }

        /// <summary>
        /// A read answer, or a frame a drive sends by itself.
        /// </summary>
        public static byte[] Data(string id, ushort value, byte addr)
        {
            return Frame(addr, ACK, id + value.ToString("X4"));
        }

        /// <summary>
        /// The value of the DATA part of a write or a read answer (ID + 4 hex digits).
        /// </summary>
        public static ushort ParseValue(byte[] data, int offset)
        {
            return Convert.ToUInt16(Encoding.ASCII.GetString(data, offset, VALUELENGTH), 16);
        }

        private static byte[] Frame(byte addr, byte ctl, string data)
        {
            byte[] frame = new byte[3 + data.Length];
            frame[0] = STX;
            frame[1] = addr;
            frame[2] = ctl;
            Encoding.ASCII.GetBytes(data, 0, data.Length, frame, 3);
            return frame;
        }
    }
}
