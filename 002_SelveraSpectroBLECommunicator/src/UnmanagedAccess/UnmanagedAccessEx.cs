/*
 * Exposes the communicator as flat static calls with marshaling attributes for native callers.
 * Static fields hold one discovery scanner, one open SpectroCommunicator and one native status
 * callback. FindBLEDevicesEx blocks while the scanner fills EnumeratedDevices, and
 * GetEnumeratedDevicesEx copies names and IDs into caller buffers as NUL-terminated ASCII.
 * OpenConnectionEx replaces any existing connection and connects synchronously, and the write,
 * read and delay calls forward to that connection. A one-slot semaphore guards the device list in
 * the scan handler and the copy routine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Selvera.Spectro.BLECommunicator.UnmanagedAccess
{
    internal class UnmanagedAccessEx
    {
        /// <summary>
        /// Holds at most one entry at a time and is used as a lock around EnumeratedDevices.
        /// </summary>
        static SemaphoreSlim BluetoothLEDevicesLock = new SemaphoreSlim(1, 1);
        static BluetoothLEDeviceDiscovery _discovery = new BluetoothLEDeviceDiscovery("");
        static SpectroCommunicator _spectroCommunicator = null;
        static ConnectionStatusChanged _connectionStatusChanged = null;
        static List<DeviceInfo> EnumeratedDevices = new List<DeviceInfo>();
        /// <summary>
        /// Both this and EnumerationTimeout are overwritten by each FindBLEDevicesEx call and read
        /// by the scan handler.
        /// </summary>
        static int MaxDevicesToFound = 1;
        static int EnumerationTimeout = 2000;
        static DateTime EnumerationStartedAt = DateTime.Now;
        /// <summary>
        /// Signalled by the scan handler once enough devices are seen. It releases one waiting
        /// FindBLEDevicesEx and resets itself.
        /// </summary>
        static AutoResetEvent enumerationComplete = new AutoResetEvent(false);
        static UnmanagedAccessEx()
        {
            _discovery.EnumerationChanged += (object sender, EnumerationChangedEventArgs e) =>
            {
                try
                {
                    BluetoothLEDevicesLock.Wait();
                    // Each scan event replaces the list with the full set of devices it carries
                    // instead of appending to it.
                    EnumeratedDevices.Clear();
                    foreach (var device in e.Devices)
                    {
                        EnumeratedDevices.Add(new DeviceInfo(device.Name, device.DeviceId, device.RSSI));
                    }
                    // The handler also ends the scan once the timeout has elapsed since
                    // FindBLEDevicesEx started it.
                    if(DateTime.Now.Subtract(EnumerationStartedAt) >= TimeSpan.FromMilliseconds(EnumerationTimeout))
                    {
                        _discovery.StopEnumeration();
                    }
                    // Example: with expectedNumberOfDevices 3, an event carrying 3 devices wakes
                    // the waiting caller early.
                    if (e.IsEnumerating && EnumeratedDevices.Count >= MaxDevicesToFound)
                    {
                        enumerationComplete.Set();
                    }

                }
                finally
                {
                    BluetoothLEDevicesLock.Release();
                }
            };
        }

        static private void DeviceCleanup()
        {
            if (_spectroCommunicator != null)
            {
                // The native callback is cleared before disposal, so no status event raised while
                // closing reaches native code.
                _connectionStatusChanged = null;
                _spectroCommunicator.Dispose();
                _spectroCommunicator = null;
            }
        }

        public static int FindBLEDevicesEx(int expectedNumberOfDevices, int timeoutInMilliSeconds)
        {
            // The handler's stop conditions are set before the scan starts.
            MaxDevicesToFound = expectedNumberOfDevices;
            EnumerationTimeout = timeoutInMilliSeconds;
            EnumerationStartedAt = DateTime.Now;


            _discovery.StartEnumeration();
            // Returns when the handler signals or when the timeout passes, whichever comes first.
            // The count is taken from the last snapshot.
            enumerationComplete.WaitOne(EnumerationTimeout);
            _discovery.StopEnumeration();

            return EnumeratedDevices.Count();
        }

        public static int GetEnumeratedDevicesEx(int size, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] EnumeratedDevice[] devices)
        {
            try
            {
                BluetoothLEDevicesLock.Wait();
                // Only valid devices are offered, and at most size of them are copied; that number
                // is returned.
                var deviceList = EnumeratedDevices.Where(x=>x.IsValid).Select(x => new Tuple<string, string>(x.Name, x.DeviceId)).ToList();
                int numberOfLoop = size <= deviceList.Count ? size : deviceList.Count;
                for (int i = 0; i < numberOfLoop; i++)
                {
                    // ASCII encoding turns characters outside ASCII into '?'.
                    byte[] asciiBytes = ASCIIEncoding.ASCII.GetBytes(deviceList[i].Item1.ToCharArray());
                    // Room is kept for the terminator: a name shorter than the buffer is copied
                    // whole, and a longer one is cut to the buffer length minus one byte.
                    int length = asciiBytes.Length < Defines.ENUMERATED_DEVICE_NAME_LENGTH ? asciiBytes.Length : Defines.ENUMERATED_DEVICE_NAME_LENGTH - 1;
                    Array.Copy(asciiBytes, devices[i].DeviceName, length);
                    devices[i].DeviceName[length] = 0;//在length的部分設定0，表示字串結束
                    asciiBytes = ASCIIEncoding.ASCII.GetBytes(deviceList[i].Item2.ToCharArray());
                    length = asciiBytes.Length < Defines.ENUMERATED_DEVICE_ID_LENGTH ? asciiBytes.Length : Defines.ENUMERATED_DEVICE_ID_LENGTH - 1;
                    Array.Copy(asciiBytes, devices[i].DeviceId, length);
                    devices[i].DeviceId[length] = 0;//在length的部分設定0，表示字串結束
                }
                return numberOfLoop;
            }
            finally
            {
                BluetoothLEDevicesLock.Release();
            }
        }
        public static eDeviceConnectionStatus OpenConnectionEx([In] ref EnumeratedDevice device, IntPtr connectionStatusChangeCallback)
        {
            // Decodes a fixed ASCII buffer and cuts it at the first NUL, matching the layout
            // GetEnumeratedDevicesEx writes.
            String TrimNull(byte[] input)
            {
                return ASCIIEncoding.ASCII.GetString(input).Split('\0')[0];
            }
            // Only one connection exists at a time, so opening disposes the previous one and
            // clears its callback.
            DeviceCleanup();
            // RSSI is not known here and is passed as 0.
            _spectroCommunicator = SpectroCommunicator.CreateSpectroCommunicator(new DeviceInfo(TrimNull(device.DeviceName),TrimNull(device.DeviceId),0));
            _spectroCommunicator.DeviceConnectionStatusChanged += (object sender, eDeviceConnectionStatus e) =>
            {
                // Status changes are forwarded only when a native callback is registered.
                _connectionStatusChanged?.Invoke(e);
            };
            if (connectionStatusChangeCallback != IntPtr.Zero)
            {
                // Registered before connecting, so status changes raised during ConnectAsync reach
                // the caller.
                _connectionStatusChanged = (ConnectionStatusChanged)Marshal.GetDelegateForFunctionPointer(connectionStatusChangeCallback, typeof(ConnectionStatusChanged));

            }
            // Blocks until the connection attempt finishes, then reads the result back through
            // ConnectionStatus.
            _spectroCommunicator.ConnectAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            return _spectroCommunicator.ConnectionStatus;
        }
        public static void CloseConnectionEx()
        {
            DeviceCleanup();
        }

        public static eDeviceConnectionStatus GetConnectionStatusEx()
        {
            if (_spectroCommunicator == null)
            {
                // NotAvailable is also returned when no connection has been opened or the last one
                // was closed.
                return eDeviceConnectionStatus.NotAvailable;
            }
            return _spectroCommunicator.ConnectionStatus;

        }
        /// <summary>
        /// The bool crosses to native code as a one-byte value.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public static bool WriteCommandEx(int size,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] commandBuffer)
        {
            if (_spectroCommunicator == null)
            {
                return false;
            }
            // Blocks the calling thread until the write completes.
            return _spectroCommunicator.WriteCommandAsync(commandBuffer).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        [return: MarshalAs(UnmanagedType.I1)]
        public static bool ReadResponseEx(int expectedLength,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] responseBuffer,
            [In]int readTimeoutMilliSeconds)
        {
            if (_spectroCommunicator == null)
            {
                return false;
            }
            var ret = _spectroCommunicator.ReadResponseAsync(expectedLength, readTimeoutMilliSeconds).ConfigureAwait(false).GetAwaiter().GetResult();
            if (ret.Item1)
            {
                // A successful read copies exactly expectedLength bytes into the caller's buffer.
                Array.Copy(ret.Item2, responseBuffer, expectedLength);
                return true;
            }
            else
            {
                // On failure the partial data is still copied: if 20 bytes are expected and 12
                // arrive, 12 are copied and false is returned.
                int actualCopyLength = ret.Item2.Length < expectedLength ? ret.Item2.Length : expectedLength;
                Array.Copy(ret.Item2, responseBuffer, actualCopyLength);
                return false;
            }

        }

        public static  Int32 ReadResponseAvailableEx(Int32 expectedLength,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] responseBuffer,
            [In]int readTimeoutMilliSeconds)
        {
            if (_spectroCommunicator == null)
            {
                return 0;
            }
            var ret = _spectroCommunicator.ReadResponseAsync(expectedLength, readTimeoutMilliSeconds).ConfigureAwait(false).GetAwaiter().GetResult();
            // Ignores the success flag and returns how many bytes were copied. With 20 expected,
            // 12 received returns 12 and a full read returns 20.
            if (ret.Item2 != null && ret.Item2.Length > 0)
            {
                int actualCopyLength = ret.Item2.Length < expectedLength ? ret.Item2.Length : expectedLength;
                Array.Copy(ret.Item2, responseBuffer, actualCopyLength);
                return actualCopyLength;
            }
            return 0;
        }

        [return: MarshalAs(UnmanagedType.I1)]
        public static Boolean SetDelayInMilliSecondsEx(int delay)
        {
            if(_spectroCommunicator == null)
            {
                return false;
            }

            // Returns true whenever a connection object exists; the inner result, false when the
            // link is down, is not passed on.
            _spectroCommunicator.SetDelayInMilliSeconds(delay);
            return true;
        }
    }
}
