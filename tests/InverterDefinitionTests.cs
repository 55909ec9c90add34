/*
 * Loads the inverter definition XML from the Inverters folder beside the test binary and checks it
 * against what the program looks up. The checks cover the versions, every listed parameter
 * function under both serial protocols, the groups the views use and the serial-number parameters.
 * A second test saves an inverter built from the definition through ObjectXMLSerializer, with and
 * without the compatibility setting. It then loads the file back, merges it into a fresh load and
 * compares every parameter's values. The class is in the Globals collection because it changes
 * TORLERIOSinus.Versions and Globals.SaveCompatibility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorteVik;
using WelreLor;
using Xunit;
using ZalroRio;
using ZenvoRia;

namespace Tests
{
    /// <summary>
    /// The inverter definition shipped next to the program (SinusManager/Inverters), loaded the
    /// way FileManager.ReadSinusXml and GetNFOSinus load it.
    /// </summary>
    [Collection("Globals")]
    public class InverterDefinitionTests
    {
        /// <summary>
        /// The folder is resolved from the test assembly's directory, not from the working
        /// directory.
        /// </summary>
        private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Inverters");

        // Every ParameterFunction that 001, 002 and 005 look up in an inverter.
        private static readonly ParameterFunction[] Used =
        {
            ParameterFunction.FWCop, ParameterFunction.FWDsp, ParameterFunction.Status, ParameterFunction.StatusNoAck,
            ParameterFunction.Mode, ParameterFunction.HWConfig, ParameterFunction.DigitalSetpoint, ParameterFunction.SioErr,
            ParameterFunction.FirstError, ParameterFunction.Reset, ParameterFunction.InverterId, ParameterFunction.Offset,
            ParameterFunction.Gain, ParameterFunction.Voff, ParameterFunction.Woff, ParameterFunction.Vgain, ParameterFunction.Wgain,
            ParameterFunction.FrqSet, ParameterFunction.SpdSet, ParameterFunction.TrqSet, ParameterFunction.RegSet,
            ParameterFunction.FwDspProgress, ParameterFunction.FwGuiProgress, ParameterFunction.FwUpdStatus
        };

        [Fact]
        public void ShippedDefinitionGivesTheVersionsAndEveryParameterTheProgramNames()
        {
            List<TORLERIOSinus> definitions = TORLERIOSinus.ScanForXMLFiles(Folder);
            // Versions is static, so it is shared by all definitions, and it is filled from the
            // selectable versions of every file found, in scan order.
            TORLERIOSinus.Versions = definitions.SelectMany(d => d.SelectableVersion).ToList();
            Assert.Equal(new[] { "4.28", "5100" }, TORLERIOSinus.Versions.Select(v => v.ToString()));
            // Loading the file again (every new inverter does) leaves the shared list as it was.
            TORLERIOSinus inverter = TORLERIOSinus.ScanForXMLFiles(Folder)[0];
            Assert.Equal(2, TORLERIOSinus.Versions.Count);

            // The protocol is set before each round, so every function must resolve under both
            // serial and Modbus RTU.
            foreach (Protocol protocol in new[] { Protocol.TORLERIO_SERIAL, Protocol.MODBUS_RTU })
            {
                inverter.Protocol = protocol;
                foreach (ParameterFunction function in Used)
                {
                    ParameterNode node = inverter.GetParameter(function);
                    // With the null-conditional, a missing node fails this assert with the
                    // function's name as message instead of throwing.
                    Assert.True(node?.ID == function.TORLERIOSerialID && node.ModbusID == function.ModbusId, function.FunctionName);
                }
                foreach (string id in new[] { "E0081", "E0116", "E0117", "E0118", "E00E6" })
                    Assert.NotNull(inverter.GetParameter(id));
            }
            Assert.NotNull(inverter.GetNodeByName<ParameterGroup>("Motor"));
            Assert.NotNull(inverter.GetNodeByName<ParameterGroup>("Counters"));
            // The log is a group of its own inside the "Error" tab (the view keeps it as the inverter's ELog).
            Assert.Contains(inverter.GetNodeByName<ParameterGroup>("Error").Groups, g => g.Name == "E-logg");
            List<ParameterNode> elog = inverter.GetNodeByName<ParameterGroup>("E-logg").Childs;
            Assert.Contains(elog, n => n.ID.StartsWith("E02") && n.spec24bit);
            Assert.Contains(elog, n => n.ID.StartsWith("E04") && n.Name.EndsWith("-info"));
            // A serial number is an ASCII parameter whose characters are the parameters of the same
            // Function; Optimal firmware (5100 on) has its own (E00EF).
            ParameterNode serial = inverter.GetParameter("E00E6");
            Assert.Equal(NumberFormat.ASCII, serial.Format);
            // E00E6 itself is one of the six nodes sharing its Function.
            Assert.Equal(6, inverter.GetAllParameters<ParameterNode>().Count(n => n.Function == serial.Function));
            // Fw is raised to 5100 only after the older checks, and only from there is E00EF
            // expected.
            inverter.Fw = 5100;
            Assert.NotNull(inverter.GetParameter("E00EF"));
            Assert.True(inverter.Commands.Count >= 2 && inverter.StopCommands.Count >= 1);
            Assert.Contains(inverter.TuneCommands, c => c.value == (int)Commands.DigitalSetpoint);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void InverterFromTheDefinitionSavesAndLoadsBackEqual(bool compatibility)
        {
            TORLERIOSinus inverter = TORLERIOSinus.ScanForXMLFiles(Folder)[0];
            inverter.Protocol = Protocol.MODBUS_RTU;
            foreach (ParameterNode p in inverter.GetAllParameters<ParameterNode>())
                p.RealValue = p.DefaultValue;
            inverter.GetParameter(ParameterFunction.FrqSet).RealValue = 12.5;
            inverter.GetParameter(ParameterFunction.Mode).RealValue = 3;
            // FirstError is set through two raw registers, so its value takes the Modbus data path
            // rather than RealValue.
            inverter.GetParameter(ParameterFunction.FirstError).ModbusData = new ushort[] { 0x3412, 0x1000 };

            string path = Path.GetTempFileName();
            // SaveCompatibility is process-wide, so the finally block puts it back to false and
            // deletes the file even when Save or Load throws.
            Globals.SaveCompatibility = compatibility;
            TORLERIOSinus loaded;
            try
            {
                ObjectXMLSerializer<TORLERIOSinus>.Save(inverter, path);
                loaded = ObjectXMLSerializer<TORLERIOSinus>.Load(path);
            }
            finally { Globals.SaveCompatibility = false; File.Delete(path); }

            TORLERIOSinus merged = TORLERIOSinus.ScanForXMLFiles(Folder)[0];
            merged.Protocol = Protocol.MODBUS_RTU;
            // The loaded values are copied into a fresh load, so CopyValues is checked along with
            // the serializer.
            merged.CopyValues(loaded, false);
            // The comparison runs in order on ID, Value and RealValue, so a missing, extra or
            // reordered node fails too.
            Assert.Equal(inverter.GetAllParameters<ParameterNode>().Select(n => (n.ID, n.Value, n.RealValue)),
                merged.GetAllParameters<ParameterNode>().Select(n => (n.ID, n.Value, n.RealValue)));
            // Each node of the merged tree must point to merged as its root, not to the loaded
            // copy.
            Assert.All(merged.GetAllParameters<ParameterNode>(), n => Assert.Same(merged, n.RootNode));
        }
    }
}
