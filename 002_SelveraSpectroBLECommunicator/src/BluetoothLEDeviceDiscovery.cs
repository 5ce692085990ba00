/*
 * Tracks nearby unpaired BLE devices whose display names begin with "_DC_" through a Windows
 * DeviceWatcher and reports them to the host through EnumerationChanged. The Added, Updated and
 * Removed callbacks may run concurrently and share two lists under one async lock: connectable
 * devices go to BluetoothLEDevices, and the rest wait in unusedDevices until an update may promote
 * them. Each event carries a snapshot of Devices, the filtered, name-sorted view of the main list,
 * with IsEnumerating false once the watcher has stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Specialized;
using Windows.Devices.Enumeration;

namespace Selvera.Spectro.BLECommunicator
{
    public class BluetoothLEDeviceDiscovery
    {
        /// <summary>
        /// A single-slot SemaphoreSlim acts as the lock because the handlers await while holding
        /// it, which a lock statement forbids; it is not reentrant, so code holding it must not
        /// call AddDeviceToList.
        /// </summary>
        SemaphoreSlim BluetoothLEDevicesLock = new SemaphoreSlim(1);
        SortedObservableCollection<DiscoveredBluetoothLEDevice> BluetoothLEDevices { get; set; }

        /// <summary>
        /// Devices the watcher reported that were not connectable at the time; they are kept so
        /// that a later update can move them into BluetoothLEDevices.
        /// </summary>
        List<DeviceInformation> unusedDevices;

        // discover nearby  BTLE devices which are visible in windows 10 and match filter
        // https://msdn.microsoft.com/windows/uwp/devices-sensors/aep-service-class-ids

        internal static string BTLEDeviceWatcherAQSString =  Windows.Devices.Bluetooth.BluetoothLEDevice.GetDeviceSelectorFromPairingState(false) +
            " AND System.ItemNameDisplay:~<\"_DC_\"";
        
        DeviceWatcher deviceWatcher;
        /// <summary>
        /// A case-insensitive substring matched against names in Devices; an empty string lets
        /// every named device through.
        /// </summary>
        private readonly string filter;

        internal BluetoothLEDeviceDiscovery()
        {
        }

        public BluetoothLEDeviceDiscovery(string filter)
        {
            this.filter = filter;
            BluetoothLEDevices = new SortedObservableCollection<DiscoveredBluetoothLEDevice>(new DiscoveredBluetoothLEDevice.RSSIComparer());
            BluetoothLEDevices.CollectionChanged += BluetoothLEDevices_CollectionChanged;
            unusedDevices = new List<DeviceInformation>();

            // The properties that DiscoveredBluetoothLEDevice reads.
            string[] requestedProperties = { "System.Devices.Aep.Bluetooth.LastSeenTime", "System.Devices.Aep.SignalStrength", "System.Devices.Aep.Bluetooth.Le.IsConnectable", "System.Devices.Aep.IsConnected" };
            deviceWatcher = DeviceInformation.CreateWatcher(BTLEDeviceWatcherAQSString, requestedProperties, DeviceInformationKind.AssociationEndpoint);
            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Removed += DeviceWatcher_Removed;
            deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
            deviceWatcher.Stopped += DeviceWatcher_Stopped;
        }

        /// <summary>
        /// Starts with an empty handler so that it can be raised without a null check.
        /// </summary>
        public event EventHandler<EnumerationChangedEventArgs> EnumerationChanged = (s, e) => { };

    
        public bool IsEnumerating { get { return deviceWatcher.Status == DeviceWatcherStatus.Started; } }

        public IEnumerable<DeviceInfo> Devices
        {
            get
            {
                // Lazy, so it re-reads BluetoothLEDevices on every enumeration; names are trimmed,
                // stripped of "_DC_" by DeviceInfo, dropped when empty and upper-cased for
                // matching, so filter "abc" matches "xABCy".
                return
                   from d in BluetoothLEDevices
                   let i = new DeviceInfo(d.DeviceInfo.Name.Trim(), d.DeviceInfo.Id, d.RSSI)
                   where i.Name.Length > 0
                   where filter.Length > 0 ? i.Name.Trim().ToUpper().Contains(filter.ToUpper()) : true
                   orderby i.Name
                   select i;
            }
        }

        public void StartEnumeration()
        {
            if (deviceWatcher.Status != DeviceWatcherStatus.Started)
            {
                // Both lists are cleared so that a restart reports only devices seen by the new
                // run.
                BluetoothLEDevices.Clear();
                unusedDevices.Clear();
                deviceWatcher.Start();
            }
        }
        public void StopEnumeration()
        {
            if (deviceWatcher.Status != DeviceWatcherStatus.Stopped)
            {
                deviceWatcher.Stop();
            }
        }

        private void DeviceWatcher_Stopped(DeviceWatcher sender, object args)
        {
            // Checking the sender ignores callbacks from any watcher that is no longer the current
            // one.
            if (sender == deviceWatcher)
            {
                // Under the lock, as in BluetoothLEDevices_CollectionChanged, so a late Added or
                // Removed callback can't change the list while the snapshot is taken.
                BluetoothLEDevicesLock.Wait();
                try
                {
                    EnumerationChanged(this, new EnumerationChangedEventArgs(Devices, false));
                }
                finally
                {
                    BluetoothLEDevicesLock.Release();
                }
            }
        }
        /// <summary>
        /// Runs when the first enumeration pass ends; stopping here leads to the Stopped callback
        /// and the final report.
        /// </summary>
        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object args)
        {
            if (sender == deviceWatcher)
            {
                // WORKAROUND: this will stop the watcher in eternity! so we need a new one!
                this.StopEnumeration();
            }
        }
        private async void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            try
            {
                if (sender == deviceWatcher)
                {
                    try
                    {
                        await BluetoothLEDevicesLock.WaitAsync().ConfigureAwait(false);
                        
                        // Find the corresponding updated DeviceInformation in the collection and remove it
                        DiscoveredBluetoothLEDevice bluetoothLeDevice = BluetoothLEDevices.FirstOrDefault(device => device.DeviceInfo.Id == deviceInfoUpdate.Id);
                        // unusedDevices is searched only when the id is not in the main list; an
                        // unknown id changes nothing.
                        if (bluetoothLeDevice != null)
                        {
                            BluetoothLEDevices.Remove(bluetoothLeDevice);
                        }
                        else
                        {
                            // Find the corresponding updated DeviceInformation in unusedDevices collection and remove it 
                            var temp = unusedDevices.FirstOrDefault(device => device.Id == deviceInfoUpdate.Id);
                            if(temp != null)
                                unusedDevices.Remove(temp);
                        }
                    }
                    finally
                    {
                        BluetoothLEDevicesLock.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here because an async void handler has no caller that
                // could observe them.
                Debugger.PrintWithTimeStamp("DeviceWatcher_Removed: " + ex.Message);
            }
        }

        private async void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            DeviceInformation sampleDevice = null;
            // Protect against race condition if the task runs after the app stopped the deviceWatcher.
            bool addNewDI = false;
            try
            {
                if (sender == deviceWatcher)
                {
                    try
                    {
                        await BluetoothLEDevicesLock.WaitAsync().ConfigureAwait(false);
                        // Find the corresponding DeviceInformation in the collection and pass the update object
                        // to the Update method of the existing DeviceInformation. This automatically updates the
                        // object for us.

                        DiscoveredBluetoothLEDevice bluetoothLeDevice = BluetoothLEDevices.FirstOrDefault(device => device.DeviceInfo.Id == deviceInfoUpdate.Id);
                        // Known devices are updated in place, which also adds a new RSSI sample;
                        // returning inside the try still runs the finally, so the lock is
                        // released.
                        if (bluetoothLeDevice != null)
                        {
                            bluetoothLeDevice.Update(deviceInfoUpdate);
                            return;
                        }
                        addNewDI = true;
                    }
                    finally
                    {
                        BluetoothLEDevicesLock.Release();
                    }
                    // add a new devide if not in the list
                    if (addNewDI)
                    {
                        try
                        {
                            // The lock was released and is taken again here because
                            // AddDeviceToList acquires it itself, and the semaphore would block a
                            // second acquire by the same flow.
                            await BluetoothLEDevicesLock.WaitAsync().ConfigureAwait(false);
                            sampleDevice = unusedDevices.FirstOrDefault(device => device.Id == deviceInfoUpdate.Id);
                            if (sampleDevice != null)
                            {
                                unusedDevices.Remove(sampleDevice);
                                // The update is applied before AddDeviceToList re-reads the
                                // properties, so a device that has become connectable moves to the
                                // main list and one that has not goes back to unusedDevices.
                                sampleDevice.Update(deviceInfoUpdate);
                            }
                        }
                        finally
                        {
                            BluetoothLEDevicesLock.Release();
                        }
                        if (sampleDevice != null)
                        {
                            await AddDeviceToList(sampleDevice).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debugger.PrintWithTimeStamp("DeviceWatcher_Updated: " + ex.Message);
            }
        }
        private async void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            try
            {
                if (sender == deviceWatcher)
                {
                    await AddDeviceToList(deviceInfo).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Debugger.PrintWithTimeStamp("DeviceWatcher_Added: " + ex.Message);
            }
        }

        async Task AddDeviceToList(DeviceInformation deviceInfo)
        {
            DiscoveredBluetoothLEDevice dev = new DiscoveredBluetoothLEDevice(deviceInfo);
            try
            {
                await BluetoothLEDevicesLock.WaitAsync().ConfigureAwait(false);
                if (dev.IsConnectable)
                {
                    // only add a new device if it is not already there
                    if (!BluetoothLEDevices.Contains(dev))
                    {
                        BluetoothLEDevices.Add(dev);
                    }
                }
                else
                {
                    // The raw DeviceInformation is kept rather than the wrapper, since that is
                    // what Updated looks up and promotes later.
                    unusedDevices.Add(deviceInfo);
                }
            }
            finally
            {
                BluetoothLEDevicesLock.Release();
            }
        }

        // raise event when ever content of our devicelist is modified
        void BluetoothLEDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // only raise enumchange event when we are enumerating!
            if (deviceWatcher.Status == DeviceWatcherStatus.Started)
            {
                // The change arguments are not read; every add or remove reports the whole
                // filtered list as a new snapshot.
                EnumerationChanged(this, new EnumerationChangedEventArgs(Devices, true));
            }
        }
    }
}
