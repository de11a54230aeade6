/*
 * Part of the headset stand-in (stubs/Headset): a pseudo-terminal that plays the headset's side
 * of a serial port. Its slave device is linked under a COM-style name in the working folder, which
 * is where System.IO.Ports opens such a name on Linux.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Headset
{
    public sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        private int master;
        // Held open so that the master side reads no hang-up while the application has the port closed.
        private int slave;

        public string LinkPath { get; private set; }

        /// <summary>Opens a pseudo-terminal in raw mode and links its slave device as linkPath.</summary>
        public PseudoTerminal(string linkPath)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal: error " + Marshal.GetLastWin32Error());
            string slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            slave = open(slavePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            if (slave < 0 || tcgetattr(slave, termios) != 0)
                throw new IOException("Cannot open " + slavePath + ": error " + Marshal.GetLastWin32Error());
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            LinkPath = Path.GetFullPath(linkPath);
            File.Delete(LinkPath);
            File.CreateSymbolicLink(LinkPath, slavePath);
        }

        /// <summary>Writes all bytes to the application's side.</summary>
        public void Write(byte[] data)
        {
            int done = 0;
            while (done < data.Length)
            {
                byte[] rest = done == 0 ? data : data[done..];
                long n = (long)write(master, rest, (IntPtr)rest.Length);
                if (n < 0)
                    throw new IOException("Write failed: error " + Marshal.GetLastWin32Error());
                done += (int)n;
            }
        }

        /// <summary>What the application wrote, waiting up to timeout milliseconds; empty when nothing came.</summary>
        public byte[] Read(int timeout)
        {
            PollFd p = new PollFd { fd = master, events = POLLIN };
            if (poll(ref p, 1, timeout) <= 0 || (p.revents & POLLIN) == 0)
                return new byte[0];
            byte[] buffer = new byte[1024];
            long n = (long)read(master, buffer, (IntPtr)buffer.Length);
            return n > 0 ? buffer[..(int)n] : new byte[0];
        }

        public void Dispose()
        {
            if (master < 0)
                return;
            File.Delete(LinkPath);
            close(slave);
            close(master);
            master = -1;
        }
    }
}
