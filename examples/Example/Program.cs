using System;
using System.Threading;
using Serial_Port;
using TalsaTia;
using USBHID;

namespace Example
{
    /// <summary>
    /// Does the printer service's part: reads the install folders and the device list, writes a
    /// line to the serial printer, then finds the HID printers, opens the first one, writes to it
    /// and reads what it sent.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Uses only the first record of the device list for the serial port, and only the first
        /// HID printer found.
        /// </summary>
        static void Main()
        {
            PortAccess.establishdirectories();
            Console.WriteLine("Operating system: " + PortAccess.CurrentOperatingSystem);
            Console.WriteLine("Bitness: " + PortAccess.Bitness);
            Console.WriteLine("so_dir: " + PortAccess.so_dir);

            int records = PortAccess.read_prop_file();

            for (int i = 0; i < records; i++)
            {
                QuavelorPrinterSO.QUAVELOR_FILE_ENTRY entry = QuavelorPrinterSO.File_Table[i];
                Console.WriteLine("Record " + i + ": " + entry.PortName + ", " + entry.BaudRate + " baud, " + entry.LogicalName + ", default " + entry.DefaultDevice);
            }

            if (records > 0)
            {
                // BaudRate is kept as text, so a value that is not a whole number makes
                // Convert.ToInt32 throw here.
                bool opened = PortAccess.Open_Serial(Convert.ToInt32(QuavelorPrinterSO.File_Table[0].BaudRate), QuavelorPrinterSO.File_Table[0].PortName);
                Console.WriteLine("Open_Serial: " + opened);
                PortAccess.write_serial("Hello from the serial port\r\n");
                PortAccess.Close_Serial();
            }

            // Made before the search and disposed at the end. Disposing closes the printer and
            // ends its reading thread.
            HIDDevice hid = new HIDDevice();
            int printers = HIDDevice.Find_HIDs(-1);

            for (int i = 0; i < printers; i++)
            {
                Console.WriteLine("HID printer " + i + ": serial " + HIDDevice.Printer_Table[i].SerialNumber + ", product 0x" + HIDDevice.Printer_Table[i].ProductID.ToString("X4"));
            }

            if (printers > 0)
            {
                int serial = HIDDevice.Printer_Table[0].SerialNumber;
                // With a serial number, Find_HIDs connects to that printer. It returns 1, or -1
                // when no listed printer has that number.
                Console.WriteLine("Find_HIDs(" + serial + "): " + HIDDevice.Find_HIDs(serial));
                Console.WriteLine("Is_Printer_Online: " + HIDDevice.Is_Printer_Online());
                HIDDevice.write_HID("Hello from the HID port\r\n");
                // read_HID returns only what the reading thread has collected so far, so the
                // printer gets time to answer first.
                Thread.Sleep(500);
                Console.WriteLine("read_HID: " + HIDDevice.read_HID());
            }

            hid.Dispose();
        }
    }
}
