using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorteVik;
using InverterStandIn;
using SinusManager.ViewModel;
using WelreLor;
using Xunit;
using ZalroRio;
using ZenvoRia;

namespace Tests
{
    /// <summary>
    /// The jobs of TORLERIOComPort (002) against the inverter stand-in at slave 2, over TORLERIO
    /// serial and Modbus RTU.
    /// </summary>
    [Collection("Globals")]
    public class ComPortJobTests : IDisposable
    {
        private const int Slave = 2;
        private readonly Inverter standIn;
        private readonly TORLERIOComPort port;
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the global values from
        /// before this test changed them, and Dispose puts them back.
        /// </summary>
        private readonly int timeOut = Globals.TimeOut, retries = Globals.Retries;

        public ComPortJobTests()
        {
            Globals.TimeOut = 600;
            // With no retries, each probe of an absent slave ID (1 in the scan, 3 in the
            // monitoring test) fails on its first timeout.
            Globals.Retries = 0;
            TORLERIOSinus table = Definition(Protocol.TORLERIO_SERIAL);
            table.GetParameter("E0075").Value = 431;
            table.GetParameter("E0076").Value = 212;
            table.GetParameter("E0100").Value = 123;
            // -70000 does not fit in 16 bits; ReadsAWholeDefinitionTree expects it back unchanged
            // on the client.
            table.GetParameter("E0101").Value = -70000;
            table.GetParameter("E0094").Value = 1500;
            table.GetParameter("E0097").Value = 80;
            // Per Definition's log layout, top byte 5 is the error code and 0x123 the rest of the
            // entry.
            table.GetParameter("E0200").Value = 0x05000123;
            // Nonzero, but it sits after the empty entry E0202, so a full read leaves it at 0 on
            // the client.
            table.GetParameter("E0204").Value = 0x07000001;
            standIn = new Inverter(table, Slave);
            // The port is only constructed here; Connect or a flash connect opens it.
            port = new TORLERIOComPort(standIn.PortName);
        }

        public void Dispose()
        {
            if (port.IsOpen) port.Close();
            standIn.Dispose();
            Globals.TimeOut = timeOut;
            Globals.Retries = retries;
        }

        /// <summary>
        /// The shared test definition plus firmware versions, monitored values and an error log
        /// (24-bit entries whose top byte is the error code).
        /// </summary>
        private static TORLERIOSinus Definition(Protocol protocol)
        {
            TORLERIOSinus inverter = ParameterModelTests.Definition();
            ParameterGroup info = new ParameterGroup("Info");
            info.Childs.Add(new ParameterNode("E0075", "FW Cop", "", "", 0, "", true) { ModbusID = 688 });
            info.Childs.Add(new ParameterNode("E0076", "FW Dsp", "", "", 0, "", true) { ModbusID = 692 });
            info.Childs.Add(new ParameterNode("E0094", "SpdAct", "", "", 0, "rpm", true) { ModbusID = 612, ModbusType = ModbusType.SINT16 });
            info.Childs.Add(new ParameterNode("E0097", "TrqAct", "", "", 0, "%", true) { ModbusID = 1036 });
            inverter.Groups.Add(info);
            ParameterGroup log = new ParameterGroup("E-logg");
            // For i = 0, 1, 2 this makes E0200, E0202 and E0204 with nextID E0201, E0203 and
            // E0205, at Modbus IDs 49152, 49154 and 49156.
            for (int i = 0; i < 3; i++)
                log.Childs.Add(new ParameterNode("E02" + (2 * i).ToString("X2"), "E-log-" + i, "", "", 0, "", true)
                    { nextID = "E02" + (2 * i + 1).ToString("X2"), ModbusID = 49152 + 2 * i, ModbusType = ModbusType.UINT24, spec24bit = true });
            inverter.Groups.Add(log);
            inverter.Protocol = protocol;
            inverter.ComPort = "";
            inverter.InverterID = Slave;
            return inverter;
        }

