using ZalroRio;
using DorteVik;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ZenvoRia
{
    /// <summary>
    /// Holds a firmware number and the supported protocols; the DefaultValue matches the
    /// constructor's value, so XmlSerializer omits Protocols when it is unchanged.
    /// </summary>
    public class Version : IVersion
    {
        [XmlAttribute, DefaultValue(Protocol.MODBUS_RTU | Protocol.MODBUS_ASCII)]
        public Protocol Protocols
        {
            get;
            set;
        }
        [XmlAttribute]
        public int Fw
        {
            get;
            set;
        }

        public Version()
        {
            Protocols = Protocol.MODBUS_RTU | Protocol.MODBUS_ASCII;
        }

        public override string ToString()
        {
            // Values below 1000 are shown as hundredths, for example 125 gives "1.25"; larger
            // values are padded to four digits, for example 1234 gives "1234".
            if (Fw < 1000) return (Fw / 100.0).ToString("0.00");
            else return Fw.ToString("0000");
        }
    }
}
