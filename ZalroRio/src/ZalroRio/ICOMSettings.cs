/*
 * Describes the serial link settings (port, parity, stop bits, data bits, baud rate) plus the
 * protocol spoken over that link.
 */
using DorteVik;
using System.IO.Ports;

namespace ZalroRio
{
    /// <summary>
    /// ICOMSettings XML file format
    /// </summary>
    public interface ICOMSettings
    {
        string ComPort { get; set; }
        Parity ComParity { get; set; }
        StopBits ComStopBits { get; set; }
        int ComDataBits { get; set; }
        int ComBaudRate { get; set; }
        Protocol Protocol { get; set; }
    }
}
