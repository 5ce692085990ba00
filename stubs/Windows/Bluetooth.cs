/*
 * Stand-in for Windows.Devices.Bluetooth: the adapter, and a Bluetooth LE device object for one of
 * the stand-in's peripherals. The link comes up when its GATT services are asked for, and goes
 * down when the device is released or the radio drops it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public enum BluetoothCacheMode { Cached, Uncached }

    public class BluetoothAdapter
    {
        public bool IsLowEnergySupported { get { return true; } }

        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
        {
            return new CompletedOperation<BluetoothAdapter>(new BluetoothAdapter());
        }
    }

    public class BluetoothLEDevice : IDisposable
    {
        readonly Peripheral peripheral;
        readonly GattDeviceService service;

        BluetoothLEDevice(Peripheral peripheral)
        {
            this.peripheral = peripheral;
            DeviceInformation = new DeviceInformation(peripheral, peripheral.Properties());
            service = new GattDeviceService(this, peripheral);
        }

        public DeviceInformation DeviceInformation { get; private set; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public event TypedEventHandler<BluetoothLEDevice, object> GattServicesChanged;

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return "System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#" + (pairingState ? "True" : "False");
        }

        /// <summary>
        /// Gives null for an id that is not in range.
        /// </summary>
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            var peripheral = Peripherals.Find(deviceId);
            return new CompletedOperation<BluetoothLEDevice>(peripheral == null ? null : new BluetoothLEDevice(peripheral));
        }

        /// <summary>
        /// Brings the link up when the peripheral is in range and connectable; else Unreachable.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            lock (Peripherals.Sync)
            {
                if (ConnectionStatus != BluetoothConnectionStatus.Connected && Peripherals.InRange.Contains(peripheral) && peripheral.Connectable == true)
                {
                    ConnectionStatus = BluetoothConnectionStatus.Connected;
                    service.Session.SessionStatus = GattSessionStatus.Active;
                    peripheral.Links.Add(this);
                }
            }
            var result = ConnectionStatus == BluetoothConnectionStatus.Connected
                ? new GattDeviceServicesResult { Status = GattCommunicationStatus.Success, Services = new List<GattDeviceService> { service } }
                : new GattDeviceServicesResult { Status = GattCommunicationStatus.Unreachable, Services = new List<GattDeviceService>() };
            return new CompletedOperation<GattDeviceServicesResult>(result);
        }

        public void Dispose()
        {
            Disconnect(GattSessionStatus.Closed);
        }

        /// <summary>
        /// The radio lost the link: the session is Lost, and GattServicesChanged is raised on
        /// another thread.
        /// </summary>
        internal void DropLink()
        {
            Disconnect(GattSessionStatus.Lost);
            Task.Run(() => GattServicesChanged?.Invoke(this, null));
        }

        void Disconnect(GattSessionStatus sessionStatus)
        {
            lock (Peripherals.Sync)
            {
                ConnectionStatus = BluetoothConnectionStatus.Disconnected;
                service.Session.SessionStatus = sessionStatus;
                peripheral.Links.Remove(this);
            }
        }
    }
}
