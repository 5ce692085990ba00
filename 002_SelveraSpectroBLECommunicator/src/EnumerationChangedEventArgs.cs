/*
 * Event data for a discovery change; the constructor copies the device sequence into an array, so
 * handlers get a fixed snapshot along with the enumerating flag.
 */
using System;
using System.Linq;
using Windows.Devices.Enumeration;

namespace Selvera.Spectro.BLECommunicator
{
    public class EnumerationChangedEventArgs : EventArgs
    {
        public DeviceInfo[] Devices { get; private set; }
        public bool IsEnumerating { get; private set;}
        public EnumerationChangedEventArgs(System.Collections.Generic.IEnumerable<DeviceInfo> devices, bool enumerating)
        {
            Devices = devices.ToArray();
            IsEnumerating = enumerating;
        }
    }
}
