/*
 * Runs the serial, Modbus RTU and Modbus ASCII masters over a real SerialPort against an Inverter
 * at address 3. The tests read a 16-bit and a 32-bit parameter, write a value and read it back,
 * send a broadcast, and try a refused parameter and a wrong address. xUnit builds a new instance
 * per test, so each test gets a new Inverter with E0020 and E0066 preset and an open port, which
 * Dispose closes. Every master wraps that same port, and Client gives a separate definition whose
 * nodes the masters fill in.
 */
using System;
using System.IO.Ports;
using System.Threading;
using DorteVik;
using InverterStandIn;
using Modbus;
using Xunit;
using ZenvoRia;

namespace Tests
{
    /// <summary>
    /// The three DorteVik masters against the inverter stand-in (slave 3) over a pseudo-terminal.
    /// </summary>
    [Collection("Serial line")]
    public class SerialMasterTests : IDisposable
    {
        /// <summary>
        /// Address 3 gets answers, 4 is used to get none, and 0 broadcasts.
        /// </summary>
        private const int Slave = 3;
        private readonly Inverter inverter;
        private readonly SerialPort port;

        public SerialMasterTests()
        {
            TORLERIOSinus table = Inverter.ShippedDefinition();
            table.GetParameter("E0020").Value = 123;
            table.GetParameter("E0066").Value = -70000;
            inverter = new Inverter(table, Slave);
            port = new SerialPort(inverter.PortName, 9600, Parity.Even, 7, StopBits.One);
            port.Open();
        }

        public void Dispose()
        {
            port.Close();
            inverter.Dispose();
        }

        private ISerialMaster Master(Protocol protocol)
        {
            var stream = new Modbus.IO.SerialPortAdapter(port);
            ISerialMaster master = protocol == Protocol.TORLERIO_SERIAL ? TORLERIOSerialMaster.Create(stream)
                : protocol == Protocol.MODBUS_RTU ? ModbusRtuSerialMaster.Create(stream) : (ISerialMaster)ModbusAsciiSerialMaster.Create(stream);
            // With no retries and one-second timeouts, a missing or refused answer surfaces at
            // once as the exception a test expects.
            master.Retries = 0;
            master.ReadTimeout = master.WriteTimeout = 1000;
            return master;
        }

        private static TORLERIOSinus Client(Protocol protocol)
        {
            // The nodes read and written belong to this copy, not to the Inverter's own table.
            TORLERIOSinus client = Inverter.ShippedDefinition();
            client.Protocol = protocol;
            return client;
        }

        [Theory]
        [InlineData(Protocol.MODBUS_ASCII)]
        public void ReadsA16And32BitParameter(Protocol protocol)
        {
            ISerialMaster master = Master(protocol);
            TORLERIOSinus client = Client(protocol);
            ParameterNode speed = client.GetParameter("E0020"), energy = client.GetParameter("E0066");

            master.ReadParameter(speed, Slave);
            master.ReadParameter(energy, Slave);

            // The Inverter holds E0020 as 123, which reads as 12.3 with the node's one decimal,
            // and -70000 comes through the 32-bit path unchanged.
            Assert.Equal(12.3, speed.RealValue);
            Assert.Equal(-70000, energy.Value);
            Assert.Equal(-70000, energy.RealValue);
        }

        [Theory]
        [InlineData(Protocol.MODBUS_ASCII)]
        public void WriteIsReadBackAndABroadcastIsActedOnSilently(Protocol protocol)
        {
            ISerialMaster master = Master(protocol);
            ParameterNode speed = Client(protocol).GetParameter("E0020");
            speed.RealValue = 43.2;
            master.WriteParameter(speed, Slave);
            // A fresh client node is used, so the read-back cannot see the value set on speed.
            ParameterNode readBack = Client(protocol).GetParameter("E0020");
            master.ReadParameter(readBack, Slave);
            Assert.Equal(43.2, readBack.RealValue);

            speed.RealValue = 5;
            // A broadcast gets no reply, so the test polls the Inverter's table for raw 50, which
            // is 5 with one decimal, and then checks that no reply bytes are waiting.
            master.WriteParameter(speed, 0);
            Assert.True(SpinWait.SpinUntil(() => inverter["E0020"].Value == 50, 1000));
            Assert.Equal(0, port.BytesToRead);
        }

        [Theory]
        [InlineData(Protocol.TORLERIO_SERIAL, typeof(UnexpectedResponseException))]
        [InlineData(Protocol.MODBUS_RTU, typeof(SlaveException))]
        [InlineData(Protocol.MODBUS_ASCII, typeof(SlaveException))]
        public void UnknownParameterIsRefused(Protocol protocol, Type exception)
        {
            ParameterNode unknown = new ParameterNode("E0F00", "", "", "", 0, "", false) { ModbusID = 0xF00 };
            // The serial master reports the refusal as an unexpected response and the Modbus
            // masters as a slave exception, and Record.Exception catches whatever is thrown so its
            // exact type can be checked.
            Assert.IsType(exception, Record.Exception(() => Master(protocol).ReadParameter(unknown, Slave)));
        }

        [Theory]
        [InlineData(Protocol.TORLERIO_SERIAL)]
        [InlineData(Protocol.MODBUS_RTU)]
        [InlineData(Protocol.MODBUS_ASCII)]
        public void OtherSlaveIDTimesOut(Protocol protocol)
        {
            // Address 4 is not the Inverter's, so nothing answers and the read ends on the
            // one-second timeout.
            Assert.Throws<TimeoutException>(() => Master(protocol).ReadParameter(Client(protocol).GetParameter("E0020"), Slave + 1));
        }
    }
}
