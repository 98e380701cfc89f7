/*
 * Declares callback signatures for device arrival, removal and status changes, and for received
 * data passed as a list of bytes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using UsbHid;
using System.Windows.Threading;

namespace Wasabi
{
    public delegate void UsbSystemGariAdded(UsbHidBaseDevice device);
    public delegate void UsbSystemGariDataReceived(List<byte> data);
    public delegate void UsbSystemGariRemoved(UsbHidBaseDevice device);
    public delegate void UsbSystemGariStatus(UsbHidBaseDevice device, UsbSystem.GariDeviceStatus status);
}
