/*
 * Builds firmware file names by appending a fixed suffix to a version string; for example, version
 * "1.2" gives "1.2_COP.dfu", while the DSP kernel name has no version.
 */
namespace DorbeVex
{
    public class FileHelper
    {
        public static string CopDfuFileName(string version)
        {
            return version + "_COP.dfu";
        }

        public static string CopGuiDfuFileName(string version)
        {
            return version + "_GUI.dfu";
        }

        public static string DspFileName(string version)
        {
            return version + "_DSP.b00";            
        }

        public static string DspKernelFileName()
        {
            return "DSP_KERN.b00";
        }
    }
}
