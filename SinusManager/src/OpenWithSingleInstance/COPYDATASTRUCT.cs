/*
 * Mirrors the Win32 COPYDATASTRUCT in sequential layout so it can be marshalled to native code.
 */
using SinusManager.ViewModel;
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace OpenWithSingleInstance
{
    [StructLayout(LayoutKind.Sequential)]
    struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        /// <summary>
        /// Size in bytes of the buffer that lpData points to.
        /// </summary>
        public Int32 cbData;

        public IntPtr lpData;
    }
}
