// Part of the inverter stand-in (the drive itself cannot be had here): a pseudo-terminal whose
// slave side a System.IO.Ports.SerialPort opens as if it were the drive's serial port.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace InverterStandIn
{
    /// <summary>
    /// The drive's end of a pseudo-terminal. A pty ignores parity and data bits; glibc then
    /// reports a termios change that changes nothing else as an error, so SerialPort.Open of a
    /// 7E1 port fails when the pty already has that port's speed. The line therefore puts its speed
    /// back to 50 baud (which no port here uses) whenever the port side is closed.
    /// </summary>
    public sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, B50 = 1;
        private const short POLLIN = 1, POLLHUP = 0x10;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int cfsetspeed(byte[] termios, uint speed);
        [DllImport("libc", SetLastError = true)] private static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);

        private readonly int master;
        private bool portClosed;

        public PseudoTerminal()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master));
            ResetSpeed();
        }

        /// <summary>
        /// The path a SerialPort opens (e.g. /dev/pts/3).
        /// </summary>
        public string SlavePath { get; private set; }

        /// <summary>
        /// Waits up to timeout ms for bytes from the port side; returns none on silence or while
        /// the port is closed.
        /// </summary>
        public byte[] Read(int timeout)
        {
            PollFd[] fds = { new PollFd { fd = master, events = POLLIN } };
            if (poll(fds, 1, timeout) <= 0) return new byte[0];
            if ((fds[0].revents & POLLIN) == 0)
            {
                if ((fds[0].revents & POLLHUP) != 0)
                {
                    if (!portClosed) ResetSpeed();
                    portClosed = true;
                    Thread.Sleep(Math.Min(timeout, 5));
                }
                return new byte[0];
            }
            portClosed = false;
            byte[] buffer = new byte[4096];
            long count = (long)read(master, buffer, (IntPtr)buffer.Length);
            if (count <= 0) return new byte[0];
            Array.Resize(ref buffer, (int)count);
            return buffer;
        }

        public void Write(byte[] data)
        {
            lock (this)
                write(master, data, (IntPtr)data.Length);
        }

        private void ResetSpeed()
        {
            byte[] termios = new byte[256];
            tcgetattr(master, termios);
            cfmakeraw(termios);
            cfsetspeed(termios, B50);
            tcsetattr(master, 0, termios);
        }

        public void Dispose()
        {
            close(master);
        }
    }
}