        private TORLERIOSinus Connect(Protocol protocol)
        {
            TORLERIOSinus client = Definition(protocol);
            client.ComPort = standIn.PortName;
            // The client is bound before OpenCOMPort, which the test then expects to leave the
            // port open.
            port.ConnectForReading(client);
            port.OpenCOMPort();
            Assert.True(port.IsOpen);
            return client;
        }

        [Theory]
        [InlineData(0)]
        [InlineData(57600)]
        public void AFlashConnectOpensAPortNeverConnectedBefore(int copBaudRate)
        {
            // A baud rate of 0 selects the DSP flash connect; any other value goes to the CoP
            // flash connect at that rate.
            if (copBaudRate == 0) port.ConnectForDspFlash(); else port.ConnectForCoPFlash(copBaudRate);
            Assert.True(port.IsOpen);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AHardwareResetClosesThePortOpenForReading(bool cop)
        {
            Connect(Protocol.TORLERIO_SERIAL);
            // The SerialPort object is taken before the reset, so the last assertion checks that
            // same object even if the reset replaces port.SerialPort.
            System.IO.Ports.SerialPort reading = port.SerialPort;
            // A pseudo-terminal has no RTS/DTR lines to pulse.
            Assert.Throws<System.IO.IOException>(cop ? port.HardwareCopReset : port.HardwareReset);
            Assert.False(reading.IsOpen);
        }

        [Theory]
        [InlineData(Protocol.TORLERIO_SERIAL)]
        [InlineData(Protocol.MODBUS_RTU)]
        public void FindsTheDriveByScanningSlaveIDs(Protocol protocol)
        {
            TORLERIOSinus client = Connect(protocol);
            // The ModbusIDs come from ParameterFunction rather than Definition, so the test also
            // checks that those IDs land on the seeded 431 and 212.
            ParameterNode cop = new ParameterNode("E0075", "Cop Version", "", "", 0, "", true) { ModbusID = ParameterFunction.FWCop.ModbusId };
            ParameterNode dsp = new ParameterNode("E0076", "DSP Version", "", "", 0, "", true) { ModbusID = ParameterFunction.FWDsp.ModbusId };
            List<int> identified = new List<int>();
            // Tries IDs 1 and 2: at 1 no drive answers and the read throws, which the empty catch
            // swallows, so only 2 is recorded.
            for (int id = 1; id <= Slave; id++)
            {
                client.InverterID = id;
                try
                {
                    port.ReadParameters(cop, client, false, true, true);
                    port.ReadParameters(dsp, client, false, true, true);
                    identified.Add(id);
                }
                catch { }
            }
            Assert.Equal(new[] { Slave }, identified);
            Assert.Equal(431, cop.Value);
            Assert.Equal(212, dsp.Value);
        }

        [Theory]
        [InlineData(Protocol.TORLERIO_SERIAL)]
        [InlineData(Protocol.MODBUS_RTU)]
        public void ReadsAWholeDefinitionTree(Protocol protocol)
        {
            TORLERIOSinus client = Connect(protocol);
            port.ReadParameters(client, client, true, true);

            Assert.Equal(ComStatus.DONE, port.Status);
            foreach (ParameterNode node in client.GetParameters<ParameterNode>(false, false))
                Assert.True(standIn[node.ID].Value == node.Value, node.ID);
            Assert.Equal(-70000, client.GetParameter("E0101").Value);
            // 0x05000123 splits into HighValue 5 and RealValue 0x123.
            Assert.Equal(5, client.GetParameter("E0200").HighValue);
            Assert.Equal(0x123, client.GetParameter("E0200").RealValue);
            // The log ends at its first empty entry (E0202): E0204 is not read.
            Assert.Equal(0, client.GetParameter("E0204").RealValue);
            Assert.Equal(0, client.GetParameter("E0204").HighValue);
        }

        [Theory]
        [InlineData(Protocol.TORLERIO_SERIAL)]
        [InlineData(Protocol.MODBUS_RTU)]
        public void WritesChangedParametersSkippingReadOnlyAndOutOfRange(Protocol protocol)
        {
            TORLERIOSinus client = Connect(protocol);
            port.ReadParameters(client, client, true, true);
            client.GetParameter("E0100").RealValue = 43.2;
            client.GetParameter("E0101").RealValue = 100000;
            // E0075 must keep its seeded 431, which shows that the write leaves this read-only
            // value alone.
            client.GetParameter("E0075").RealValue = 999;
            client.GetParameter("E0103").Max = 10;
            client.GetParameter("E0103").RealValue = 11;

            port.SetParameter(client, client, false);

            Assert.Equal(ComStatus.DONE, port.Status);
            Assert.Equal(432, standIn["E0100"].Value);
            Assert.Equal(100000, standIn["E0101"].Value);
            Assert.Equal(431, standIn["E0075"].Value);
            Assert.Equal(0, standIn["E0103"].Value);
            // The log entry was not changed, so it must still hold what the constructor seeded.
            Assert.Equal(0x05000123, standIn["E0200"].Value);
            if (protocol == Protocol.TORLERIO_SERIAL)
            {
                // Writing needs RUN and SMODE COMM on the TORLERIO serial line.
                Assert.Equal((int)SIProtocol.MODE.RUN, standIn[Inverter.ModeID].Value);
                Assert.Equal((int)SIProtocol.SMODE.COMM, standIn[Inverter.SModeID].Value);
            }
        }

        [Theory]
        [InlineData(Protocol.TORLERIO_SERIAL)]
        [InlineData(Protocol.MODBUS_RTU)]
        public void SendsACommandInRunMode(Protocol protocol)
        {
            TORLERIOSinus client = Connect(protocol);

            port.SendCommand(new Command(0x0800) { Name = "Clear error log" }, client);

            Assert.Equal(ComStatus.DONE, port.Status);
            Assert.Equal(0x0800, standIn[Inverter.CommandID].Value);
            Assert.Equal((int)SIProtocol.MODE.RUN, standIn[Inverter.ModeID].Value);
            if (protocol == Protocol.TORLERIO_SERIAL)
                Assert.Equal((int)SIProtocol.SMODE.CTRL, standIn[Inverter.SModeID].Value);
        }

        [Fact]
        public void CommandInInhibitModeIsRefused()
        {
            // Mode 0 is set before connecting, so the drive is in that mode when the command is
            // sent.
            standIn[Inverter.ModeID].Value = 0;
            TORLERIOSinus client = Connect(Protocol.TORLERIO_SERIAL);
            Exception e = Record.Exception(() => port.SendCommand(new Command(0x0800), client));
            Assert.Contains("INHIBIT", e.Message);
            Assert.Equal(ComStatus.ERROR, port.Status);
            // A refused command must leave the command register untouched.
            Assert.Equal(0, standIn[Inverter.CommandID].Value);
        }

        [Theory]
        [InlineData(Protocol.TORLERIO_SERIAL)]
        [InlineData(Protocol.MODBUS_RTU)]
        public void MonitoringReadsTheMonitoredValuesAndRecoversFromAFailedPass(Protocol protocol)
        {
            Connect(protocol);
            // Slave 3 has no drive, so this first pass fails and leaves the port in ERROR.
            MonitorNode monitor = new MonitorNode { InverterID = Slave + 1, Protocol = protocol };
            // Only this parameter has MonitorEnabled set.
            monitor.Parameters.Add(new ParameterNode("E0094", "SpdAct", "", "", 0, "", true) { ModbusID = 612, ModbusType = ModbusType.SINT16, MonitorEnabled = true });
            monitor.Parameters.Add(new ParameterNode("E0097", "TrqAct", "", "", 0, "", true) { ModbusID = 1036 });
            port.Monitoring(monitor);
            Assert.Equal(ComStatus.ERROR, port.Status);
            monitor.InverterID = Slave;

            port.Monitoring(monitor);

            // A good pass after a failed one clears the error, so the graph goes on sampling.
            Assert.Equal(ComStatus.DONE, port.Status);
            Assert.Equal(1500, monitor.Parameters[0].Value);
            Assert.Equal(0, monitor.Parameters[1].Value);
        }

        [Fact]
        public void CustomModbusBoxClearedByTheUserReadsAsZero()
        {
            ComboBoxVM<string> dataBase = new ComboBoxVM<string>(new List<string> { "Hexadecimal", "Decimal" });
            dataBase.Select("Hexadecimal");
            CustomCmdModbusVM.HexTextBox box = new CustomCmdModbusVM.HexTextBox(dataBase);
            box.Text = "";
            box.Format();
            // An empty box, once formatted, must give Dec 0.
            Assert.Equal(0, box.Dec);
        }

        [Theory]
        [InlineData(Protocol.TORLERIO_SERIAL)]
        [InlineData(Protocol.MODBUS_RTU)]
        public void AGatewayNodeCarriesAParameterReadInSerialDataPackets(Protocol protocol)
        {
            // A node holds two pool threads (reader, keep-alive) for its lifetime; without spare
            // ones the greeting waits for the pool to grow.
            ThreadPool.GetMinThreads(out int workers, out int io);
            ThreadPool.SetMinThreads(Math.Max(workers, 8), io);
            // Binding to port 0 makes the system pick a free TCP port; the listener is stopped
            // right away, and its number goes to Globals.GatewayPort.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Globals.GatewayPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            TORLERIOGateway gateway = new TORLERIOGateway();
            TORLERIOConnection connection = null;
            // The handler keeps the connection the gateway announces for the node, and SpinUntil
            // polls for it for up to 3000 ms.
            gateway.NodeConnected += (s, n) => connection = n;
            gateway.Start(IPAddress.Loopback);
            using (GatewayNode node = new GatewayNode(standIn.PortName, "Hall 2", new byte[] { 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F }))
            {
                Assert.True(SpinWait.SpinUntil(() => connection != null, 3000));
                Assert.Equal("Hall 2", connection.Name);
                // The six MAC bytes come back as colon-separated upper-case hex.
                Assert.Equal("0A:1B:2C:3D:4E:5F", connection.MAC_Adress);
                TORLERIOSinus client = Definition(protocol);

                // Groups[1] is the Info group Definition adds, so the values read are E0075,
                // E0076, E0094 and E0097: 431, 212, 1500 and 80.
                connection.ReadParameters(client.Groups[1], client, true, false);

                Assert.Equal(ComStatus.DONE, connection.Status);
                Assert.Equal(new[] { 431, 212, 1500, 80 }, client.Groups[1].GetParameters<ParameterNode>(false, false).ConvertAll(p => p.Value));
                // The connection is closed before the using block disposes the node, and the
                // gateway is stopped last.
                connection.Disconnect();
            }
            gateway.Stop();
        }

        [Fact]
        public void ParameterRowsTakeShortIDsAndSendAnUnlistedOptionValueAsItIs()
        {
            // A Modbus parameter with a one-character ID gets its row; an option parameter whose
            // value matches no option keeps that value when a send confirms it.
            ParameterGroup misc = new ParameterGroup("Misc");
            // ModbusData holds 0x0700, and the only option is Off = 0, so the value the row
            // confirms matches no option.
            ParameterNode mode = new ParameterNode("M", "Mode", "", "", 0, "", false) { ModbusID = 0x300, ModbusData = new ushort[] { 0x0700 } };
            mode.ParameterOptions.Add(new ParameterOption { Info = "Off", Value = 0 });
            misc.Childs.Add(mode);
            TORLERIOSinus inverter = Definition(Protocol.MODBUS_RTU);
            inverter.Groups.Add(misc);
            inverter.InverterID = Slave;

            // Exactly one row must come back for the one-character ID, and it must be a combo row;
            // .Result blocks until CreateParamNodes finishes.
            ParamComboNodeVM row = (ParamComboNodeVM)Assert.Single(ParamNodeVM.CreateParamNodes(null, misc, null).Result);
            row.ConfirmParameter(false);

            // 7 matches no option, yet it is kept as the parameter's value after the confirm.
            Assert.Equal(7, mode.RealValue);
        }
    }
}
