using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Selvera.Spectro.BLECommunicator;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

// The tests share one stand-in world of peripherals and the entry points' static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selvera.Spectro.BLECommunicator.Tests
{
    /// <summary>
    /// The shipped devices.txt, and helpers that act as a caller or as the world does.
    /// </summary>
    static class World
    {
        internal const string P01 = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-c8:fd:19:0a:41:01";
        internal const string E02 = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-f0:08:d1:6c:12:02";
        internal const string N03 = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-e4:5f:01:3b:a7:03";
        internal const string P04 = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-c8:fd:19:0a:41:04";

        internal static DeviceInfo Device(string id)
        {
            return new DeviceInfo("", id, 0);
        }

        /// <summary>
        /// The next connection status heard, or null when none comes in time.
        /// </summary>
        internal static eDeviceConnectionStatus? Next(BlockingCollection<eDeviceConnectionStatus> statuses, int milliseconds = 5000)
        {
            eDeviceConnectionStatus status;
            return statuses.TryTake(out status, milliseconds) ? status : (eDeviceConnectionStatus?)null;
        }

        /// <summary>
        /// Runs one discovery to its end; act runs once the watcher is running.
        /// </summary>
        internal static DeviceInfo[] Discover(BluetoothLEDeviceDiscovery discovery, Action act = null)
        {
            var done = new ManualResetEventSlim();
            DeviceInfo[] devices = null;
            EventHandler<EnumerationChangedEventArgs> handler = (sender, e) =>
            {
                if (!e.IsEnumerating)
                {
                    devices = e.Devices;
                    done.Set();
                }
            };
            discovery.EnumerationChanged += handler;
            discovery.StartEnumeration();
            act?.Invoke();
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            discovery.EnumerationChanged -= handler;
            Assert.False(discovery.IsEnumerating);
            return devices;
        }

        /// <summary>
        /// Uses a characteristic of a peripheral over a link of its own, as another client would.
        /// </summary>
        internal static T OnCharacteristic<T>(string id, Guid uuid, Func<GattCharacteristic, T> use)
        {
            using (var device = BluetoothLEDevice.FromIdAsync(id).AsTask().Result)
            {
                var service = device.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask().Result.Services.Single();
                return use(service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask().Result.Characteristics.Single(c => c.Uuid == uuid));
            }
        }

        internal static byte[] ReadCharacteristic(string id, Guid uuid)
        {
            return OnCharacteristic(id, uuid, characteristic =>
            {
                byte[] value;
                Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(characteristic.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask().Result.Value, out value);
                return value;
            });
        }
    }
}
