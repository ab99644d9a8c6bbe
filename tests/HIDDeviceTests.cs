using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using USBHID;
using Xunit;

namespace QuavelorDriver.Tests
{
    /// <summary>
    /// Runs HIDDevice on the stand-in under stubs/, with the devices that each test lists in a
    /// folder of its own.
    /// </summary>
    public class HIDDeviceTests : IDisposable
    {
        /// <summary>
        /// Exposes the reading thread so a test can check that Dispose ends it.
        /// </summary>
        private class ObservedHIDDevice : HIDDevice
        {
            public Thread ReadingThread
            {
                get { return dataReadingThread; }
            }
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// A device of another vendor, in the same fields as Printer builds, which the printer
        /// search must skip.
        /// </summary>
        private const string Mouse = @"\\?\hid#vid_046d&pid_c077#7&3&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030} 046d c077 77 0";

        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly HIDDevice device;

        public HIDDeviceTests()
        {
            // The stand-in reads the folder with getenv, which Environment.SetEnvironmentVariable
            // does not reach.
            setenv("HIDSIM_DIR", dir, 1);
            device = new HIDDevice();
            // HIDDevice keeps its state in statics, so anything an earlier test left unread is
            // taken here and dropped.
            HIDDevice.read_HID();
        }

        public void Dispose()
        {
            device.Dispose();
        }

        private static string PathOf(int n, string pid)
        {
            return @"\\?\hid#vid_0a43&pid_" + pid + "#7&" + n + "&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        }

        private static string Printer(int n, string pid, int serial, int status)
        {
            // Fields are space separated: path, vendor id, product id, serial number, status byte.
            return PathOf(n, pid) + " 0a43 " + pid + " " + serial + " " + status;
        }

        private void ListDevices(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(dir, "devices"), lines);
        }

        private void ListTwoPrintersAndAMouse()
        {
            // The mouse sits between the two printers, and only the first printer has a nonzero
            // status.
            ListDevices(Printer(1, "0201", 1001, 5), Mouse, Printer(2, "0202", 1002, 0));
        }

        [Fact]
        public void Find_HIDs_lists_the_vendors_printers()
        {
            ListTwoPrintersAndAMouse();

            Assert.Equal(2, HIDDevice.Find_HIDs(-1));
            // The product id is read as hex, so "0201" becomes 0x201.
            Assert.Equal((1001, 0x201), (HIDDevice.Printer_Table[0].SerialNumber, HIDDevice.Printer_Table[0].ProductID));
            Assert.Equal((1002, 0x202), (HIDDevice.Printer_Table[1].SerialNumber, HIDDevice.Printer_Table[1].ProductID));

            // The list is read again on each search, so a printer taken off it no longer counts.
            ListDevices(Mouse);
            Assert.Equal(0, HIDDevice.Find_HIDs(-1));
        }

        [Fact]
        public void Find_HIDs_connects_to_the_printer_with_that_serial_only()
        {
            ListTwoPrintersAndAMouse();

            // An unknown serial number gives -1 and leaves nothing connected.
            Assert.Equal(-1, HIDDevice.Find_HIDs(4242));
            Assert.False(device.getConnectionState());

            Assert.Equal(1, HIDDevice.Find_HIDs(1002));
            Assert.True(device.getConnectionState());
        }

        [Fact]
        public void Writes_reach_the_printer_in_33_byte_reports()
        {
            ListTwoPrintersAndAMouse();
            HIDDevice.Find_HIDs(1001);
            string text = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcd";

            HIDDevice.write_HID(text);
            HIDDevice.write_HIDb(new byte[] { 0x1B, 0x41 });

            // Each report is 33 bytes: a zero report id, then 32 data bytes padded with zeros. The
            // 40 characters fill one report and put 8 into a second with 24 zeros. The two-byte
            // write gives 0, 0x1B, 0x41 and 30 zeros, so the file holds 99 bytes.
            List<byte> expected = new List<byte> { 0 };
            expected.AddRange(Encoding.ASCII.GetBytes(text.Substring(0, 32)));
            expected.Add(0);
            expected.AddRange(Encoding.ASCII.GetBytes(text.Substring(32)));
            expected.AddRange(new byte[24]);
            expected.AddRange(new byte[] { 0, 0x1B, 0x41 });
            expected.AddRange(new byte[30]);
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(dir, "1001.out")));
        }

        [Fact]
        public void Status_is_the_printers_status_byte_until_it_is_unplugged()
        {
            ListTwoPrintersAndAMouse();
            HIDDevice.Find_HIDs(1001);

            Assert.Equal(5, HIDDevice.HID_Status());
            Assert.True(HIDDevice.Is_Printer_Online());

            // With its line removed the printer counts as unplugged, and the status becomes -1.
            ListDevices(Mouse, Printer(2, "0202", 1002, 0));
            Assert.Equal(-1, HIDDevice.HID_Status());
            Assert.False(HIDDevice.Is_Printer_Online());
        }

        [Fact]
        public void Read_HID_returns_what_the_printer_sent_without_padding()
        {
            ListTwoPrintersAndAMouse();
            string text = "STATUS 0123456789 abcdefghijklmnopqrstuv";
            File.WriteAllText(Path.Combine(dir, "1001.in"), text);
            HIDDevice.Find_HIDs(1001);

            string received = "";
            // The reading thread delivers the text in pieces, so they are gathered for at most 250
            // × 20 ms = 5 s. The 40 characters span two reports, so the padding of the last one
            // must not show up.
            for (int i = 0; i < 250 && received.Length < text.Length; i++)
            {
                Thread.Sleep(20);
                received += HIDDevice.read_HID();
            }

            Assert.Equal(text, received);
        }

        [Fact]
        public void Vendor_string_search_finds_counts_and_connects()
        {
            ListTwoPrintersAndAMouse();
            // Matches every path that contains this text, so both printers count and the mouse
            // does not.
            device.setDeviceData("vid_0a43", "");

            Assert.Equal(2, device.getDevice());
            Assert.Equal(new[] { PathOf(1, "0201"), PathOf(2, "0202") }, device.getDevices());
            Assert.True(device.connectDevice());
            Assert.Equal(PathOf(1, "0201"), device.getDevicePath());
            // The serial number comes back with trailing NUL characters.
            Assert.Equal("1001", device.get_serial_number().TrimEnd('\0'));

            // A longer match text picks the second printer alone.
            device.setDeviceData("vid_0a43&pid_0202", "");
            Assert.True(device.connectDevice());
            Assert.Equal(PathOf(2, "0202"), device.getDevicePath());
            Assert.True(device.writeData(new byte[] { 0x1B, 0x41 }));
            Assert.Equal(new byte[] { 0, 0x1B, 0x41 }.Concat(new byte[30]), File.ReadAllBytes(Path.Combine(dir, "1002.out")));

            device.setDeviceData("vid_1234", "");
            Assert.False(device.connectDevice());

            ListDevices();
            Assert.Equal(0, device.getDevice());
            Assert.Empty(device.getDevices());
        }

        [Fact]
        public void Dispose_closes_the_printer_and_ends_the_reading_thread()
        {
            ListTwoPrintersAndAMouse();
            ObservedHIDDevice printer = new ObservedHIDDevice();
            HIDDevice.Find_HIDs(1001);
            Assert.True(printer.ReadingThread.IsAlive);

            printer.Dispose();

            // Join returns false if the thread still runs after 2 s.
            Assert.True(printer.ReadingThread.Join(2000));
            Assert.Equal(-1, HIDDevice.HID_Status());
        }
    }
}
