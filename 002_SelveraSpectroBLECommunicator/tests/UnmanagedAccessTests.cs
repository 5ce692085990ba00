/*
 * Tests UnmanagedAccess and UnmanagedAccessEx through the calls a native program makes:
 * enumeration, copying names and ids into fixed-size slots, opening a connection, writing, reading
 * and reporting link changes. Each callback delegate is kept alive with GC.KeepAlive until the
 * test is done, because the function pointer alone does not keep it from being collected. The Ex
 * tests find devices through FindBLEDevicesEx and read them back with the Ex calls.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Selvera.Spectro.BLECommunicator.UnmanagedAccess;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Xunit;
using static Selvera.Spectro.BLECommunicator.Tests.World;
using Native = Selvera.Spectro.BLECommunicator.UnmanagedAccess.UnmanagedAccess;
using NativeEx = Selvera.Spectro.BLECommunicator.UnmanagedAccess.UnmanagedAccessEx;

namespace Selvera.Spectro.BLECommunicator.Tests
{
    /// <summary>
    /// Calls the entry points as the native program does: callbacks as function pointers, device
    /// slots as the marshaller hands them over.
    /// </summary>
    public class UnmanagedAccessTests
    {
        static EnumeratedDevice[] Slots(int count)
        {
            // 32 and 128 bytes per slot, matching the truncation test below, which expects at most
            // 31 and 127 characters followed by a zero.
            return Enumerable.Range(0, count).Select(i => new EnumeratedDevice { DeviceName = new byte[32], DeviceId = new byte[128] }).ToArray();
        }

        static string Text(byte[] bytes)
        {
            // Reads up to the first zero byte. A slot without a zero would make IndexOf return -1,
            // and GetString would then throw.
            return Encoding.ASCII.GetString(bytes, 0, Array.IndexOf(bytes, (byte)0));
        }

        /// <summary>
        /// Runs UnmanagedAccess's enumeration to its end and gives the last count its callback heard.
        /// </summary>
        static int Enumerate()
        {
            var heard = new BlockingCollection<Tuple<int, bool>>();
            EnumerationChanged callback = (count, isEnumerating) => heard.Add(Tuple.Create(count, isEnumerating));
            Native.StartEnumeration(Marshal.GetFunctionPointerForDelegate(callback));
            Tuple<int, bool> last;
            do
            {
                // Each event must arrive within 5 s. Events with isEnumerating true are passed
                // over until the one that ends the enumeration, whose count is returned.
                Assert.True(heard.TryTake(out last, 5000));
            } while (last.Item2);
            Native.StopEnumeration();
            GC.KeepAlive(callback);
            return last.Item1;
        }

        /// <summary>
        /// FindBLEDevicesEx, then waits until it has stopped its shared discovery, which it leaves
        /// stopping, so that the next call can start it again.
        /// </summary>
        static int FindEx(int expectedNumberOfDevices)
        {
            var found = NativeEx.FindBLEDevicesEx(expectedNumberOfDevices, 5000);
            // Both private fields are looked up by name, so renaming _discovery or deviceWatcher
            // makes GetField return null and these lines throw.
            var discovery = typeof(NativeEx).GetField("_discovery", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var watcher = (DeviceWatcher)typeof(BluetoothLEDeviceDiscovery).GetField("deviceWatcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(discovery);
            Assert.True(SpinWait.SpinUntil(() => watcher.Status == DeviceWatcherStatus.Stopped, 5000));
            return found;
        }

        static EnumeratedDevice Enumerated(string name)
        {
            // The slots are sized by the count the enumeration reported, so every listed device
            // gets one. Single fails unless exactly one device has the name.
            var devices = Slots(Enumerate());
            Native.GetEnumeratedDevices(devices.Length, devices);
            return devices.Single(d => Text(d.DeviceName) == name);
        }

        [Fact]
        public void StartEnumeration_ReportsTheCountAndGivesTheDevicesNamesAndIds()
        {
            Assert.Equal(3, Enumerate());

            var devices = Slots(3);
            // The count is still available after StopEnumeration, and the copy fills the slots in
            // name order.
            Assert.Equal(3, Native.GetEnumeratedDeviceCount());
            Assert.Equal(3, Native.GetEnumeratedDevices(3, devices));
            Assert.Equal(new[] { "SPECTRO-E02", "SPECTRO-N03", "SPECTRO-P01" }, devices.Select(d => Text(d.DeviceName)));
            Assert.Equal(new[] { E02, N03, P01 }, devices.Select(d => Text(d.DeviceId)));
        }

        [Fact]
        public void FindBLEDevicesEx_WaitsForTheExpectedNumberOfDevices()
        {
            const string id = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-e4:5f:01:3b:a7:11";
            // The fourth comes into range while the others are already enumerated.
            using (new Timer(state => Peripherals.BringIntoRange(id + ", _DC_SPECTRO-N11, NORDIC, -50, true, false"), null, 100, Timeout.Infinite))
            {
                try
                {
                    // The timer brings the fourth instrument in 100 ms after the start. FindEx(4)
                    // returning 4 shows that FindBLEDevicesEx kept waiting, for up to 5000 ms,
                    // rather than returning with three.
                    Assert.Equal(4, FindEx(4));

                    var devices = Slots(4);
                    Assert.Equal(4, NativeEx.GetEnumeratedDevicesEx(4, devices));
                    // SPECTRO-N11 sorts between N03 and P01, so the copy follows name order, not
                    // the order of arrival.
                    Assert.Equal(new[] { "SPECTRO-E02", "SPECTRO-N03", "SPECTRO-N11", "SPECTRO-P01" }, devices.Select(d => Text(d.DeviceName)));
                    Assert.Equal(new[] { E02, N03, id, P01 }, devices.Select(d => Text(d.DeviceId)));
                }
                finally
                {
                    Peripherals.TakeAway(id);
                }
            }
        }

        [Fact]
        public void GetEnumeratedDevices_CutNamesAndIdsEndThemWithZero_AndCopyNoMoreThanTheSize()
        {
            // The 12 characters of "BluetoothLE#" plus 130 sevens give a 142-character id, longer
            // than the 127 characters a slot holds before its zero.
            var id = "BluetoothLE#" + new string('7', 130);
            // Without "_DC_", the name has 41 characters and is cut to its first 31,
            // "SPECTRO-Z10-A-NAME-LONGER-THAN-".
            Peripherals.BringIntoRange(id + ", _DC_SPECTRO-Z10-A-NAME-LONGER-THAN-THIRTY-ONE, ESP32C, -50, true, false");
            try
            {
                // Runs both discovery paths, one for each class whose Get call follows.
                Assert.Equal(4, Enumerate());
                Assert.Equal(4, FindEx(4));
                var devices = Slots(4);
                var devicesEx = Slots(4);
                Assert.Equal(4, Native.GetEnumeratedDevices(4, devices));
                Assert.Equal(4, NativeEx.GetEnumeratedDevicesEx(4, devicesEx));
                var fewer = Slots(2);
                var fewerEx = Slots(2);
                // A size of 1 with two slots given: the call returns 1 and leaves the second slot
                // as Slots made it, every byte zero.
                Assert.Equal(1, Native.GetEnumeratedDevices(1, fewer));
                Assert.Equal(1, NativeEx.GetEnumeratedDevicesEx(1, fewerEx));

                // The Z10 instrument sorts last by name, so it sits in slot 3 of both lists.
                foreach (var device in new[] { devices[3], devicesEx[3] })
                {
                    Assert.Equal("SPECTRO-Z10-A-NAME-LONGER-THAN-", Text(device.DeviceName));
                    Assert.Equal(0, device.DeviceName[31]);
                    Assert.Equal(id.Substring(0, 127), Text(device.DeviceId));
                    Assert.Equal(0, device.DeviceId[127]);
                }
                foreach (var slots in new[] { fewer, fewerEx })
                {
                    Assert.Equal("SPECTRO-E02", Text(slots[0].DeviceName));
                    Assert.All(slots[1].DeviceName.Concat(slots[1].DeviceId), b => Assert.Equal(0, b));
                }
            }
            finally
            {
                Peripherals.TakeAway(id);
            }
        }
        static BlockingCollection<eDeviceConnectionStatus> Heard(out ConnectionStatusChanged callback)
        {
            var heard = new BlockingCollection<eDeviceConnectionStatus>();
            // Handed back through out, so the caller holds the delegate itself and can keep it
            // alive with GC.KeepAlive while the native side has its pointer.
            callback = status => heard.Add(status);
            return heard;
        }

        [Fact]
        public void OpenConnection_WritesAndReadsOnAnEnumeratedDevice_AndReportsALostLink()
        {
            // With no connection open, the status is NotAvailable rather than Disconnected, and
            // CloseConnection at the end brings it back to NotAvailable.
            Assert.Equal(eDeviceConnectionStatus.NotAvailable, Native.GetConnectionStatus());
            Assert.False(Native.WriteCommand(1, new byte[] { 1 }));
            var device = Enumerated("SPECTRO-N03");
            ConnectionStatusChanged callback;
            var heard = Heard(out callback);

            Assert.Equal(eDeviceConnectionStatus.Connected, Native.OpenConnection(ref device, Marshal.GetFunctionPointerForDelegate(callback)));
            try
            {
                Assert.True(Native.SetDelayInMilliSeconds(10));
                Assert.True(Native.WriteCommand(5, Encoding.ASCII.GetBytes("HELLO")));
                var reply = new byte[5];
                Assert.True(Native.ReadResponse(5, reply, 2000));
                Assert.Equal("HELLO", Encoding.ASCII.GetString(reply));

                Assert.True(Native.WriteCommand(3, Encoding.ASCII.GetBytes("ABC")));
                var shortReply = new byte[5];
                // Five bytes are asked for, but the echo of ABC brings three. ReadResponse returns
                // false after 300 ms and leaves the buffer all zero, whereas ReadResponseEx copies
                // the three it got.
                Assert.False(Native.ReadResponse(5, shortReply, 300));
                Assert.Equal(new byte[5], shortReply);
                Assert.True(Native.WriteCommand(3, Encoding.ASCII.GetBytes("XYZ")));
                var available = new byte[5];
                // ReadResponseAvailable returns how many bytes it got within the timeout instead
                // of failing. Getting only XYZ shows that the ABC of the failed read was not left
                // buffered.
                Assert.Equal(3, Native.ReadResponseAvailable(5, available, 300));
                Assert.Equal("XYZ", Encoding.ASCII.GetString(available, 0, 3));

                Peripherals.DropLink(N03);
                // The callback passed to OpenConnection reports the drop as NotAvailable and then
                // Connected, without any further call from the test.
                Assert.Equal(eDeviceConnectionStatus.NotAvailable, Next(heard));
                Assert.Equal(eDeviceConnectionStatus.Connected, Next(heard));
                Assert.Equal(eDeviceConnectionStatus.Connected, Native.GetConnectionStatus());
            }
            finally
            {
                Native.CloseConnection();
            }
            Assert.Equal(eDeviceConnectionStatus.NotAvailable, Native.GetConnectionStatus());
            GC.KeepAlive(callback);
        }

        [Fact]
        public void OpenConnectionEx_WritesAndReadsOnAnEnumeratedDevice_AndReportsALostLink()
        {
            Assert.Equal(eDeviceConnectionStatus.NotAvailable, NativeEx.GetConnectionStatusEx());
            Assert.False(NativeEx.WriteCommandEx(1, new byte[] { 1 }));
            // The first slot, by name order, holds E02.
            Assert.Equal(3, FindEx(3));
            var devices = Slots(1);
            NativeEx.GetEnumeratedDevicesEx(1, devices);
            var device = devices[0];
            ConnectionStatusChanged callback;
            var heard = Heard(out callback);

            // The device goes by ref, the way a native caller passes its struct, and its id still
            // reads E02 after the call.
            Assert.Equal(eDeviceConnectionStatus.Connected, NativeEx.OpenConnectionEx(ref device, Marshal.GetFunctionPointerForDelegate(callback)));
            try
            {
                Assert.Equal(E02, Text(device.DeviceId));
                Assert.True(NativeEx.SetDelayInMilliSecondsEx(10));
                Assert.True(NativeEx.WriteCommandEx(5, Encoding.ASCII.GetBytes("HELLO")));
                var reply = new byte[5];
                Assert.True(NativeEx.ReadResponseEx(5, reply, 2000));
                Assert.Equal("HELLO", Encoding.ASCII.GetString(reply));

                Assert.True(NativeEx.WriteCommandEx(3, Encoding.ASCII.GetBytes("ABC")));
                var shortReply = new byte[5];
                Assert.False(NativeEx.ReadResponseEx(5, shortReply, 300));
                // The three echoed bytes go to the front and the rest of the buffer stays zero,
                // even though the call returns false.
                Assert.Equal(Encoding.ASCII.GetBytes("ABC\0\0"), shortReply);
                Assert.True(NativeEx.WriteCommandEx(3, Encoding.ASCII.GetBytes("XYZ")));
                var available = new byte[5];
                Assert.Equal(3, NativeEx.ReadResponseAvailableEx(5, available, 300));
                Assert.Equal("XYZ", Encoding.ASCII.GetString(available, 0, 3));

                Peripherals.DropLink(E02);
                Assert.Equal(eDeviceConnectionStatus.NotAvailable, Next(heard));
                Assert.Equal(eDeviceConnectionStatus.Connected, Next(heard));
                Assert.Equal(eDeviceConnectionStatus.Connected, NativeEx.GetConnectionStatusEx());
            }
            finally
            {
                NativeEx.CloseConnectionEx();
            }
            // Closing returns the Ex status to NotAvailable, the same as before the open.
            Assert.Equal(eDeviceConnectionStatus.NotAvailable, NativeEx.GetConnectionStatusEx());
            GC.KeepAlive(callback);
        }
    }
}
