// Stand-in plumbing for the serial line (not part of ATmegaBoot): a pseudo-terminal in raw mode,
// made through libc, whose slave end is linked at a path such as "COM1". The program opens that
// path as its serial port; the master end is the target's side of the line.
using System;
using System.Runtime.InteropServices;

namespace AvrTarget {
    public class Pty : IDisposable {
        [StructLayout(LayoutKind.Sequential)]
        struct PollFd {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc", SetLastError = true)]
        static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)]
        static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")]
        static extern IntPtr ttyname(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int symlink(string target, string link);
        [DllImport("libc")]
        static extern int unlink(string path);
        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        static extern int poll(PollFd[] fds, uint count, int timeout);
        [DllImport("libc")]
        static extern int close(int fd);

        int Master;
        int Slave;
        readonly string Link;
        /// <summary>
        /// The slave end, for example /dev/pts/3.
        /// </summary>
        public readonly string SlavePath;

        public Pty(string link) {
            byte[] termios = new byte[256];
            Link = link;
            if (openpty(out Master, out Slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0) {
                throw new InvalidOperationException("openpty: errno " + Marshal.GetLastWin32Error());
            }
            // Raw mode: no echo and no line editing, so every byte passes as it is.
            tcgetattr(Slave, termios);
            cfmakeraw(termios);
            tcsetattr(Slave, 0, termios);
            SlavePath = Marshal.PtrToStringAnsi(ttyname(Slave));
            unlink(Link);
            if (symlink(SlavePath, Link) != 0) {
                throw new InvalidOperationException("symlink " + Link + ": errno " + Marshal.GetLastWin32Error());
            }
        }

        public void Write(params byte[] data) {
            write(Master, data, (IntPtr)data.Length);
        }

        /// <summary>
        /// Next byte from the program, or -1 when none comes within timeout milliseconds (-1 waits
        /// for ever). It waits in short slices so that a line closed by Dispose ends the wait.
        /// </summary>
        public int ReadByte(int timeout) {
            byte[] buffer = new byte[1];
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            do {
                PollFd[] fds = { new PollFd { Fd = Master, Events = 1 } };
                if (Master < 0) {
                    throw new ObjectDisposedException("Pty");
                }
                if (poll(fds, 1, (int)Math.Min(100u, (uint)timeout)) > 0) {
                    if (Master < 0 || (long)read(Master, buffer, (IntPtr)1) != 1) {
                        throw new ObjectDisposedException("Pty");
                    }
                    return buffer[0];
                }
            } while (timeout < 0 || DateTime.Now < end);
            return -1;
        }

        public void Dispose() {
            int master = Master;
            Master = -1;
            unlink(Link);
            close(master);
            close(Slave);
        }
    }
}
