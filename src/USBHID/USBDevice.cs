using System;
using USBHIDDRIVER.List;

namespace USBHID
{
    /// <summary>
    /// Holds the input reports (byte[]) read from the printer until HIDDevice.read_HID drains
    /// them. Writers and readers lock its SyncRoot.
    /// </summary>
    public class USBDevice
    {
        public static ListWithEvent usbBuffer = new ListWithEvent();
    }
}
