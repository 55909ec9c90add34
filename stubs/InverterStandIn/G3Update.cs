// Part of the inverter stand-in: the firmware update of a G3 drive. A write of the reset parameter
// that clears the GUI (0x20) or DSP (0x40) update marker starts it: the drive takes the files from
// the G3_FW folder of its card (GUI.dfu; DSP_KERN.b00 and DSP.b00), keeps the GUI image, and reports
// progress by itself as "EINFO" frames up to 100. A missing file is reported as an "EERRO"
// frame: error code << 8 | step (codes: 4 DSP file, 5 DSP kernel file, 6 GUI file).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DorteVik;

namespace InverterStandIn
{
    public class G3Update
    {
        public string Card;
        public byte[] GuiImage;

        /// <summary>
        /// Called when the reset parameter is written; send puts bytes on the line. The update
        /// starts a moment later, after the write has been answered.
        /// </summary>
        public void ResetWritten(ushort oldValue, ushort newValue, byte addr, Action<byte[]> send)
        {
            int cleared = oldValue & ~newValue;
            if ((cleared & 0x20) != 0)
                Task.Run(() => Take(new[] { "GUI.dfu" }, new ushort[] { 6 }, addr, send, image => GuiImage = image));
            else if ((cleared & 0x40) != 0)
                Task.Run(() => Take(new[] { "DSP_KERN.b00", "DSP.b00" }, new ushort[] { 5, 4 }, addr, send, image => { }));
        }

        /// <summary>
        /// Reads the files in ten steps, reporting the share done after each; each file's image
        /// is handed to keep as it fills.
        /// </summary>
        private void Take(string[] files, ushort[] errors, byte addr, Action<byte[]> send, Action<byte[]> keep)
        {
            Thread.Sleep(100);
            for (int f = 0; f < files.Length; f++)
            {
                string path = Path.Combine(Card ?? "", "G3_FW", files[f]);
                if (!File.Exists(path))
                {
                    send(SIProtocol.Data("EERRO", (ushort)((errors[f] << 8) | (f + 1)), addr));
                    return;
                }
                byte[] file = File.ReadAllBytes(path);
                byte[] image = new byte[file.Length];
                keep(image);
                for (int step = 1; step <= 10; step++)
                {
                    Thread.Sleep(10);
                    int done = file.Length * step / 10;
                    Array.Copy(file, image, done);
                    send(SIProtocol.Data("EINFO", (ushort)((f * 10 + step) * 100 / (files.Length * 10)), addr));
                }
            }
        }
    }
}
