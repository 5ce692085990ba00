/*
 * Gives unmanaged callers a synchronous, static entry point over Bluetooth LE discovery and a
 * single device connection. A discovery event rebuilds a locked device list, and callers copy
 * names and identifiers from it into fixed-size structs. Callers then open one connection, write
 * and read through it, and close it. All methods share one communicator and two callback fields.
 * The expected order is StartEnumeration, GetEnumeratedDevices, OpenConnection,
 * WriteCommand/ReadResponse, then CloseConnection. Each blocking call waits on the async
 * communicator before it returns.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

namespace Selvera.Spectro.BLECommunicator.UnmanagedAccess
{
    /// <summary>
    /// This is the stdcall signature that a caller's status-change function pointer is converted
    /// to.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ConnectionStatusChanged([In] eDeviceConnectionStatus status);

    /// <summary>
    /// The device count is marshalled as a 4-byte integer and the flag as a single byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void EnumerationChanged([In][MarshalAs(UnmanagedType.I4)] int numberOfDevices, [MarshalAs(UnmanagedType.U1)] Boolean isEnumerating);

    internal class UnmanagedAccess
    {
        /// <summary>
        /// This binary semaphore keeps the discovery handler from rebuilding the list while
        /// GetEnumeratedDevices copies from it.
        /// </summary>
        private static SemaphoreSlim BluetoothLEDevicesLock = new SemaphoreSlim(1, 1);

        private static BluetoothLEDeviceDiscovery _discovery = new BluetoothLEDeviceDiscovery("");

        private static SpectroCommunicator _spectroCommunicator;
        private static ConnectionStatusChanged _connectionStatusChanged;
        private static EnumerationChanged _enumerationCallback;

        private static List<DeviceInfo> EnumeratedDevices = new List<DeviceInfo>();

        static UnmanagedAccess ()
        {
            _spectroCommunicator = null;
            _connectionStatusChanged = null;
            _enumerationCallback = null;

            // Each event replaces the whole list. The count reported to the callback includes
            // entries that GetEnumeratedDevices later drops when they fail IsValid.
            _discovery.EnumerationChanged += (sender, e) =>
            {
                try
                {
                    BluetoothLEDevicesLock.Wait();

                    EnumeratedDevices.Clear();

                    foreach (var ble in e.Devices)
                    {
                        EnumeratedDevices.Add(new DeviceInfo(ble.Name, ble.DeviceId, ble.RSSI));
                    }

                    // The callback runs while the lock is still held.
                    _enumerationCallback?.Invoke(EnumeratedDevices.Count(), e.IsEnumerating);
                }

                finally
                {
                    BluetoothLEDevicesLock.Release();
                }
            };
        }
        
        /// <summary>
        /// The forwarding callback is cleared before Dispose, so any status change raised during
        /// disposal reaches no caller.
        /// </summary>
        private static void DeviceCleanup()
        {
            if (_spectroCommunicator != null)
            {
                _connectionStatusChanged = null;
                _spectroCommunicator.Dispose();
                _spectroCommunicator = null;
            }
        }

        /// <summary>
        /// Fills up to size caller-supplied entries with valid devices, in list order, and returns
        /// how many were written.
        /// </summary>
        public static int GetEnumeratedDevices(int size, [In][Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] EnumeratedDevice [] devices)
        {
            try
            {
                BluetoothLEDevicesLock.Wait();

                var list = (from x in EnumeratedDevices where x.IsValid select new Tuple<string, string>(x.Name, x.DeviceId)).ToList();

                // The result is the smaller of size and the number of valid devices. For example,
                // size 5 with 3 valid devices gives 3.
                int count = size <= list.Count() ? size : list.Count();

                for (int counter = 0; counter < count; counter++)
                {
                    var encodedName = System.Text.ASCIIEncoding.ASCII.GetBytes(list[counter].Item1.ToCharArray());
                    // Truncation leaves room for the terminator. A 40-byte name copies 31 bytes
                    // and zeroes index 31, while a 10-byte name copies 10 bytes and zeroes index
                    // 10.
                    int lengthName = encodedName.Length < Defines.ENUMERATED_DEVICE_NAME_LENGTH ? encodedName.Length : Defines.ENUMERATED_DEVICE_NAME_LENGTH - 1;
                    Array.Copy(encodedName, devices[counter].DeviceName, lengthName);
                    devices[counter].DeviceName[lengthName] = 0;

                    var encodedDeviceId = System.Text.ASCIIEncoding.ASCII.GetBytes(list[counter].Item2.ToCharArray());
                    // The identifier follows the same rule with a limit of 127 bytes.
                    int lengthDeviceId = encodedDeviceId.Length < Defines.ENUMERATED_DEVICE_ID_LENGTH ? encodedDeviceId.Length : Defines.ENUMERATED_DEVICE_ID_LENGTH - 1;
                    Array.Copy(encodedDeviceId, devices[counter].DeviceId, lengthDeviceId);
                    devices[counter].DeviceId[lengthDeviceId] = 0;
                }

                return count;
            }

            finally
            {
                BluetoothLEDevicesLock.Release();
            }
        }

        /// <summary>
        /// A zero pointer keeps whatever callback was set before.
        /// </summary>
        public static void StartEnumeration(IntPtr pCallBack)
        {
            if(pCallBack != IntPtr.Zero)
                _enumerationCallback = Marshal.GetDelegateForFunctionPointer(pCallBack, typeof(EnumerationChanged)) as EnumerationChanged;

            _discovery.StartEnumeration();
        }

        public static void StopEnumeration()
        {
            _discovery.StopEnumeration();
            _enumerationCallback = null;
        }

        public static Int32 GetEnumeratedDeviceCount()
        {
            return EnumeratedDevices.Count();
        }
        
        /// <summary>
        /// Drops any current connection and connects to the device described by the struct, with an
        /// RSSI of 0. It blocks until the connection attempt ends and then returns the resulting
        /// status.
        /// </summary>
        public static eDeviceConnectionStatus OpenConnection([In] ref EnumeratedDevice device, IntPtr connectionStatusChangeCallback)
        {
            DeviceCleanup();

            // Decodes the whole buffer and keeps the text before the first zero byte. For example,
            // "Spec" followed by zero bytes gives "Spec".
            string TrimNull(byte[] input)
            {
                return Encoding.ASCII.GetString(input).Split('\0')[0];
            };

            _spectroCommunicator = SpectroCommunicator.CreateSpectroCommunicator(new DeviceInfo(TrimNull(device.DeviceName), TrimNull(device.DeviceId), 0));
            // The handler reads the field on every event, so a callback assigned below, or cleared
            // later, takes effect immediately.
            _spectroCommunicator.DeviceConnectionStatusChanged += (sender, e) =>
            {
                _connectionStatusChanged?.Invoke(e);
            };

            // With a zero pointer the field stays null and status changes are not forwarded.
            if (connectionStatusChangeCallback != IntPtr.Zero)
                _connectionStatusChanged = Marshal.GetDelegateForFunctionPointer(connectionStatusChangeCallback, typeof(ConnectionStatusChanged)) as ConnectionStatusChanged;
            
            _spectroCommunicator.ConnectAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            return _spectroCommunicator.ConnectionStatus;
        }

        public static void CloseConnection()
        {
            DeviceCleanup();
        }

        /// <summary>
        /// Returns NotAvailable before any OpenConnection and after CloseConnection.
        /// </summary>
        public static eDeviceConnectionStatus GetConnectionStatus()
        {
            if (_spectroCommunicator == null)
                return eDeviceConnectionStatus.NotAvailable;

            return _spectroCommunicator.ConnectionStatus;
        }

        /// <summary>
        /// The result is returned as a single byte. It is false only when no connection is open or
        /// the write fails.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public static bool WriteCommand(Int32 size, [In][Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Byte[] commandBuffer)
        {
            if (_spectroCommunicator == null)
                return false;

            // The whole array is sent. The size argument only tells the marshaller how long the
            // array is.
            return _spectroCommunicator.WriteCommandAsync(commandBuffer).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        [return: MarshalAs(UnmanagedType.I1)]
        public static bool ReadResponse(Int32 expectedLength, [In][Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Byte[] responseBuffer, [In] Int32 readTimeoutMilliSeconds)
        {
            if (_spectroCommunicator == null)
                return false;

            // Blocks the calling thread until the read succeeds, fails or times out.
            var response = _spectroCommunicator.ReadResponseAsync(expectedLength, readTimeoutMilliSeconds).ConfigureAwait(false).GetAwaiter().GetResult();

            if (response.Item1)
            {
                // Only a successful read copies data, exactly expectedLength bytes of it.
                Array.Copy(response.Item2, responseBuffer, expectedLength);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike ReadResponse, this copies whatever bytes arrived even when the read reports
        /// failure. For example, 6 bytes received with 10 expected copies 6 and returns 6.
        /// </summary>
        public static Int32 ReadResponseAvailable(Int32 expectedLength, [In][Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Byte[] responseBuffer, [In] Int32 readTimeoutMilliSeconds)
        {
            if (_spectroCommunicator == null)
                return 0;

            var response = _spectroCommunicator.ReadResponseAsync(expectedLength, readTimeoutMilliSeconds).ConfigureAwait(false).GetAwaiter().GetResult();

            if ((response.Item2 != null) && response.Item2.Length > 0)
            {
                var dataLength = response.Item2.Length < expectedLength ? response.Item2.Length : expectedLength;
                Array.Copy(response.Item2, responseBuffer, dataLength);
                return dataLength;
            }

            return 0;
        }

        /// <summary>
        /// Returns false only when no connection is open.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public static bool SetDelayInMilliSeconds(Int32 delay)
        {
            if (_spectroCommunicator == null)
                return false;

            _spectroCommunicator.SetDelayInMilliSeconds(delay);

            return true;
        }
    }
}
