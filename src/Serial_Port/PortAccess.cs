using System;
using System.IO.Ports;
using System.IO;
using USBHID;

namespace Serial_Port
{
    /// <summary>
    /// Holds one shared serial port plus the install folders and device list file, all static, so
    /// every caller works on the same port and settings.
    /// </summary>
    public class PortAccess
    {
        public static SerialPort Quavelor_Serial = null;
        public static Parity parity = Parity.None;      // default    no parity
        public static StopBits stopbits = StopBits.One; // default    1 stopbit
        public static int databits = 8;                 // default    8 databits
        public static string QuavelorSOFileName = "QuavelorSO.txt";
        public static string CurrentOperatingSystem;
        public static string Bitness;

        public static char backslash = '\\';

        public static string pos_dir = "";
        public static string so_dir = "";
        private static char CR = '\r';

        /// <summary>
        /// Must run before read_prop_file, because so_dir stays empty until then and the file would
        /// be looked up as "\QuavelorSO.txt".
        /// </summary>
        public static void establishdirectories()
        {
            CurrentOperatingSystem = GetOperatingSystem();

            // An 8-byte IntPtr means a 64-bit process, where %ProgramFiles% names the 64-bit
            // folder, so the x86 folder is named explicitly.
            if (IntPtr.Size == 8)
            {
                Bitness = CurrentOperatingSystem + " - 64 Bit";

                pos_dir = System.Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%" + backslash + "Microsoft Point Of Service");
                so_dir = System.Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%" + backslash + "Quavelor Systems" + backslash + "Quavelor OPOS for .Net");
            }
            else
            {
                Bitness = CurrentOperatingSystem + " - 32 Bit";

                pos_dir = System.Environment.ExpandEnvironmentVariables("%ProgramFiles%" + backslash + "Microsoft Point Of Service");
                so_dir = System.Environment.ExpandEnvironmentVariables("%ProgramFiles%" + backslash + "Quavelor Systems" + backslash + "Quavelor OPOS for .Net");
            }
        }

        /// <summary>
        /// Maps the platform and version numbers to a short name. Anything unmatched keeps
        /// "Undetermined".
        /// </summary>
        private static string GetOperatingSystem()
        {
            // Get the operating system information
            OperatingSystem OSInfo = Environment.OSVersion;
            System.Version version = OSInfo.Version;

            // Set default operating system help name
            string OSName = "Undetermined";

            if (OSInfo.Platform == PlatformID.Win32Windows)
            {
                // Use the version.Minor fields to 
                // differentiate Win95, Win98 and WinME.
                switch (version.Minor)
                {
                    case 0:
                        OSName = "95";
                        break;

                    case 10:
                        if (version.Build == 2222)
                            OSName = "98SE";
                        else
                            OSName = "98";
                        break;

                    case 90:
                        OSName = "Me";
                        break;

                    default:
                        break;
                }
            }

            if (OSInfo.Platform == PlatformID.Win32NT)
            {
                switch (version.Major)
                {
                    // Determine whether it is NT 3.51, NT 4.0, 
                    // 2000, XP, Vista, 7 or later.
                    case 3:
                        OSName = "NT 3.51";
                        break;

                    case 4:
                        OSName = "NT 4.0";
                        break;

                    case 5:
                        if (version.Minor == 0)
                            OSName = "2000";
                        else
                            OSName = "XP";
                        break;

                    // Every 6.x with a minor of 2 or more is reported as "8".
                    case 6:
                        if (version.Minor == 0)
                            OSName = "Vista";
                        else if (version.Minor == 1)
                            OSName = "7";
                        else
                            OSName = "8";
                        break;

                    default:
                        break;
                }
            }

            // The prefix is always added, so an unknown system comes back as "Windows
            // Undetermined".
            return "Windows " + OSName;
        }

        public static void Close_Serial()
        {
            if (Quavelor_Serial != null && Quavelor_Serial.IsOpen)
            {
                Quavelor_Serial.Close();
            }
        }

