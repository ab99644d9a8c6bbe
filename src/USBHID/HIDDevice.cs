/*
 * Finds printers among HID device interfaces by matching a vendor string in each device path,
 * opens handles on the shared static myUSB, sends data as 33-byte output reports and collects
 * incoming reports into USBDevice.usbBuffer on a background thread, which read_HID then drains.
 * The static methods act through quavelor_hid, so an HIDDevice has to be constructed before
 * Find_HIDs, write_HID or write_HIDb is called. Find_HID_Printers either lists every device whose
 * attributes carry QUAVELOR_VID or opens the one whose serial number matches, setting both the
 * write and read handles and starting the reader thread. connectDevice instead matches on the
 * vendorID given to setDeviceData and sets only the write handle. Dispose closes whatever handles
 * myUSB holds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Serial_Port;
using USBHIDDRIVER.List;

namespace USBHID
{
    /// <summary>
    /// Every instance shares the static myUSB, so handles and enumeration state are common to all.
    /// Each constructor makes itself quavelor_hid, which the static methods use.
    /// </summary>
    public class HIDDevice : IDisposable
    {
        public const byte XON = 17;
        public const int FGL = 1;
        public const int PCL = 0;
        public static int formnum = 0;

        #region Quavelor Printer IDs and some "private" variables

        /// <summary>
        /// Find_HID_Printers compares this against the vendor ID in the device attributes, after
        /// the device path has already matched the lower-case text "vid_0a43".
        /// </summary>
        public static int QUAVELOR_VID = 0x0A43;
        public static int FGL46_PID = 0x0201;
        public static int HP46_PID = 0x0202;

        public static int FGL44_PID = 0x0101;
        public static int HP44_PID = 0x0102;

        public string incoming;
        public int incoming_count = 0;

        public char[] incoming_char = new char[5000];
        public char[] incoming_char2 = new char[5000];

        public static char BACKSLASH = '\\';

        /// <summary>
        /// In list mode Find_HID_Printers fills this from index 0, one entry per device, and
        /// returns the number of entries it wrote.
        /// </summary>
        public static QUAVELOR_HID_PRINTER[] Printer_Table = new QUAVELOR_HID_PRINTER[127];
        public static bool checking_for_data = false;
        public static bool data_available = false;
        #endregion

        #region Public Quavelor functions

        /// <summary>
        /// An HIDDevice must be constructed first, since this goes through quavelor_hid.
        /// </summary>
        public static int Find_HIDs(int sn)
        {
            // The result depends on sn. With -1 it is the number of devices listed. Otherwise it
            // is 1 if the serial matched, -1 if some device was seen but none matched, and 0 if no
            // device passed both vendor checks.
            return quavelor_hid.Find_HID_Printers(sn);
        }

        public static int HID_Status()
        {
            return get_HID_Status();
        }

        #endregion

        #region HID Private functions

        #region Private Find the Serial Number of the device

        /// <summary>
        /// Reads from myUSB.HidHandle, so it only gives a useful result right after
        /// Find_HID_Printers has opened a device on that handle.
        /// </summary>
        public string get_serial_number()
        {
            string sn = "";
            bool status;

            byte[] read_buffer = new byte[128];

            status = myUSB.CT_HidD_GetSerialNumberString(myUSB.HidHandle, ref read_buffer[0], 128);

            if (status)
            {
                // When the first two bytes are 9 and 4, a fixed ten-digit string of zeros is
                // returned, which Convert.ToInt32 turns into serial 0.
                if ((read_buffer[0] == 9) && (read_buffer[1] == 4))
                {
                    sn = "0000000000";
                }
                else
                {
                    // The whole 128-byte buffer is decoded as UTF-16, so any unused trailing bytes
                    // become '\0' characters in the string.
                    sn = System.Text.Encoding.Unicode.GetString(read_buffer);
                }
            }
            else
            {
                // On failure the caller's Convert.ToInt32 sees -1.
                sn = "-1";
            }

            return sn;
        }
        #endregion

        #region Private Methods - Check to see if printer is on and functional

        /// <summary>
        /// Returns byte 1 of the input report, from 0 to 255, or -1 when the request fails.
        /// Is_Printer_Online treats only -1 as offline. This reads on HidWriteHandle, which is only
        /// set once Find_HID_Printers has matched a serial number or connectDevice has opened a
        /// device.
        /// </summary>
        public static int get_HID_Status()
        {
            bool status;

            byte[] read_buffer = new byte[128];

            int hid_status = -1;

            status = USBQuavelor.HidD_GetInputReport(myUSB.HidWriteHandle, ref read_buffer[0], 128);

            if (status)
            {
                // Byte 0 of the report is not returned. Only byte 1 is used as the status.
                hid_status = read_buffer[1];
            }

            return hid_status;
        }
        #endregion

        #region Private Methods - Write data out to the printer

        public static void write_HID(string command)
        {
            // Encoding.ASCII replaces characters above 127 with '?', so the printer receives one
            // byte per character.
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(command);

            quavelor_hid.writeData(buffer);
        }

        public static void write_HIDb(byte[] byte_array)
        {
            quavelor_hid.writeData(byte_array);
        }
        #endregion

        #region Private Methods - Read Data in from the printer

        public static string read_HID()
        {
            string response = "";
            byte[] buffer;
            string ret_val = "";
            // This first count, taken without the lock, is only a quick check for an empty buffer.
            // The count is taken again inside the lock because the reader thread may add reports
            // in between.
            int buffer_count = USBDevice.usbBuffer.Count;
            int i;

            byte[] filtered_buffer;

            if (buffer_count > 0)
            {
                lock (USBDevice.usbBuffer.SyncRoot)
                {
                    buffer_count = USBDevice.usbBuffer.Count;

                    for (i = 0; i < buffer_count; i++)
                    {
                        buffer = (byte[])USBDevice.usbBuffer[i];
                        ret_val += System.Text.Encoding.ASCII.GetString(buffer);
                    }

                    // The copy and the Clear happen under the same lock that readData takes, so no
                    // report can arrive between them and be lost.
                    USBDevice.usbBuffer.Clear();
                }

                int j = 0;
                filtered_buffer = new byte[ret_val.Length];

                // Each report is 33 bytes and is padded with zeros, so every NUL is dropped here.
                // For example, a report of 0, 'O', 'K' followed by 30 zeros yields "OK".
                for (i = 0; i < ret_val.Length; i++)
                {
                    if (ret_val[i] != 0)
                    {
                        filtered_buffer[j] = (byte)ret_val[i];
                        j++;
                    }
                }

                response = System.Text.Encoding.ASCII.GetString(filtered_buffer, 0, j);
            }

            return response;
        }
        #endregion

        #endregion

        #region Output reports sent to the printer

        internal abstract class HostReport
        {
            protected abstract bool ProtectedWrite(int deviceHandle, byte[] reportBuffer);

            /// <summary>
            /// Any exception thrown by the derived write is swallowed and reported as false, which
            /// makes writeData stop sending.
            /// </summary>
            internal bool Write(byte[] reportBuffer, int deviceHandle)
            {
                bool status = false;
                //
                //      Call the method that attempts to send an output report in the derived class.
                //

                try
                {
                    status = ProtectedWrite(deviceHandle, reportBuffer);
                }
                catch (System.Exception)
                {
                }

                return status;
            }
        }

        // ****************************************************************
        //							OutputReport
        // Sends an output report to the device.
        // Report data is located in the outputReportBuffer[] array
        // ****************************************************************
        internal class OutputReport : HostReport
        {
            protected override bool ProtectedWrite(int hidHandle, byte[] outputReportBuffer)
            {
                int bytesWritten = 0;
                int result;

                bool success = false;

                try
                {
                    // Passing the first element by ref hands the native call the start of the
                    // array, and the length is given explicitly.
                    result = USBQuavelor.WriteFile(hidHandle, ref outputReportBuffer[0], outputReportBuffer.Length,
                                               ref bytesWritten, 0);

                    success = (result != 0);
                }
                catch (System.Exception)
                {
                }

                return success;
            }
        }
        #endregion

        #region Public members

        #region GetItemsUsb

        /// <summary>
        /// Handle, SerialNumber and ProductID are copied from myUSB in list mode of
        /// Find_HID_Printers.
        /// </summary>
        public struct QUAVELOR_HID_PRINTER
        {
            public int Handle;
            public int SerialNumber;
            public int ProductID;
        }

        #region Private members
        /// <summary>
        /// This single instance is shared by every HIDDevice, so the handles, the enumeration state
        /// and DevicePathName it holds are common to all of them.
        /// </summary>
        private static USBQuavelor myUSB = new USBQuavelor();
        #endregion

        /// <summary>
        /// The match in searchDevice uses vendorID, so setDeviceData must be called first. A null
        /// vendorID makes string.IndexOf throw.
        /// </summary>
        public bool connectDevice()
        {
            searchDevice();

            return getConnectionState();
        }

        private int Find_HID_Printers(int sn_flag)
        {
            bool done = false;
            deviceIndex = 0;
            devicePath = string.Empty;

            string serial_number;
            bool status;
            int file_result = -1;

            uint devIndex = 0;
            uint requiredSize = 0;
            uint devicePathSize = 0;

            int ptr = 0;

            // Enumeration state is rebuilt on each call, so the loop below always starts from
            // interface 0.
            myUSB.CT_HidGuid();
            myUSB.CT_SetupDiGetClassDevs();
            USBQuavelor.security.lpSecurityDescriptor = 0;
            USBQuavelor.security.bInheritHandle = System.Convert.ToInt32(true);            // allow the handle to be inherited
            USBQuavelor.security.nLength = System.Runtime.InteropServices.Marshal.SizeOf(USBQuavelor.security);
            myUSB.hDevInfo = (int)System.Runtime.InteropServices.Marshal.PtrToStructure(myUSB.phDevInfo, typeof(int));

            do
            {
                status = myUSB.CT_SetupDiEnumDeviceInterfaces(devIndex);

                if (status == false)
                    done = true;
                else
                {
                    // The first call sets devicePathSize, which is then handed to the second call
                    // as requiredSize. After that second call the path is read from
                    // DevicePathName.
                    status = myUSB.CT_SetupDiGetDeviceInterfaceDetail(ref devicePathSize, 0);

                    requiredSize = devicePathSize;

                    status = myUSB.CT_SetupDiGetDeviceInterfaceDetailx(ref devicePathSize, requiredSize);

                    string value = "vid_0a43";

                    // The text must be found past index 0, and the comparison is case-sensitive,
                    // so only the lower-case form matches.
                    if (myUSB.DevicePathName.IndexOf(value) > 0)
                    {
                        deviceIndex = devIndex;
                        devicePath = myUSB.DevicePathName;
                        // The detail calls are repeated for the matched index with both sizes
                        // reset before devicePath is opened.
                        myUSB.CT_SetupDiEnumDeviceInterfaces(deviceIndex);
                        requiredSize = 0;
                        devicePathSize = 0;
                        status = myUSB.CT_SetupDiGetDeviceInterfaceDetail(ref devicePathSize, requiredSize);
                        status = myUSB.CT_SetupDiGetDeviceInterfaceDetailx(ref devicePathSize, requiredSize);

                        file_result = myUSB.CT_CreateFile(devicePath);

                        if (file_result != 0)
                        {
                            myUSB.CT_HidD_GetAttributes(myUSB.HidHandle);

                            // This is a second vendor check, on the device attributes rather than
                            // the path text.
                            if (myUSB.myHIDD_ATTRIBUTES.VendorID == QUAVELOR_VID)
                            {
                                serial_number = get_serial_number();

                                // A serial that is not numeric makes Convert.ToInt32 throw, and
                                // the exception leaves this method.
                                int sn = System.Convert.ToInt32(serial_number);

                                // In list mode each handle is closed and reset to
                                // INVALID_HANDLE_VALUE at once, so the next device can be opened
                                // and Dispose does not close it again.
                                if (sn_flag == -1)
                                {
                                    Printer_Table[ptr].Handle = myUSB.HidHandle;
                                    Printer_Table[ptr].SerialNumber = sn;
                                    Printer_Table[ptr].ProductID = myUSB.myHIDD_ATTRIBUTES.ProductID;
                                    ptr++;

                                    myUSB.CT_CloseHandle(myUSB.HidHandle);
                                    myUSB.HidHandle = USBQuavelor.INVALID_HANDLE_VALUE;
                                }
                                else if (sn == sn_flag)
                                {
                                    done = true;
                                    ptr = 1;

                                    // The first handle becomes the write handle. The second
                                    // CreateFile below opens a separate handle for reading.
                                    myUSB.HidWriteHandle = myUSB.HidHandle;

                                    file_result = myUSB.CT_CreateFile(devicePath);

                                    if (file_result == 1)
                                    {
                                        myUSB.HidReadHandle = myUSB.HidHandle;
                                        // HidHandle is reset so that Dispose does not close the
                                        // read handle a second time through it.
                                        myUSB.HidHandle = USBQuavelor.INVALID_HANDLE_VALUE;

                                        // readData passes myUSB.HIDOverlapped to ReadFile, so this
                                        // has to run before the thread starts.
                                        myUSB.prepareforoverlappedtransfer();

                                        setConnectionState(true);

                                        dataReadingThread = new Thread(new ThreadStart(readData));
                                        // As a background thread it does not keep the process
                                        // alive when the application exits.
                                        dataReadingThread.IsBackground = true;
                                        dataReadingThread.Start();
                                    }
                                }
                                else
                                {
                                    myUSB.CT_CloseHandle(myUSB.HidHandle);
                                    myUSB.HidHandle = USBQuavelor.INVALID_HANDLE_VALUE;
                                    // The loop goes on after a mismatch, so a matching device
                                    // found later still sets ptr to 1.
                                    ptr = -1;
                                }
                            }
                        }
                    }

                    devIndex++;
                }
            } while (!done);

            return ptr;
        }

        /// <summary>
        /// Unlike Find_HID_Printers, this stops at the first path containing vendorID, sets only
        /// the write handle and starts no reader. The connection state becomes true once a path
        /// matches, whatever CT_CreateFile returns.
        /// </summary>
        private bool searchDevice()
        {
            bool deviceFound = false;
            deviceIndex = 0;
            devicePath = string.Empty;

            myUSB.CT_HidGuid();
            myUSB.CT_SetupDiGetClassDevs();

            bool Done = false;
            uint devIndex = 0;
            uint requiredSize = 0;
            uint devicePathSize = 0;

            while (!Done)
            {
                Done = !myUSB.CT_SetupDiEnumDeviceInterfaces(devIndex);

                if (Done)
                    break;

                myUSB.CT_SetupDiGetDeviceInterfaceDetail(ref devicePathSize, 0);
                requiredSize = devicePathSize;
                myUSB.CT_SetupDiGetDeviceInterfaceDetailx(ref devicePathSize, requiredSize);

                string fullVendorString = this.vendorID;

                if (myUSB.DevicePathName.IndexOf(fullVendorString) > 0)
                {
                    this.deviceIndex = devIndex;
                    this.devicePath = myUSB.DevicePathName;
                    deviceFound = true;

                    myUSB.CT_SetupDiEnumDeviceInterfaces(deviceIndex);
                    requiredSize = 0;
                    devicePathSize = 0;
                    myUSB.CT_SetupDiGetDeviceInterfaceDetail(ref devicePathSize, requiredSize);
                    myUSB.CT_SetupDiGetDeviceInterfaceDetailx(ref devicePathSize, requiredSize);

                    myUSB.CT_CreateFile(devicePath);
                    myUSB.HidWriteHandle = myUSB.HidHandle;

                    break;
                }
                devIndex++;
            }

            setConnectionState(deviceFound);


            return getConnectionState();
        }
        #endregion

        #region Public HID Methods

        private uint deviceIndex;
        private bool connectionState;

        private string vendorID;
        private string productID;

        private string devicePath;

        /// <summary>
        /// Each new instance replaces quavelor_hid, so the static methods always use the most
        /// recently constructed one.
        /// </summary>
        public HIDDevice()
        {
            quavelor_hid = this;
        }

        /// <summary>
        /// Counts the interfaces whose path contains vendorID without opening any of them. It also
        /// clears deviceIndex and devicePath.
        /// </summary>
        public int getDevice()
        {
            deviceIndex = 0;
            devicePath = string.Empty;

            myUSB.CT_HidGuid();
            myUSB.CT_SetupDiGetClassDevs();

            bool Done = false;
            uint devIndex = 0;
            uint requiredSize = 0;
            uint devicePathSize = 0;
            int numDevices = 0;

            while (!Done)
            {
                Done = !myUSB.CT_SetupDiEnumDeviceInterfaces(devIndex);

                if (Done)
                    break;

                myUSB.CT_SetupDiGetDeviceInterfaceDetail(ref devicePathSize, 0);
                requiredSize = devicePathSize;
                myUSB.CT_SetupDiGetDeviceInterfaceDetailx(ref devicePathSize, requiredSize);

                string fullVendorString = this.vendorID;


                if (myUSB.DevicePathName.IndexOf(fullVendorString) > 0)
                {
                    numDevices++;
                }
                devIndex++;
            }

            return numDevices;
        }

        // ****************************************************************
        //							writeData
        // Sends an output report to the device.
        // ****************************************************************
        public bool writeData(byte[] bDataToWrite)
        {
            bool status = false;

            // Nothing is sent unless the connection state is set, either by Find_HID_Printers on a
            // serial match or by searchDevice.
            if (getConnectionState())
            {
                try
                {
                    #region OutputReport

                    // Byte 0 of each report is 0 and bytes 1 to 32 carry data. For example, 70
                    // bytes go out as three reports holding 32, 32 and 6 bytes, the last padded
                    // with 26 zeros. An empty array sends nothing and returns false.
                    int reportLength = 33;
                    int reportLocation_Src = 0;

                    while (reportLocation_Src < bDataToWrite.Length)
                    {
                        byte[] outputReportBuffer = new byte[reportLength];

                        outputReportBuffer[0] = 0;

                        int reportLocation_Dest;

                        for (reportLocation_Dest = 1; reportLocation_Dest < outputReportBuffer.Length; reportLocation_Dest++)
                        {
                            //check if data remains
                            if (reportLocation_Src < bDataToWrite.Length)
                            {
                                outputReportBuffer[reportLocation_Dest] = bDataToWrite[reportLocation_Src];

                                reportLocation_Src++;
                            }
                            else
                            {
                                outputReportBuffer[reportLocation_Dest] = 0;
                            }
                        }

                        OutputReport outReport = new OutputReport();
                        // Reports go to HidWriteHandle. A failed report stops the rest, but
                        // reports already written are not undone.
                        status = outReport.Write(outputReportBuffer, myUSB.HidWriteHandle);

                        if (!status)
                            break;

                    }

                    #endregion
                }
                catch (System.AccessViolationException)
                {
                    status = false;
                }
            }
            else
            {
                status = false;
            }

            return status;
        }

        public static bool Is_Printer_Online()
        {
            int printer_status;
            bool ret_val = true;

            // Any status from 0 to 255 counts as online. Only a failed input-report request gives
            // -1.
            printer_status = HID_Status();

            if (printer_status == -1)
            {
                ret_val = false;
            }

            return ret_val;
        }

        /// <summary>
        /// vID is looked for as text inside device paths by searchDevice, getDevice and getDevices.
        /// pID is stored and only returned by getProductID.
        /// </summary>
        public void setDeviceData(string vID, string pID)
        {
            this.vendorID = vID;
            this.productID = pID;
        }

        public string getVendorID()
        {
            return this.vendorID;
        }

        public string getProductID()
        {
            return this.productID;
        }

        public void setConnectionState(bool state)
        {
            this.connectionState = state;
        }

        public bool getConnectionState()
        {
            return this.connectionState;
        }

        /// <summary>
        /// Returns the full path of each interface whose path contains vendorID, in enumeration
        /// order. Like getDevice, it clears deviceIndex and devicePath.
        /// </summary>
        public List<string> getDevices()
        {
            List<string> devicePathName = new List<string>();
            deviceIndex = 0;
            devicePath = string.Empty;

            myUSB.CT_HidGuid();
            myUSB.CT_SetupDiGetClassDevs();

            bool Done = false;
            uint devIndex = 0;
            uint requiredSize = 0;
            uint devicePathSize = 0;

            while (!Done)
            {
                Done = !myUSB.CT_SetupDiEnumDeviceInterfaces(devIndex);

                if (Done)
                    break;

                myUSB.CT_SetupDiGetDeviceInterfaceDetail(ref devicePathSize, 0);
                requiredSize = devicePathSize;
                myUSB.CT_SetupDiGetDeviceInterfaceDetailx(ref devicePathSize, requiredSize);

                string fullVendorString = this.vendorID;


                if (myUSB.DevicePathName.IndexOf(fullVendorString) > 0)
                {
                    devicePathName.Add(myUSB.DevicePathName);
                }
                devIndex++;
            }

            return devicePathName;
        }

        public string getDevicePath()
        {
            return devicePath;
        }
        #endregion
        #endregion

        #region IDisposable Members

        private bool disposed = false;

        /// <summary>
        /// SuppressFinalize is called even though no finalizer is declared here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The handles belong to the shared myUSB, so disposing any one instance closes them for
        /// all. A handle of -1 is skipped, and so is HidHandle when it is also the write handle. The
        /// disposed flag only stops a second dispose of this same instance.
        /// </summary>
        protected void Dispose(bool disposeManagedResources)
        {
            if (!this.disposed)
            {
                if (myUSB.HidHandle != USBQuavelor.INVALID_HANDLE_VALUE && myUSB.HidHandle != myUSB.HidWriteHandle)
                    myUSB.CT_CloseHandle(myUSB.HidHandle);
                if (myUSB.HidReadHandle != USBQuavelor.INVALID_HANDLE_VALUE)
                    myUSB.CT_CloseHandle(myUSB.HidReadHandle);
                if (myUSB.HidWriteHandle != USBQuavelor.INVALID_HANDLE_VALUE)
                    myUSB.CT_CloseHandle(myUSB.HidWriteHandle);
                if (myUSB.hDevInfo != USBQuavelor.INVALID_HANDLE_VALUE)
                    myUSB.CT_SetupDiDestroyDeviceInfoList();

                this.disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Started only by Find_HID_Printers on a serial match, after the read handle and the
        /// overlapped structure are ready.
        /// </summary>
        protected Thread dataReadingThread;

        /// <summary>
        /// Runs on dataReadingThread and adds each input report read on the read handle to
        /// USBDevice.usbBuffer, until a read fails because the handle was closed or the device is
        /// gone.
        /// </summary>
        private void readData()
        {
            // The handle is copied once, so the loop keeps reading the handle it started with even
            // if myUSB.HidReadHandle changes later.
            int readHandle = myUSB.HidReadHandle;
            int bytesRead = 0;
            byte[] report = new byte[33];

            while (USBQuavelor.ReadFile(readHandle, ref report[0], report.Length, ref bytesRead, ref myUSB.HIDOverlapped) != 0)
            {
                lock (USBDevice.usbBuffer.SyncRoot)
                {
                    USBDevice.usbBuffer.Add(report);
                }

                // A fresh array is needed each time because usbBuffer keeps a reference to the one
                // just added. Reusing it would overwrite reports still waiting to be read.
                report = new byte[33];
            }
        }

        /// <summary>
        /// Set by every constructor and used by Find_HIDs, write_HID and write_HIDb. It stays null
        /// until an HIDDevice has been constructed.
        /// </summary>
        public static HIDDevice quavelor_hid;

        public int byteCount;
    }
}
