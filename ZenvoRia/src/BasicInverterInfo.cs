/*
 * Plain holder for one connection's serial and protocol settings. Its defaults are 9600 baud, 7
 * data bits, even parity, one stop bit and the TORLERIO serial protocol. BaseNode falls back to it
 * and Globals.Default builds one. CopySettings transfers the IInverterInfo members between any two
 * implementations by reflection.
 */
using System.IO.Ports;
using System.Reflection;

using DorteVik;
using ZalroRio;

namespace ZenvoRia
{
    public class BasicInverterInfo : IInverterInfo, ICOMSettings, IVersion
    {
        public int InverterID { get; set; }
        public int Fw { get; set; }
        public Protocol Protocols { get; set; }

        public Protocol Protocol { get; set; }
        public bool ModbusCapable { get { return false; } set { } }
        public string ComPort { get; set; }
        public Parity ComParity { get; set; }
        public StopBits ComStopBits { get; set; }
        public int ComDataBits { get; set; }
        public int ComBaudRate { get; set; }

        public BasicInverterInfo()
        {
            ComBaudRate = 9600;
            ComDataBits = 7;
            ComStopBits = StopBits.One;
            ComParity = Parity.Even;
            Protocol = DorteVik.Protocol.TORLERIO_SERIAL;
            ModbusCapable = true;
        }

        /// <summary>
        /// ComPort is not set by the constructor, so until it is assigned it prints as empty.
        /// </summary>
        public override string ToString()
        {
            return string.Format("COM: {0} Parity: {1} Stopbits: {2} Databits: {3} Baud: {4}",
                ComPort, ComParity, ComStopBits, ComDataBits, ComBaudRate);
        }

        /// <summary>
        /// Type.GetProperties on an interface returns only the members declared on that interface
        /// itself, not those inherited from other interfaces, so only those are copied.
        /// </summary>
        public static void CopySettings(ZalroRio.IInverterInfo source, ZalroRio.IInverterInfo target)
        {
            System.Reflection.PropertyInfo[] piarray = typeof(ZalroRio.IInverterInfo).GetProperties();
            foreach (PropertyInfo pi in piarray)
            {
                // The value is written to the property of the same name on the target's runtime
                // type. If that type has no such property, GetProperty returns null and this line
                // throws.
                target.GetType().GetProperty(pi.Name).SetValue(target, pi.GetValue(source, null), null);
            }
        }
    }
}
