/*
 * Declares what a communication link to an inverter node offers: a serial port that can be opened,
 * closed, reset and set up for reading or flashing; raw writes and buffered reads; inverter
 * parameter reads and writes, commands and mode changes; and a name, a ComStatus stage and byte
 * counters. It extends INode, so a link can be used wherever a node is expected.
 */
using System.Collections.Generic;
using DorteVik;
using ZenvoRia;
using ZalroRio;

namespace WelreLor
{
    /// <summary>
    /// Stage of a link, held in Status; values follow declaration order, from UNUSED at 0 to
    /// MONITORING at 11.
    /// </summary>
    public enum ComStatus
    {
        UNUSED,
        SYNCING,
        LOADING_KERNEL,
        LOADING_CLEAR,
        LOADING_ERASE,
        LOADING_PROGRAMMER,
        FLASHING,
        DONE,
        ERROR,
        COMMUNICATING,
        VERIFYING,
        MONITORING
    }

    public interface IWelreLor : ZenvoRia.INode
    {
        System.IO.Ports.SerialPort SerialPort { get; set; }
        bool IsOpen { get; }

        int TotalBytes { get; set; }
        int BytesSent { get; set; }

        string Name { get; set; }
        string NodeName { get; }
        string StatusText { get; }
        
        ComStatus Status { get; set; }

        void SetParameter(ZenvoRia.INode node, ZalroRio.IInverterInfo inverter, bool excludeHidden);
        void ReadParameters(ZenvoRia.INode node);
        void ReadParameters(ZenvoRia.INode node, ZalroRio.IInverterInfo inverter);
        void ReadParameters(ZenvoRia.INode node, ZalroRio.IInverterInfo inverter, bool includeHidden, bool includeErrorLog, bool logParam = true);
        void ReadParameters(List<ZenvoRia.ParameterNode> parameterlist, ZalroRio.IInverterInfo inverter, ZenvoRia.INode node, bool logParam = true);
        void SendCommand(ZenvoRia.Command command, ZalroRio.IInverterInfo inverter);
        void GoToMode(ZalroRio.IInverterInfo inverter, DorteVik.SIProtocol.MODE mode);

        void ConnectForReading(ZalroRio.IInverterInfo info);
        void HardwareCopReset();
        void HardwareReset();
        void ConnectForCoPFlash(int baudrate);
        void ConnectForDspFlash();
        void ClearCom();
        void OpenCOMPort(bool logError = true);
        void Close();
        void ClearLog();
        /// <summary>
        /// Hands over the bytes received so far by appending them to target; the TCP implementation
        /// also empties its own buffer afterwards.
        /// </summary>
        void ReadBuffer(List<byte> target);
        void Write(byte[] data, int start, int length);

        void Rename(string name);
    }
}
