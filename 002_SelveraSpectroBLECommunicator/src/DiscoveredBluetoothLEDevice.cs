/*
 * Wraps one DeviceInformation and derives from its property bag a smoothed signal strength, the
 * last-seen time in UTC and whether the device can be connected. The constructor and every Update
 * re-read these properties, so each watcher update adds one signal sample. Two wrappers are equal
 * through IEquatable when their device ids match, and RSSIComparer orders devices by signal
 * strength.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Enumeration;

namespace Selvera.Spectro.BLECommunicator
{
    class DiscoveredBluetoothLEDevice : IEquatable<DiscoveredBluetoothLEDevice>
    {
        internal DeviceInformation DeviceInfo { get; private set; }
        public bool IsConnectable { get; private set; }

        int rssi;
        internal int RSSI
        {
            get
            {
                return rssi;
            }
            private set
            {
                // Keeps at most the ten newest samples and stores their rounded mean; samples -60
                // and -61 average -60.5, which Math.Round rounds to the even -60.
                if (RssiValue.Count >= 10)
                    RssiValue.Dequeue();
                RssiValue.Enqueue(value);
                rssi = (int)Math.Round(RssiValue.Average(), 0);
            }
        }

        public DateTime LastSeenTime { get; private set; }

        /// <summary>
        /// Field initialisers run before the constructor body, so the queue already exists when
        /// UpdateParams first sets RSSI.
        /// </summary>
        Queue<int> RssiValue = new Queue<int>(10);

        internal DiscoveredBluetoothLEDevice(DeviceInformation deviceInfo)
        {
            this.DeviceInfo = deviceInfo;
            UpdateParams();
        }

        /// <summary>
        /// Each value changes only when its property is present and non-null, and otherwise keeps
        /// its previous value; IsConnectable is recomputed every time and is true if either the
        /// connectable or the connected flag is set.
        /// </summary>
        private void UpdateParams()
        {
            // See https://msdn.microsoft.com/library/windows/desktop/dn986863.aspx#property_system
            // https://msdn.microsoft.com/library/windows/desktop/dn986863.aspx#property_aep
            // Update LastSeenTime
            if (this.DeviceInfo.Properties.ContainsKey("System.Devices.Aep.Bluetooth.LastSeenTime") && this.DeviceInfo.Properties["System.Devices.Aep.Bluetooth.LastSeenTime"] != null)
                LastSeenTime = ((DateTimeOffset)this.DeviceInfo.Properties["System.Devices.Aep.Bluetooth.LastSeenTime"]).UtcDateTime;
            // Update signal rssi
            if (this.DeviceInfo.Properties.ContainsKey("System.Devices.Aep.SignalStrength") && this.DeviceInfo.Properties["System.Devices.Aep.SignalStrength"] != null)
                RSSI = (Int32)this.DeviceInfo.Properties["System.Devices.Aep.SignalStrength"];
            // Update wether we can connect to it
            IsConnectable = 
                ((this.DeviceInfo.Properties.Keys.Contains("System.Devices.Aep.Bluetooth.Le.IsConnectable") && (bool?)this.DeviceInfo.Properties["System.Devices.Aep.Bluetooth.Le.IsConnectable"] == true) ||
                (this.DeviceInfo.Properties.Keys.Contains("System.Devices.Aep.IsConnected") && (bool?)this.DeviceInfo.Properties["System.Devices.Aep.IsConnected"] == true));
        }

        #region Equality Members
        bool IEquatable<DiscoveredBluetoothLEDevice>.Equals(DiscoveredBluetoothLEDevice other)
        {
            if (other == null)
                return false;

            if (this.DeviceInfo.Id == other.DeviceInfo.Id)
                return true;


            return false;
        }

        public void Update(DeviceInformationUpdate deviceUpdate)
        {
            this.DeviceInfo.Update(deviceUpdate);
            UpdateParams();
        }

        #endregion

        internal class RSSIComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                DiscoveredBluetoothLEDevice obdx = x as DiscoveredBluetoothLEDevice;
                DiscoveredBluetoothLEDevice obdy = y as DiscoveredBluetoothLEDevice;
                if (obdx == null || obdy == null)
                    throw new InvalidOperationException("Compared objects are not ObservableBluetoothLEDevice");

                // A higher RSSI sorts first and 0, meaning no reading, sorts last: x=-50, y=-70
                // gives -1, and x=0, y=-70 gives 1.
                if (obdx.RSSI == obdy.RSSI)
                    return 0;
                else if (obdy.RSSI == 0)
                    return -1;
                else if (obdx.RSSI < obdy.RSSI || obdx.rssi == 0)
                    return 1;
                else
                    return -1;
            }
        }
    }
}
