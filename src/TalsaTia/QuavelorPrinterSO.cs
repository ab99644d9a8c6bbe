using System;

namespace TalsaTia
{
    /// <summary>
    /// The device list that PortAccess.read_prop_file fills from QuavelorSO.txt, one record per
    /// line, sized like HIDDevice.Printer_Table.
    /// </summary>
    public class QuavelorPrinterSO
    {
        public struct QUAVELOR_FILE_ENTRY
        {
            public string PortName;
            public string BaudRate;
            public string LogicalName;
            public bool DefaultDevice;
        }

        public static QUAVELOR_FILE_ENTRY[] File_Table = new QUAVELOR_FILE_ENTRY[127];
    }
}
