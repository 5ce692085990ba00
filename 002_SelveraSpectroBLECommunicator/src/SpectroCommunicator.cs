/*
 * Wraps an IAsyncCommunicator (a BluetoothLECommunicator when built by the factory) to connect to
 * one device, write commands, read responses and report connection status. On top of that it adds
 * an auto-reconnect loop. An unexpected drop closes the communicator, sets the status to
 * NotAvailable and starts a discovery scan. The scan handler watches for the same DeviceId and
 * re-raises a connected notification, which reopens the link through OpenAsync. A disconnect
 * requested by the caller sets Disconnected instead, and scan results are then ignored.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Selvera.Spectro.BLECommunicator
{
    public class SpectroCommunicator : IDisposable
    {
        static public SpectroCommunicator CreateSpectroCommunicator(DeviceInfo deviceInfo)
        {
            return new SpectroCommunicator(new BluetoothLECommunicator(deviceInfo));
        }
        static public String SDKVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        public DeviceInfo DeviceInfo => _communicator.DeviceInfo;
        /// <summary>
        /// A live communicator always reports Connected; otherwise the last status stored by
        /// OpenAsync or Close is returned.
        /// </summary>
        public eDeviceConnectionStatus ConnectionStatus => _communicator.IsAvailable() ? eDeviceConnectionStatus.Connected : _connectionStatus;

        public event EventHandler<eDeviceConnectionStatus> DeviceConnectionStatusChanged = (a, b) => { };

        public bool NeedAutoReconnectSupport { get; set; } = true;
        /// <summary>
        /// Fixed at true, so NeedAutoReconnectSupport alone decides whether the reconnect paths
        /// run.
        /// </summary>
        private bool IsAutoReconnectAvailable => true;

        /// <summary>
        /// Discovery is only started by the reconnect paths and stopped by those paths or by
        /// Disconnect.
        /// </summary>
        private BluetoothLEDeviceDiscovery _discovery = new BluetoothLEDeviceDiscovery("");
        private IAsyncCommunicator _communicator;
        private eDeviceConnectionStatus _connectionStatus;

        internal SpectroCommunicator()
        {
        }

        internal SpectroCommunicator(IAsyncCommunicator communicator)
        {
            _communicator = communicator;
            // Status events from the communicator drive the reconnect logic in
            // RaiseDeviceConnectionStatusChanged.
            _communicator.DeviceConnectionStatusChanged += RaiseDeviceConnectionStatusChanged;

            _discovery.EnumerationChanged += (object sender, EnumerationChangedEventArgs e) =>
            {
                //Auto Reconnect Policy Here
                if (NeedAutoReconnectSupport && IsAutoReconnectAvailable)
                {
                    // Acts only while the link is down after an unexpected drop; once Close(false)
                    // has set Disconnected, scan results are ignored.
                    if (!_communicator.IsAvailable() && _connectionStatus == eDeviceConnectionStatus.NotAvailable)
                    {
                        // After a scan pass ends, a sighted device is reported as connected so it
                        // gets reopened; otherwise the scan restarts. This repeats until the
                        // device returns or the status changes.
                        if (!e.IsEnumerating)
                        {
                            var device = _discovery.Devices.Where(d => d.DeviceId == this.DeviceInfo.DeviceId).FirstOrDefault();
                            if (device.IsValid)
                            {
                                RaiseDeviceConnectionStatusChanged(this, new ConnectionStatusChangedEventArgs(true));
                            }
                            else
                            {
                                _discovery.StartEnumeration();
                            }

                        }
                        else
                        {
                            // While a scan is running, it is stopped as soon as the target device
                            // appears.
                            var device = _discovery.Devices.Where(d => d.DeviceId == this.DeviceInfo.DeviceId).FirstOrDefault();
                            if (device.IsValid)
                            {
                                _discovery.StopEnumeration();
                            }
                        }
                    }
                }

            };

        }

        public void Dispose()
        {
            // Disposing goes through Close(false), so it counts as a caller disconnect and leaves
            // the status Disconnected.
            this.Close(false);
        }
        ~SpectroCommunicator()
        {
            // From the finalizer, disposing is false, so the communicator is not stopped.
            Dispose(false);
        }
        public async Task<bool> ConnectAsync()
        {
            // A first connection skips the one-second pause that reconnects take.
            return await OpenAsync(false).ConfigureAwait(false);
        }

        public bool Disconnect()
        {
            // Stops any running reconnect scan before Close(false) sets Disconnected. Always
            // returns true.
            if(_discovery.IsEnumerating)
            {
                _discovery.StopEnumeration();
            }
            this.Close(false);
            return true;
        }

        /// <summary>
        /// On a drop, the link is closed and then either enters NotAvailable with a scan, or
        /// reports Disconnected. On a connected notification with auto-reconnect on, the link is
        /// reopened and Connected or Disconnected is raised. With auto-reconnect off, nothing is
        /// raised.
        /// </summary>
        private async void RaiseDeviceConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
        {
            if (!e.IsConnected)
            {
                //無故斷線
                Close(true);
                if (NeedAutoReconnectSupport && IsAutoReconnectAvailable)
                {
                    //繼續等待自動連線
                    DeviceConnectionStatusChanged(this, eDeviceConnectionStatus.NotAvailable);
                    _discovery.StartEnumeration();
                    return;

                }
                else
                {
                    DeviceConnectionStatusChanged(this, eDeviceConnectionStatus.Disconnected);
                    return;
                }
            }
            else
            {
                if (NeedAutoReconnectSupport && IsAutoReconnectAvailable)
                {
                    if (await OpenAsync(true).ConfigureAwait(false))
                    {
                        DeviceConnectionStatusChanged(this, eDeviceConnectionStatus.Connected);
                        return;
                    }
                    else
                    {
                        DeviceConnectionStatusChanged(this, eDeviceConnectionStatus.Disconnected);
                        return;
                    }
                }
            }

        }

        private async Task<bool> OpenAsync(bool isReconnect)
        {
            bool isScanSuccess = await _communicator.StartAsync().ConfigureAwait(false);
            // This stored value is what ConnectionStatus returns whenever the communicator is not
            // available.
            _connectionStatus = isScanSuccess ? eDeviceConnectionStatus.Connected : eDeviceConnectionStatus.Disconnected;
            if (!isScanSuccess)
            {
                return isScanSuccess;
            }
            // After a reconnect, success is returned only after a one-second pause, so Connected
            // is raised one second later.
            if (isReconnect) await Task.Delay(1000).ConfigureAwait(false);
            return isScanSuccess;
        }

        private void Close(bool automaticClose = false)
        {
            // Stops the communicator before the new status is stored.
            Dispose(true);
            //斷線分兩種情況，由客戶端要求斷線 or 無故斷線
            if (automaticClose && NeedAutoReconnectSupport && IsAutoReconnectAvailable)
            {
                //無故斷線的情況要繼續做自動連線嘗試，故Connection Status為NotAvailable
                _connectionStatus = eDeviceConnectionStatus.NotAvailable;
            }
            else
            {
                _connectionStatus = eDeviceConnectionStatus.Disconnected;
            }
            // Once closed here, the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _communicator.Stop();
            }
        }

        public async Task<bool> WriteCommandAsync(byte[] command)
        {
            // Writes, reads and delay changes all need a live communicator; without one they
            // return failure and leave it untouched.
            if (_communicator.IsAvailable())
            {
                // Logs the command bytes decoded as UTF-8 text.
                Debugger.Print("[WRITE BEGIN] command:" + Encoding.UTF8.GetString(command));
                var isDone = await _communicator.ExecuteWriteAsync(command).ConfigureAwait(false);
                Debugger.Print(string.Format("[WRITE End] Result:{0}", isDone));
                return isDone;
            }
            return false;
        }
        public async Task<Tuple<bool, byte[]>> ReadResponseAsync(int expectedResponseLength, int readTimeout)
        {
            if (_communicator.IsAvailable())
            {
                var ret = await _communicator.ExecuteReadAsync(expectedResponseLength, readTimeout).ConfigureAwait(false);
                Debugger.Print(string.Format("[READ] expected:{0}, read:{1}: ", expectedResponseLength, ret.Item2.Length), ret.Item2, ret.Item2.Length, true);
                return ret;
            }
            // The failure result carries an empty array rather than null, so callers can read
            // Item2.Length.
            return new Tuple<bool, byte[]>(false, new byte[0] { });
        }

        public Boolean SetDelayInMilliSeconds(int delay)
        {
            // When not connected, the delay is dropped rather than kept for a later connection.
            if (_communicator.IsAvailable())
            {
                _communicator.DelayInMilliSeconds = delay;
                return true;
            }
            return false;
        }
    }
}
