/*
 * Checks ParameterNode and TORLERIOSinus behavior on a small hand-built definition and on the
 * shipped one. The checks cover firmware ranges and hidden nodes in lookups, version selection,
 * 24-bit log entries, the Modbus step limit, and the text a view row gives back to its parameter.
 * The class is in the Globals collection because the version test clears TORLERIOSinus.Versions.
 */
using System.Collections.Generic;
using DorteVik;
using InverterStandIn;
using SinusManager.ViewModel;
using WelreLor;
using Xunit;
using ZalroRio;
using ZenvoRia;

namespace Tests
{
    [Collection("Globals")]
    public class ParameterModelTests
    {
        internal static TORLERIOSinus Definition()
        {
            var inverter = new TORLERIOSinus { Fw = 430, Protocols = Protocol.TORLERIO_SERIAL | Protocol.MODBUS_RTU };
            var motor = new ParameterGroup("Motor");
            motor.Childs.Add(new ParameterNode("E0100", "Speed", "", "", 1, "rpm", false) { ModbusID = 0x100, ModbusDecimals = 1, Value = 15 });
            motor.Childs.Add(new ParameterNode("E0101", "Energy", "", "", 0, "kWh", false) { ModbusID = 0x101, ModbusType = ModbusType.SINT32, nextID = "E0102" });
            var sub = new ParameterGroup("Limits");
            // Torque sits in a subgroup and has a firmware range, so lookups must reach into
            // nested groups and honor Fw.
            sub.Childs.Add(new ParameterNode("E0103", "Torque", "", "", 0, "%", false) { ModbusID = 0x103, FWRange = "400-0" });
            motor.Groups.Add(sub);
            inverter.Groups.Add(motor);
            inverter.InverterID = 1;
            return inverter;
        }

        [Fact]
        public void ParametersOutsideTheFirmwareRangeOrHiddenAreNotFound()
        {
            TORLERIOSinus inverter = Definition();
            inverter.Fw = 300;
            // At firmware 300, GetParameters leaves E0103 out, while E0100, which has no range, is
            // still found.
            Assert.Null(inverter.GetParameters<ParameterNode>().Find(n => n.ID == "E0103"));
            Assert.NotNull(inverter.GetParameter("E0100"));
            inverter.Fw = 430;
            inverter.GetParameter("E0103").Hidden = true;
            // The hide is checked with the (true, true) overload, and GetParameter still found the
            // node so it could be hidden.
            Assert.Null(inverter.GetParameters<ParameterNode>(true, true).Find(n => n.ID == "E0103"));
        }

        [Fact]
        public void SetVersionPicksAKnownVersionElseFallsBackByFirmware()
        {
            TORLERIOSinus inverter = Definition();
            // With Versions cleared and no matching entry, SetVersion falls back on the firmware
            // number: 427 gives only the serial protocol, and later 428 gives all three.
            TORLERIOSinus.Versions = null;
            inverter.SetVersion(427);
            Assert.Equal(Protocol.TORLERIO_SERIAL, inverter.Protocols);
            inverter.SelectableVersion = new List<ZenvoRia.Version> { new ZenvoRia.Version { Fw = 420, Protocols = Protocol.MODBUS_RTU } };
            // A listed version wins over the fallback, so 420 takes the MODBUS_RTU of its entry.
            inverter.SetVersion(420);
            Assert.Equal(Protocol.MODBUS_RTU, inverter.Protocols);
            inverter.SetVersion(428);
            Assert.Equal(Protocol.TORLERIO_SERIAL | Protocol.MODBUS_RTU | Protocol.MODBUS_ASCII, inverter.Protocols);
            // Going back down to 427 drops the Modbus protocols again, so the fallback replaces
            // Protocols instead of adding to them.
            inverter.SetVersion(427);
            Assert.Equal(Protocol.TORLERIO_SERIAL, inverter.Protocols);
        }

        [Fact]
        public void A24BitValueKeepsItsHighByteWhenLoadedAndCopied()
        {
            // A file's HighValue is merged into bits 24-31 when the value is read.
            var entry = new ParameterNode("E0200", "E-log-1", "", "", 1, "h", true) { spec24bit = true, OldHighValue = 2, Value = 5 };
            // HighValue takes the 2 from OldHighValue, and RealValue still reads 0.5 from Value 5.
            Assert.Equal(2, entry.HighValue);
            Assert.Equal(0.5, entry.RealValue);
            // The copy constructor carries the name and the 24-bit parts, so the copy reads the
            // same real value.
            var copy = new ParameterNode(entry);
            Assert.Equal("E-log-1", copy.Name);
            Assert.Equal(0.5, copy.RealValue);
        }

        [Fact]
        public void ModbusStepsStopAtTheRegisterLimit()
        {
            var node = new ParameterNode("E0104", "Torque", "", "", 0, "%", false) { ModbusID = 0x104, ModbusDecimals = 1 };
            node.Inverterinfo = new BasicInverterInfo { Protocol = Protocol.MODBUS_RTU };
            // With one Modbus decimal, 6553.5 is the raw 65535, the top of a 16-bit register, so
            // Increase has no room and the value stays.
            node.RealValue = 6553.5;
            node.Increase();
            Assert.Equal(6553.5, node.RealValue);
        }

        [Fact]
        public void ARowTakesBackTheTextItShowsInEachFormat()
        {
            // Send, Save and a copy put the row's text into the parameter (ConfirmParameter).
            ParameterNode node = Inverter.ShippedDefinition().GetParameter("E00E5");
            foreach (NumberFormat format in new[] { NumberFormat.HEX, NumberFormat.BIN, NumberFormat.TIME })
            {
                node.Format = format;
                node.Value = 0xA5A5;
                // The row takes its text from the value when it is built, and zeroing the value
                // afterwards shows that ConfirmParameter parses that text.
                var row = new ParamTextNodeVM(node, null);
                node.Value = 0;
                row.ConfirmParameter(false);
                Assert.Equal(0xA5A5, node.Value);
            }
        }
    }
}
