/*
 * Joins the serial settings and version data with an inverter ID; the new-redeclared members hide
 * the inherited ones, so code typed as IInverterInfo sees one member per name.
 */
using DorteVik;
using System.Xml.Serialization;
using System.IO.Ports;

namespace ZalroRio
{
    /// <summary>
    /// IInverterInfo XML file format
    /// </summary>
    public interface IInverterInfo : ICOMSettings, IVersion
    {
        int InverterID { get; set; }
        int Fw { get; set; }
        Protocol Protocols { get; set; }

        new Protocol Protocol { get; set; }

        new string ComPort { get; set; }
        new Parity ComParity { get; set; }
        new StopBits ComStopBits { get; set; }
        new int ComDataBits { get; set; }
        new int ComBaudRate { get; set; }
    }
}
