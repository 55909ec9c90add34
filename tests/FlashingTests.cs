/*
 * Runs the program's firmware flashing paths end to end against test devices and checks what they
 * stored. An STM32 image goes through a DFU file to a plugged test DFU device, and COP and DSP hex
 * images go over a serial port to an Inverter reset into a bootloader. G3 updates are started with
 * a reset request and then followed frame by frame. Image gives repeatable random bytes, and
 * WriteHex wraps them in a temporary Intel HEX file that each test deletes itself. The last tests
 * cover a bad checksum, a missing port and a status wait that never succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DorbeVex;
using DorbeVex.flashing;
using IntelHex;
using InverterStandIn;
using TORLERIODfuse;
using UsbDfu;
using WelreLor;
using Xunit;
using ZalroRio;
using ZenvoRia;

namespace Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, and SerialMasterTests shares this one,
    /// so only one test at a time drives a serial line.
    /// </summary>
    [Collection("Serial line")]
    public class FlashingTests
    {
        /// <summary>
        /// An Intel HEX file holding each region at its address; unit 2 makes record addresses
        /// word addresses (as DSP files have them).
        /// </summary>
        internal static string WriteHex(int unit, params (int Address, byte[] Data)[] regions)
        {
            var lines = new List<string>();
            foreach (var (address, data) in regions)
            {
                // Each region opens with an extended linear address record holding the top 16 bits
                // of its start address, and the data records below give only the low 16 bits. For
                // example, 0x08000000 gives 0800.
                string record = ":02000004" + (address >> 16).ToString("X4");
                lines.Add(record + IntelHEX.CalcCRC(record));
                for (int i = 0; i < data.Length; i += 16)
                {
                    byte[] part = data.Skip(i).Take(16).ToArray();
                    // A data record carries up to 16 bytes, and its address advances by i / unit.
                    // With unit 2 and a region at 0x0040, the bytes at offset 32 get address
                    // 0x0040 + 16 = 0x0050.
                    record = ":" + part.Length.ToString("X2") + ((address + i / unit) & 0xFFFF).ToString("X4") + "00" + string.Concat(part.Select(b => b.ToString("X2")));
                    lines.Add(record + IntelHEX.CalcCRC(record));
                }
            }
            // The end-of-file record comes once, after all regions.
            lines.Add(":00000001FF");
            // The caller owns the temporary file and deletes it.
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        internal static byte[] Image(int length, int seed)
        {
            var image = new byte[length];
            // The seed makes the bytes the same on every run, so a failing comparison can be
            // reproduced.
            new Random(seed).NextBytes(image);
            return image;
        }

        [Fact]
        public void Stm32ImageIsWrittenThroughDfu()
        {
            // The order of calls is the one of the Optimal wizard's coprocessor job.
            byte[] image = Image(5000, 1);
            string hex = WriteHex(1, (0x08000000, image));
            string dfu = Path.GetTempFileName();
            var device = new DfuDevice();
            // Plugging the device makes FindDevice see it, and the finally block unplugs it even
            // when an assertion fails.
            DfuDriver.Plug(device);
            try
            {
                STDFUFilesWrapper.ConvertHexToDfu(hex, dfu);
                var installer = new FirmwareUpdate();
                Assert.True(installer.FindDevice(0x0483, 0xDF11));
                DfuFile file = DfuFile.FromFile(dfu);
                List<MappingSector> mappingTable = null;
                ushort maxWriteBlockSize = 0;
                // OpenDFU_Device fills in the mapping table and the largest block a write may
                // carry, and the erase and the block loop below use both.
                IntPtr handle = installer.OpenDFU_Device(ref mappingTable, ref maxWriteBlockSize);
                installer.PartialErase(handle, file.Data, mappingTable);
                // The inner loop runs to ElementSize / maxWriteBlockSize inclusive, so the bytes
                // past the last full block are written too. If the block size were 2048, 5000
                // bytes would give i = 0, 1, 2, and the third block would carry 904 bytes.
                foreach (DfuDataChunk chunk in file.Data)
                    for (uint i = 0; i <= (chunk.ElementSize / (uint)maxWriteBlockSize); i++)
                        installer.WriteBlock(handle, chunk.ElementAddress, chunk.ElementData.Skip(maxWriteBlockSize * (int)i).Take(maxWriteBlockSize).ToArray(), i, maxWriteBlockSize);
                // Detach starts the device at the file's boot address, which the asserts check
                // below.
                installer.Detach(handle, file.BootStartAdress);

                Assert.Equal(image, device.Flash.Take(image.Length));
                Assert.Equal(0x08000000u, device.StartedAt);
                // Once detached, the device no longer answers to the DFU vendor and product IDs.
                Assert.False(installer.FindDevice(0x0483, 0xDF11));
            }
            finally
            {
                DfuDriver.Unplug(device);
                File.Delete(hex);
                File.Delete(dfu);
            }
        }

        /// <summary>
        /// The stand-in drive reset into a bootloader, and the program's port to it.
        /// </summary>
        private static (Inverter, TORLERIOComPort) Connect(Bootloader bootloader)
        {
            // The Bootloader given here decides how the Inverter answers the flashing protocol,
            // and the tests read what it stored through that same object.
            var inverter = new Inverter(Inverter.ShippedDefinition(), 1) { Bootloader = bootloader };
            return (inverter, new TORLERIOComPort(inverter.PortName));
        }

        [Theory]
        [InlineData("SiLogC8051F581")]
        [InlineData("P89C669")]
        public void CopHexIsFlashedAtItsAddressAndVerified(string copType)
        {
            // As the G2 wizard does it: sync, then flash, verify and start on the worker thread.
            // The image starts at 0x0100, not at 0.
            byte[] image = Image(300, 2);
            string hex = WriteHex(1, (0x0100, image));
            // P89C669 gets a bootloader of its own, and the other type in the data is served by
            // the Atmel one.
            RecordBootloader loader = copType == "P89C669" ? new P89C669Bootloader() : new AtmelCopBootloader();
            var (inverter, port) = Connect(loader);
            using (inverter)
            {
                var args = new FlashCopParameterArgs(port, null, false, false);
                // DoSync runs on the calling thread and leaves its outcome in args, and it must
                // succeed before the flash job is run.
                Factory.CreateCopFlash(copType).DoSync(args);
                Assert.True(args.Success, args.ErrorText);

                Globals.CopType = copType;
                args.Target = IntelHEX.FromFile(hex);
                args.Flash = args.Verify = args.StartDevice = true;
                // The job is called directly, with no BackgroundWorker, and its outcome is read
                // back from args.
                WorkerThreads.workThreadFlashCop_DoWork(null, new DoWorkEventArgs(args));
                Assert.True(args.Success, args.ErrorText);
                Assert.Equal(image, loader.Code.Skip(0x0100).Take(image.Length));

                // Flipping one bit of the stored code at 0x0164 makes the verify pass below see a
                // mismatch.
                loader.Code[0x0100 + 100] ^= 0x10;
                // The same args, still holding the target, now ask for a verify only.
                args.Flash = args.StartDevice = false;
                WorkerThreads.workThreadFlashCop_DoWork(null, new DoWorkEventArgs(args));
                Assert.False(args.Success);
                // A failed verify also leaves the port in the ERROR state.
                Assert.Equal(ComStatus.ERROR, port.Status);
                port.Close();
            }
            File.Delete(hex);
        }

        [Fact]
        public void DspHexWordsLandAtTheirAddresses()
        {
            // 200 words (more than one 192-word frame) at 0x0040 and 3 words at 0x7000.
            byte[] first = Image(400, 3), second = Image(6, 4);
            // With unit 2, the 400 bytes become 200 words at 0x0040 through 0x0107, and the 6
            // bytes become 3 words at 0x7000 through 0x7002.
            string hex = WriteHex(2, (0x0040, first), (0x7000, second));
            var loader = new DspBootloader();
            var (inverter, port) = Connect(loader);
            using (inverter)
            {
                var args = new FlashDSPParameterArgs(port, HexData.FromFile(hex));
                WorkerThreads.workThreadFlashDSP_DoWork(null, new DoWorkEventArgs(args));
                Assert.True(args.Success, args.ErrorText);
            }
            for (int i = 0; i < 200; i++)
                Assert.Equal((first[2 * i] << 8) | first[2 * i + 1], loader.Flash[0x0040 + i]);
            for (int i = 0; i < 3; i++)
                Assert.Equal((second[2 * i] << 8) | second[2 * i + 1], loader.Flash[0x7000 + i]);
            // The word right after the first region is still 0xFFFF, so the loader wrote no more
            // than the 200 words.
            Assert.Equal(0xFFFF, loader.Flash[0x0040 + 200]);
            File.Delete(hex);
        }

        /// <summary>
        /// As the Optimal wizard's GUI and DSP jobs do it: the reset request on a throwaway G3
        /// inverter, then the frames the drive sends by itself until 100 or an error.
        /// </summary>
        private static (List<RawParameter>, Inverter) RunG3Update(ResetRequest request, string card)
        {
            TORLERIOSinus definition = Inverter.ShippedDefinition();
            definition.GetParameter(ParameterFunction.Reset).Value = 0x00E0;
            var info = new G3InverterInfo();
            var frames = new List<RawParameter>();
            // Each run builds a new Inverter, so the G3 state of one test does not carry into the
            // next.
            using (var inverter = new Inverter(definition, 1))
            {
                // The GUI test puts G3_FW/GUI.dfu in this card folder, and the DSP test leaves the
                // folder empty.
                inverter.G3Update.Card = card;
                var port = new TORLERIOComPort(inverter.PortName);
                // The port is bound to info before it is opened, and the reset request below uses
                // the same info.
                port.ConnectForReading(info);
                port.OpenCOMPort(false);
                ResetHelper.ReadAndSendResetRquest(port, info, request);
                // The loop only reads, and it stops on a value of 100 or the first EERRO frame,
                // with no other exit.
                do frames.Add(port.ReadParameterFromBuffer());
                while (frames.Last().Value != 100 && frames.Last().ID != "EERRO");
                port.Close();
                return (frames, inverter);
            }
        }

        [Fact]
        public void G3GuiUpdateRunsTo100()
        {
            string card = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(card, "G3_FW"));
            byte[] gui = Image(1000, 5);
            File.WriteAllBytes(Path.Combine(card, "G3_FW", "GUI.dfu"), gui);

            var (frames, inverter) = RunG3Update(ResetRequest.GuiFwUpdateReq, card);

            // Every frame, the last included, is an info frame, so no error came along the way.
            Assert.All(frames, f => Assert.Equal("EINFO", f.ID));
            Assert.Equal(100, frames.Last().Value);
            // The Inverter took the whole GUI.dfu from the card.
            Assert.Equal(gui, inverter.G3Update.GuiImage);
            Directory.Delete(card, true);
        }

        [Fact]
        public void G3DspUpdateEndsOnAnErrorFrame()
        {
            // The card is an empty folder, so the DSP update finds no kernel file.
            var (frames, _) = RunG3Update(ResetRequest.DspFwUpdateReq, Directory.CreateTempSubdirectory().FullName);

            Assert.Equal("EERRO", frames.Last().ID);
            // The error code sits in the high byte of the frame's value, so it is shifted down by
            // 8 before the cast.
            Assert.Equal(FirmwareError.DspKernelFile, (FirmwareError)(frames.Last().Value >> 8));
            Assert.DoesNotContain(frames, f => f.Value == 100);
        }

        [Fact]
        public void HexFileWithABadChecksumIsRejected()
        {
            // The wizards take a throwing FromFile as "invalid hex file".
            string path = Path.GetTempFileName();
            // Only the data record's checksum is wrong, and the end record is the same one
            // WriteHex writes.
            File.WriteAllLines(path, new[] { ":0400000001020304F1", ":00000001FF" });
            Assert.Throws<FormatException>(() => IntelHEX.FromFile(path));
            File.Delete(path);
        }

        [Fact]
        public void SyncAndFlashWithoutAPortFailWithTheirMessage()
        {
            // No port is given, so the sync has nothing to talk to.
            var args = new FlashCopParameterArgs(null, null, false, false);
            Factory.CreateCopFlash("SiLogC8051F581").DoSync(args);
            Assert.False(args.Success);
            // The COP sync gives exactly this text, while the DSP checks below only require it as
            // a prefix.
            Assert.Equal("Invalid COM port specified.", args.ErrorText);

            var dspArgs = new FlashDSPParameterArgs(null, null);
            new TexasDSP().DoSync(dspArgs);
            Assert.False(dspArgs.Success);
            Assert.StartsWith("Invalid COM port specified", dspArgs.ErrorText);
            // This is cleared so that the check below sees only what DoWork writes, not the text
            // left by DoSync.
            dspArgs.ErrorText = "";
            new TexasDSP().DoWork(null, dspArgs);
            Assert.False(dspArgs.Success);
            Assert.StartsWith("Invalid COM port specified", dspArgs.ErrorText);
        }

        [Fact]
        public void WaitForAnUpdateStatusBitThatStaysClearEndsAtTheTimeout()
        {
            // The drive answers every read, but FwUpdStatus stays 0.
            using (var inverter = new Inverter(Inverter.ShippedDefinition(), 1))
            {
                var port = new TORLERIOComPort(inverter.PortName);
                port.ConnectForReading(Globals.Default);
                port.OpenCOMPort(false);
                // The wait runs on a task so that a wait that never returns fails at the 10-second
                // guard instead of hanging the run.
                var wait = Task.Run(() => ResetHelper.WaitForFirmwareUpdateStatus(port, Globals.Default, FwImgStatus.StatusCopImgRcvdOk, 1));
                Assert.True(wait.Wait(10000));
                // False means the status bit was never seen set before the timeout.
                Assert.False(wait.Result);
                port.Close();
            }
        }
    }
}
