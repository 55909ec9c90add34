using System;
using System.Collections.Generic;
using System.IO;

namespace IntelHex
{
    /// <summary>
    /// The TI helper programs sent before a DSP firmware, loaded once from the hex/required folder
    /// next to the program on first use. Loaded stays false when a file is missing or bad.
    /// </summary>
    public static class HexContainer
    {
        public static bool Loaded { get; private set; }
        public static List<HexData> TIKernel { get; private set; }
        public static List<HexData> TIClear { get; private set; }
        public static List<HexData> TIErase { get; private set; }
        public static List<HexData> TIProgram { get; private set; }

        static HexContainer()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "hex", "required");
            try
            {
                TIKernel = HexData.FromFile(Path.Combine(folder, "TIKernel.hex"));
                TIClear = HexData.FromFile(Path.Combine(folder, "TIClear.hex"));
                TIErase = HexData.FromFile(Path.Combine(folder, "TIErase.hex"));
                TIProgram = HexData.FromFile(Path.Combine(folder, "TIProgram.hex"));
                Loaded = TIKernel.Count > 0 && TIClear.Count > 0 && TIErase.Count > 0 && TIProgram.Count > 0;
            }
            catch
            {
                Loaded = false;
            }
        }
    }
}
