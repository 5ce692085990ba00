/*
 * Connects to a Bluetooth LE instrument, locates its GATT service and characteristics, and
 * exchanges raw bytes with it. StartAsync must succeed before any Execute method, because each one
 * first checks IsAvailable. Commands are written to _rx in chunks, and bytes the device pushes
 * through _tx land in a shared queue. _numberBytesForSynchronousRead decides what the push handler
 * does with those bytes: at zero it raises ReadDataAvailable, and above zero it signals a waiting
 * read once that many bytes are queued. A lost GATT session tears everything down and raises
 * DeviceConnectionStatusChanged with false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Selvera.Spectro.BLECommunicator.Helpers;

namespace Selvera.Spectro.BLECommunicator
{
    internal partial class BluetoothLECommunicator : IAsyncCommunicator
    {
        /// <summary>
        /// Starts with an empty delegate so the field is never null even when no subscriber is
        /// attached.
        /// </summary>
        public event EventHandler<DataAvailableEventArgs> ReadDataAvailable = delegate { };
        public event EventHandler<ConnectionStatusChangedEventArgs> DeviceConnectionStatusChanged = delegate { };

        /// <summary>
        /// Zero means pushed data is reported through ReadDataAvailable. A positive value is the
        /// byte count that wakes ResponseDataAvailableEvent. Every Execute method resets it to zero
        /// in its finally block.
        /// </summary>
        private int _numberBytesForSynchronousRead;
        /// <summary>
        /// Minimum gap between the last received notification and the next write, enforced by
        /// DelayIfNecessary.
        /// </summary>
        public int DelayInMilliSeconds { get; set; }
        public DeviceInfo DeviceInfo { get; private set; }

        private BluetoothLEDevice _device;
        private GattDeviceService _service;
        private GattCharacteristic _tx;
        private GattCharacteristic _rx;
        private GattCharacteristic _brsp;
        /// <summary>
        /// Set by the push handler and awaited with a timeout by ExecuteReadAsync and
        /// ExecuteCommandAsync.
        /// </summary>
        private AsyncAutoResetEvent ResponseDataAvailableEvent = new AsyncAutoResetEvent(false);
        /// <summary>
        /// Received bytes in arrival order. Written on the notification thread and drained by the
        /// Execute methods.
        /// </summary>
        private ConcurrentQueue<byte> _readBuffer = new ConcurrentQueue<byte>();

        /// <summary>
        /// Updated on every push from the device so DelayIfNecessary can space writes after
        /// incoming data.
        /// </summary>
        private DateTime _lastReadTime = DateTime.Now;

        private BluetoothLECommunicator() { }
        public BluetoothLECommunicator(DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }

        ~BluetoothLECommunicator()
        {
            // Also used by Stop and by the lost-session handler, so connection resources are
            // released on every teardown path.
            Cleanup(true);
        }

        public bool IsAvailable()
        {
            // Checks _rx, _tx, an active session and a connected device, but not _brsp.
            return _device != null && _service != null && _rx != null && _tx != null &&
                _service.Session != null && _service.Session.SessionStatus == GattSessionStatus.Active &&
                _device.ConnectionStatus == BluetoothConnectionStatus.Connected;
        }

        public async Task<bool> StartAsync()
        {
            try
            {
                // An already connected device is reused without re-discovering services or
                // characteristics.
                if (_device != null && _device.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    return true;
                }
                else
                {
                    // Clears any half-initialised state before reconnecting. Each later failure
                    // also goes through Cleanup(false) and returns its result.
                    Cleanup(true);

                    _device = await BluetoothLEDevice.FromIdAsync(DeviceInfo.DeviceId).AsTask().ConfigureAwait(false);

                    if (_device == null)
                    {
                        Debugger.PrintWithTimeStamp("StartAsync: FromIdAsync returned null");
                        return Cleanup(false);
                    }
                    if (!await HandlePairedDevice().ConfigureAwait(false))
                    {
                        return Cleanup(false);
                    }
                    // Uses uncached GATT reads only when the device-information property exists
                    // and is true. If the key is absent, null or false, Cached mode is used.
                    bool isConnectable = _device.DeviceInformation.Properties.Keys.Contains("System.Devices.Aep.Bluetooth.Le.IsConnectable") && (bool?)_device.DeviceInformation.Properties["System.Devices.Aep.Bluetooth.Le.IsConnectable"] == true;
                    var cacheMode = isConnectable ? BluetoothCacheMode.Uncached : BluetoothCacheMode.Cached;

                    var deviceServiceResult = await GetDeviceServiceAsync(cacheMode).ConfigureAwait(false);
                    if (!deviceServiceResult.Item1)
                    {
                        return Cleanup(false);
                    }
                    _service = deviceServiceResult.Item2;
                    // Shared mode lets the service be opened even when another client holds it.
                    // AlreadyOpened counts as success.
                    var openResult = await _service.OpenAsync(GattSharingMode.SharedReadAndWrite).AsTask().ConfigureAwait(false);
                    if (openResult != GattOpenStatus.Success && openResult != GattOpenStatus.AlreadyOpened)
                    {
                        Debugger.PrintWithTimeStamp("StartAsync: Unable to open service!");
                        return Cleanup(false);
                    }
                    var _result = await _service.GetCharacteristicsAsync(cacheMode).AsTask().ConfigureAwait(false);
                    int retryGetCharacteristics = 0;
                    // Waits up to 10 × 100 ms, about one second, for the link to report Connected
                    // after characteristic discovery.
                    while (_device.ConnectionStatus != BluetoothConnectionStatus.Connected && retryGetCharacteristics++ < 10)
                    {
                        await Task.Delay(100).ConfigureAwait(false);
                    }
                    if (_device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                    {
                        return Cleanup(false);
                    }
                    // When BRSP is supported, the BRSP characteristic must exist and be set before
                    // the TX channel is prepared.
                    if (BLEConfig.IsBrspSupported())
                    {
                        _brsp = _result.Characteristics.Where(ch => object.Equals(ch.Uuid, BLEConfig.BrspModeGuid())).FirstOrDefault();
                        if (_brsp == null || !await UpdateBRSPMode(cacheMode).ConfigureAwait(false))
                        {
                            return Cleanup(false);
                        }
                    }
                    _tx = _result.Characteristics.Where(ch => object.Equals(ch.Uuid, BLEConfig.TxGuid())).FirstOrDefault();
                    if (_tx == null || !await SetupTXChannelToReceiveResponses().ConfigureAwait(false))
                    {
                        return Cleanup(false);
                    }
                    _rx = _result.Characteristics.Where(ch => object.Equals(ch.Uuid, BLEConfig.RxGuid())).FirstOrDefault();
                    if (_rx == null)
                    {
                        return Cleanup(false);
                    }
                    // Subscribed only after full setup, so a session loss during StartAsync is
                    // handled by its own failure paths.
                    _device.GattServicesChanged += _device_GattServicesChanged;

                    return true;
                }
            }
            catch (Exception error)
            {
                // Exceptions release what was set up, as every other failure does.
                Debugger.PrintWithTimeStamp("StartAsync: " + error.Message);
                return Cleanup(false);
            }
        }

        public bool Stop()
        {
            return Cleanup(true);
        }

        /// <summary>
        /// Returns the Tuple that BLEConfig.FilterDeviceService produces, whose first item tells
        /// whether the service was found. A null result, a non-success status or a missing service
        /// leads to another try.
        /// </summary>
        private async Task<Tuple<bool, GattDeviceService>> GetDeviceServiceAsync(BluetoothCacheMode cacheMode)
        {
            int retrycount = 3;
            // Pre-decrement from 3 gives exactly three attempts, with retrycount at 2, 1 and 0.
            while (--retrycount >= 0)
            {
                var gattServicesResult = await _device.GetGattServicesAsync(cacheMode).AsTask().ConfigureAwait(false);
                if (gattServicesResult == null)
                {
                    Debugger.PrintWithTimeStamp("StartAsync: GetGattServicesAsync returned null");
                }
                else if (gattServicesResult.Status != GattCommunicationStatus.Success)
                {
                    Debugger.PrintWithTimeStamp("StartAsync: GetGattServicesAsync " + gattServicesResult.Status.ToString());
                }
                else
                {
                    var foundDeviceServices = BLEConfig.FilterDeviceService(gattServicesResult.Services);
                    if (!foundDeviceServices.Item1)
                    {
                        Debugger.PrintWithTimeStamp("StartAsync: Service not found!");
                    }
                    else
                    {
                        return foundDeviceServices;
                    }
                }
            }
            return Tuple.Create(false, (GattDeviceService)null);
        }

        /// <summary>
        /// Removes any existing pairing before connecting. Returns false only when unpairing is
        /// denied or fails; any other final status lets StartAsync continue.
        /// </summary>
        private async Task<bool> HandlePairedDevice()
        {
            if (_device.DeviceInformation.Pairing.IsPaired)
            {
                DeviceUnpairingResultStatus unpairingResult;
                // Repeats the unpair call for as long as the platform reports that an operation is
                // already in progress.
                do { unpairingResult = (await _device.DeviceInformation.Pairing.UnpairAsync().AsTask().ConfigureAwait(false)).Status; } while (unpairingResult == DeviceUnpairingResultStatus.OperationAlreadyInProgress);
                if (unpairingResult == DeviceUnpairingResultStatus.AccessDenied || unpairingResult == DeviceUnpairingResultStatus.Failed)
                {
                    Debugger.PrintWithTimeStamp("StartAsync: " + unpairingResult.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Acts only when the session status is Lost. Other service changes on a live session are
        /// ignored.
        /// </summary>
        private void _device_GattServicesChanged(BluetoothLEDevice sender, object args)
        {
            if (_service != null && _service.Session != null && _service.Session.SessionStatus == GattSessionStatus.Lost)
            {
                Cleanup(true);
                DeviceConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(false));
            }
        }

        private async Task<bool> SetupTXChannelToReceiveResponses()
        {
            // Prefers Indicate when the characteristic supports it, otherwise falls back to
            // Notify.
            var descriptorValue = _tx.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate) ? GattClientCharacteristicConfigurationDescriptorValue.Indicate :
                GattClientCharacteristicConfigurationDescriptorValue.Notify;
            // Attaching the handler before writing the descriptor means values pushed right after
            // the subscription takes effect already have a handler.
            _tx.ValueChanged += TxCharacteristic_ValueChanged;
            var statusDescriptor = await _tx.WriteClientCharacteristicConfigurationDescriptorAsync(descriptorValue).AsTask().ConfigureAwait(false);
            return statusDescriptor == GattCommunicationStatus.Success;
        }

        /// <summary>
        /// Reads the BRSP characteristic and makes sure its first byte is 1. It writes only when
        /// the value differs and keeps the remaining bytes as read. Returns false if the read
        /// fails.
        /// </summary>
        private async Task<bool> UpdateBRSPMode(BluetoothCacheMode cacheMode)
        {
            var readBRSPResult = await _brsp.ReadValueAsync(cacheMode).AsTask().ConfigureAwait(false);
            if (readBRSPResult.Status == GattCommunicationStatus.Success)
            {
                byte[] bytes;
                CryptographicBuffer.CopyToByteArray(readBRSPResult.Value, out bytes);
                if (bytes[0] != 1)
                {
                    bytes[0] = 1;
                    return (await _brsp.WriteValueAsync(bytes.AsBuffer()).AsTask().ConfigureAwait(false) == GattCommunicationStatus.Success);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on a platform callback thread. Every byte is queued first, then either a waiting
        /// reader or the event subscribers are notified, depending on
        /// _numberBytesForSynchronousRead.
        /// </summary>
        private void TxCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            _lastReadTime = DateTime.Now;
            byte[] bytes;
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out bytes);
            Debugger.Print("[TX]", bytes, bytes.Length, true);
            foreach (var _byte in bytes)
            {
                _readBuffer.Enqueue(_byte);
            }
            if (_numberBytesForSynchronousRead > 0)
            {
                // Example: with a threshold of 12, pushes of 8 and then 6 bytes signal only on the
                // second push, when the queue holds 14.
                if (_readBuffer.Count() >= _numberBytesForSynchronousRead)
                {
                    ResponseDataAvailableEvent.Set();
                }
            }
            else
            {
                // The event carries just this push's bytes. The same bytes also stay in
                // _readBuffer until an Execute method drains it.
                ReadDataAvailable?.Invoke(this, new DataAvailableEventArgs(bytes));
            }
        }

        /// <summary>
        /// Returns a snapshot of the queue and then empties it. Callers use the discard form to
        /// drop stale bytes before sending a new command.
        /// </summary>
        private byte[] ExtractDataFromBuffer()
        {
            var _queueData = _readBuffer.ToArray();
            byte dummy;
            while (_readBuffer.TryDequeue(out dummy))
                ;
            return _queueData;
        }

        public async Task<bool> ExecuteWriteAsync(byte[] command)
        {
            try
            {
                if (!IsAvailable())
                {
                    return false;
                }
                // Spaces this write after the most recent incoming data.
                await DelayIfNecessary().ConfigureAwait(false);

                ExtractDataFromBuffer();
                _numberBytesForSynchronousRead = 0; // if this was a write only command, we don't expect a response

                // Splits the command by BLEConfig.GetMTU(). For example, if that returns 20, a
                // 45-byte command gives chunks = 2 and remaining = 5, so writes of 20, 20 and 5
                // bytes follow in order.
                int chunks = command.Length / BLEConfig.GetMTU();
                int remaining = command.Length % BLEConfig.GetMTU();
                for (int i = 0; i < chunks; i++)
                {
                    var chunkArray = command.Skip(i * BLEConfig.GetMTU()).Take(BLEConfig.GetMTU()).ToArray<byte>();
                    var result = await _rx.WriteValueAsync(chunkArray.AsBuffer()).AsTask().ConfigureAwait(false);
                    if (result != GattCommunicationStatus.Success)
                    {
                        // Stops at the first failed chunk, so later chunks are never sent.
                        return false;
                    }
                }
                if (remaining > 0)
                {
                    var chunkArray = command.Skip(chunks * BLEConfig.GetMTU()).Take(remaining).ToArray<byte>();
                    var result = await _rx.WriteValueAsync(chunkArray.AsBuffer()).AsTask().ConfigureAwait(false);
                    if (result != GattCommunicationStatus.Success)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception error)
            {
                Debugger.PrintWithTimeStamp("ExecuteCommandAsync: " + error.Message);
                return false;
            }
            finally
            {
                _numberBytesForSynchronousRead = 0;
            }
        }

        private async Task DelayIfNecessary()
        {
            var _now = DateTime.Now;
            // Example: with DelayInMilliSeconds = 100 and the last push 30 ms ago, diff is 30 and
            // the wait is 100 − 30 + 10 = 80 ms.
            var diff = (int)_now.Subtract(_lastReadTime).TotalMilliseconds;
            if (diff < DelayInMilliSeconds)
            {
                await Task.Delay(DelayInMilliSeconds - diff + 10).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Does not write anything and does not clear the queue first. It reads bytes already
        /// pushed after an earlier write, so it is meant to follow ExecuteWriteAsync.
        /// </summary>
        public async Task<Tuple<bool, byte[]>> ExecuteReadAsync(int expectedResponseLength, int readTimeout)
        {
            try
            {
                if (!IsAvailable())
                {
                    return new Tuple<bool, byte[]>(false, null);
                }
                // Waits only when too few bytes are queued. Example: expecting 10 bytes with 4
                // queued sets the threshold to 10 and waits up to readTimeout milliseconds. The
                // threshold is armed and a signal left from an earlier push dropped before the
                // count is checked, so bytes arriving in between still wake the wait.
                _numberBytesForSynchronousRead = expectedResponseLength;
                await ResponseDataAvailableEvent.WaitAsync(TimeSpan.Zero).ConfigureAwait(false);
                if (_readBuffer.Count() < expectedResponseLength)
                {
                    await ResponseDataAvailableEvent.WaitAsync(TimeSpan.FromMilliseconds(readTimeout)).ConfigureAwait(false);
                }
                List<byte> _readBytes = new List<byte>();
                // Takes at most expectedResponseLength bytes. Extra bytes stay queued for the next
                // read.
                while (_readBytes.Count < expectedResponseLength)
                {
                    byte _readByte;
                    if (!_readBuffer.TryDequeue(out _readByte)) break;
                    _readBytes.Add(_readByte);
                }
                // Success requires the exact expected count. A timeout with fewer bytes returns
                // false together with the partial bytes.
                return new Tuple<bool, byte[]>(_readBytes.Count == expectedResponseLength, _readBytes.ToArray());
            }
            catch (Exception error)
            {
                Debugger.PrintWithTimeStamp("ExecuteCommandAsync: " + error.Message);
                return new Tuple<bool, byte[]>(false, null);
            }
            finally
            {
                _numberBytesForSynchronousRead = 0;
            }
        }

        /// <summary>
        /// Clears old data, arms the threshold before writing so no part of the reply is missed,
        /// sends the command, then waits for the reply and returns the whole queue contents.
        /// </summary>
        public async Task<Tuple<bool, byte[]>> ExecuteCommandAsync(byte[] command, int expectedResponseLength, int timeout)
        {
            try
            {
                if (!IsAvailable())
                {
                    return new Tuple<bool, byte[]>(false, null);
                }
                ExtractDataFromBuffer();
                _numberBytesForSynchronousRead = expectedResponseLength;
                // Drops a signal left from an earlier push, so the wait below is for this reply.
                await ResponseDataAvailableEvent.WaitAsync(TimeSpan.Zero).ConfigureAwait(false);

                // Uses a fixed chunk size of 20 with Batch rather than BLEConfig.GetMTU(), and
                // does not apply DelayIfNecessary.
                var commandChunks = command.Batch(20).Select(c => c.ToArray<byte>()).ToList();

                foreach (var _chunk in commandChunks)
                {
                    var result = await _rx.WriteValueAsync(_chunk.AsBuffer()).AsTask().ConfigureAwait(false);
                    if (result != GattCommunicationStatus.Success)
                    {
                        return new Tuple<bool, byte[]>(false, null);
                    }
                }

                // After a timeout the method returns false with whatever bytes arrived, which
                // may be fewer than expectedResponseLength or none.
                await ResponseDataAvailableEvent.WaitAsync(TimeSpan.FromMilliseconds(timeout)).ConfigureAwait(false);

                var response = ExtractDataFromBuffer();
                return new Tuple<bool, byte[]>(response.Length >= expectedResponseLength, response);
            }
            catch (Exception error)
            {
                Debugger.PrintWithTimeStamp("ExecuteCommandAsync: " + error.Message);
                return new Tuple<bool, byte[]>(false, null);
            }
            finally
            {
                _numberBytesForSynchronousRead = 0;
            }
        }
    }

}
