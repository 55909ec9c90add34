using System;
using System.Xml.Serialization;
using System.ComponentModel;
using DorteVik;

namespace ZalroRio
{
    /// <summary>
    /// Version
    /// </summary>
    public interface IVersion
    {
        /// <summary>
        /// Current firmware version
        /// </summary>
        [XmlAttribute]
        int Fw { get; set; }

        /// <summary>
        /// Inverter protocol
        /// </summary>
        [XmlAttribute]
        [DefaultValue(Protocol.TORLERIO_SERIAL)]
        Protocol Protocols { get; set; }
    }
}