        /// <summary>
        /// Reuses the single SerialPort. It is closed first because settings such as PortName
        /// cannot change while the port is open. Any exception from a bad setting or from Open
        /// gives false.
        /// </summary>
        public static bool Open_Serial(int baud, string portname)
        {
            if (Quavelor_Serial == null)
            {
                Quavelor_Serial = new SerialPort();
            }

            if (Quavelor_Serial.IsOpen)
            {
                Quavelor_Serial.Close();
            }

            try
            {
                Quavelor_Serial.BaudRate = baud;                    // write in baudrate settings
                Quavelor_Serial.Parity = parity;                   // write in parity setting
                Quavelor_Serial.StopBits = stopbits;               // write in how many stopbits to use
                Quavelor_Serial.DataBits = databits;                // write in the number of databits to use
                Quavelor_Serial.PortName = portname;               // write the COM port name		 

                Quavelor_Serial.Open();                             // trying to connect to the defined port
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Text is dropped without notice when the port is not open.
        /// </summary>
        public static void write_serial(string command)
        {
            if (Quavelor_Serial != null && Quavelor_Serial.IsOpen)
            {
                Quavelor_Serial.Write(command);
            }
        }

        /// <summary>
        /// Bytes are dropped without notice when the port is not open.
        /// </summary>
        public static void write_serialb(byte[] buffer)
        {
            if (Quavelor_Serial != null && Quavelor_Serial.IsOpen)
            {
                Quavelor_Serial.Write(buffer, 0, buffer.Length);
            }
        }

        #region Printer Properties

        /// <summary>
        /// Reads one record per line as "port,baud,logicalname,default" and returns how many were
        /// stored. Lines are split on CR and must end in CR LF. A last line with no CR is not read,
        /// and a line with fewer than three commas is skipped. A fourth field other than true or
        /// false makes Convert.ToBoolean throw. For example, "COM1,9600,Printer1,true\r\n" gives
        /// PortName "COM1", BaudRate "9600", LogicalName "Printer1" and DefaultDevice true.
        /// </summary>
        public static int read_prop_file()
        {
            string full_path = so_dir + backslash + QuavelorSOFileName;
            string buffer = "";
            int line_start = 0, line_end = 0;
            int port_start = 0, port_end = 0;
            int baud_start = 0, baud_end = 0;
            int logical_name_start = 0, logical_name_end = 0;
            int file_index = 0;

            if (System.IO.File.Exists(full_path))
            {
                string contents = System.IO.File.ReadAllText(full_path);

                if (contents != "")
                {
                    while (line_end != -1)
                    {
                        line_end = contents.IndexOf(CR, line_start);

                        if (line_end != -1)
                        {
                            buffer = contents.Substring(line_start, line_end - line_start);

                            port_start = 0;
                            // Each comma's index is also where the search for the next comma
                            // starts.
                            baud_start = port_end = buffer.IndexOf(",", port_start);

                            if (port_end != -1)
                            {
                                logical_name_start = baud_end = buffer.IndexOf(",", baud_start + 1);

                                if (baud_end != -1)
                                {
                                    logical_name_end = buffer.IndexOf(",", logical_name_start + 1);

                                    if (logical_name_end != -1)
                                    {
                                        TalsaTia.QuavelorPrinterSO.File_Table[file_index].PortName = buffer.Substring(0, port_end);
                                        TalsaTia.QuavelorPrinterSO.File_Table[file_index].BaudRate = buffer.Substring(port_end + 1, baud_end - (port_end + 1));
                                        TalsaTia.QuavelorPrinterSO.File_Table[file_index].LogicalName = buffer.Substring(baud_end + 1, logical_name_end - (baud_end + 1));
                                        TalsaTia.QuavelorPrinterSO.File_Table[file_index++].DefaultDevice = Convert.ToBoolean(buffer.Substring(logical_name_end + 1, buffer.Length - (logical_name_end + 1)));
                                    }
                                }
                            }

                            // Skips the CR and the LF taken to follow it.
                            line_start = line_end + 2;
                        }
                    }
                }
            }

            return file_index;
        }

        #endregion
    }
}
