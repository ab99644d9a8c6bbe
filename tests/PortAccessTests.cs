using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Serial_Port;
using TalsaTia;
using Xunit;

// PortAccess and HIDDevice keep their state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavelorDriver.Tests
{
    public class PortAccessTests
    {
        #region Install folders and device list

        private static string EstablishIn(string programFiles)
        {
            // Points the install folders at a temporary folder, so the real install is never read.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", programFiles);
            PortAccess.establishdirectories();

            // Joined with a backslash, as so_dir's own parts are, so this is the file
            // read_prop_file opens.
            return PortAccess.so_dir + "\\" + PortAccess.QuavelorSOFileName;
        }

        [Fact]
        public void Device_list_is_read_from_the_install_folder()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string file = EstablishIn(dir);

            Assert.Equal(dir + "\\Quavelor Systems\\Quavelor OPOS for .Net", PortAccess.so_dir);
            Assert.Equal(dir + "\\Microsoft Point Of Service", PortAccess.pos_dir);

            // Each line holds port, baud rate, logical name and default flag, and ends in CRLF.
            File.WriteAllText(file, "COM1,9600,Printer1,true\r\nCOM2,19200,Printer2,false\r\n");

            Assert.Equal(2, PortAccess.read_prop_file());
            Assert.Equal(new[] { "COM1", "9600", "Printer1" }, new[] { QuavelorPrinterSO.File_Table[0].PortName, QuavelorPrinterSO.File_Table[0].BaudRate, QuavelorPrinterSO.File_Table[0].LogicalName });
            Assert.True(QuavelorPrinterSO.File_Table[0].DefaultDevice);
            Assert.Equal(new[] { "COM2", "19200", "Printer2" }, new[] { QuavelorPrinterSO.File_Table[1].PortName, QuavelorPrinterSO.File_Table[1].BaudRate, QuavelorPrinterSO.File_Table[1].LogicalName });
            Assert.False(QuavelorPrinterSO.File_Table[1].DefaultDevice);
        }

        [Fact]
        public void Device_list_skips_short_lines_and_an_unterminated_last_line()
        {
            string file = EstablishIn(Directory.CreateTempSubdirectory().FullName);

            // With no file yet, no records are read.
            Assert.Equal(0, PortAccess.read_prop_file());

            // The first line has too few fields. The last has no line end. Both are skipped,
            // leaving COM1 alone.
            File.WriteAllText(file, "COM9 only,9600\r\nCOM1,9600,Printer1,true\r\nCOM2,19200,Printer2,false");

            Assert.Equal(1, PortAccess.read_prop_file());
            Assert.Equal("COM1", QuavelorPrinterSO.File_Table[0].PortName);
        }

        #endregion

        #region Serial printer

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            /// <summary>
            /// Same layout as the C pollfd struct: int fd, short events, short revents.
            /// </summary>
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc")]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int poll(ref PollFd fds, uint nfds, int timeout);

        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// Reads what the serial port sent to the other side of the pseudo-terminal, waiting at
        /// most two seconds for each piece.
        /// </summary>
        private static string ReadPty(int master, int count)
        {
            byte[] buffer = new byte[256];
            string text = "";
            // An events value of 1 is POLLIN: wait until there is data to read.
            PollFd pfd = new PollFd { fd = master, events = 1 };

            // Stops once count characters have arrived, or when poll times out with 0 or fails.
            while (text.Length < count && poll(ref pfd, 1, 2000) > 0)
            {
                // read returns ssize_t, which is pointer-sized, hence IntPtr.
                int n = (int)read(master, buffer, (IntPtr)buffer.Length);

                if (n <= 0)
                    break;

                text += Encoding.ASCII.GetString(buffer, 0, n);
            }

            return text;
        }

        [Fact]
        public void Serial_port_sends_text_and_bytes_while_open()
        {
            int master = posix_openpt(0x102);  // O_RDWR | O_NOCTTY
            // The slave side can only be opened after grantpt and unlockpt. ptsname then gives its
            // path, which Open_Serial opens as a serial port.
            grantpt(master);
            unlockpt(master);
            string port = Marshal.PtrToStringAnsi(ptsname(master));

            try
            {
                Assert.True(PortAccess.Open_Serial(9600, port));
                PortAccess.write_serial("PRINT");
                PortAccess.write_serialb(new byte[] { 0x1B, 0x41 });
                Assert.Equal("PRINT\u001bA", ReadPty(master, 7));

                PortAccess.Close_Serial();
                // Writes while closed are dropped, so the next read sees only "again".
                PortAccess.write_serial("dropped");
                PortAccess.write_serialb(new byte[] { 0x44 });

                Assert.True(PortAccess.Open_Serial(19200, port));
                PortAccess.write_serial("again");
                Assert.Equal("again", ReadPty(master, 5));

                // A port that cannot be opened gives false rather than an exception.
                Assert.False(PortAccess.Open_Serial(9600, "/dev/no-such-port"));
            }
            finally
            {
                // Runs even when an assertion fails, so the port and the pseudo-terminal do not
                // stay open for later tests.
                PortAccess.Close_Serial();
                close(master);
            }
        }

        #endregion
    }
}
