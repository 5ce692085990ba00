/*
 * Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile: the GATT service of a stand-in
 * peripheral's chip with its RX, TX and (where the chip has it) BRSP mode characteristics. The
 * instrument is a loopback: each value written to RX comes back, in order, as a TX notification on
 * another thread. A write longer than the chip's payload fails, as the radio link would.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    /// <summary>
    /// Each device object builds its service and characteristics once. A write to RX passes the
    /// chip's payload check and goes to TX's Notify, which chains each ValueChanged onto the
    /// previous one on the thread pool. The mode characteristic reads and writes the peripheral's
    /// own Mode bytes, which every link to that peripheral shares. Characteristic lists, reads,
    /// writes and subscriptions answer Unreachable while the owning device is disconnected, and
    /// every operation is complete before it returns.
    /// </summary>
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError }

    public enum GattOpenStatus { Success, AlreadyOpened }

    public enum GattSharingMode { SharedReadAndWrite }

    /// <summary>
    /// Lost has no counterpart in Windows, whose session status has only Closed and Active; here it
    /// marks a link that the radio dropped.
    /// </summary>
    public enum GattSessionStatus { Closed, Active, Lost }

    [Flags]
    public enum GattCharacteristicProperties { Read = 2, Write = 8, Notify = 16, Indicate = 32 }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    public class GattSession
    {
        public GattSessionStatus SessionStatus { get; internal set; }
    }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public class GattReadResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IBuffer Value { get; internal set; }
    }

    public class GattValueChangedEventArgs : EventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public class GattDeviceService : IDisposable
    {
        readonly BluetoothLEDevice device;
        readonly List<GattCharacteristic> characteristics = new List<GattCharacteristic>();
        bool opened;

        internal GattDeviceService(BluetoothLEDevice device, Peripheral peripheral)
        {
            this.device = device;
            Uuid = peripheral.Chip.Service;
            Session = new GattSession();
            var tx = new GattCharacteristic(this, peripheral.Chip.Tx, GattCharacteristicProperties.Notify);
            characteristics.Add(new GattCharacteristic(this, peripheral.Chip.Rx, GattCharacteristicProperties.Write)
            {
                write = value => value.Length > peripheral.Chip.Payload ? GattCommunicationStatus.ProtocolError : tx.Notify(value)
            });
            characteristics.Add(tx);
            if (peripheral.Chip.Mode != Guid.Empty)
            {
                characteristics.Add(new GattCharacteristic(this, peripheral.Chip.Mode, GattCharacteristicProperties.Read | GattCharacteristicProperties.Write)
                {
                    read = () => peripheral.Mode,
                    write = value => { peripheral.Mode = value; return GattCommunicationStatus.Success; }
                });
            }
        }

        public Guid Uuid { get; private set; }
        public GattSession Session { get; private set; }

        internal bool IsConnected { get { return device.ConnectionStatus == BluetoothConnectionStatus.Connected; } }

        /// <summary>
        /// sharingMode is ignored and no sharing violation is ever reported, whereas Windows can
        /// refuse an open that conflicts with another client's mode.
        /// </summary>
        public IAsyncOperation<GattOpenStatus> OpenAsync(GattSharingMode sharingMode)
        {
            var status = opened ? GattOpenStatus.AlreadyOpened : GattOpenStatus.Success;
            opened = true;
            return new CompletedOperation<GattOpenStatus>(status);
        }

        /// <summary>
        /// cacheMode is ignored and the answer always follows the live link, whereas Windows can
        /// answer from its cache in Cached mode.
        /// </summary>
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            return new CompletedOperation<GattCharacteristicsResult>(IsConnected
                ? new GattCharacteristicsResult { Status = GattCommunicationStatus.Success, Characteristics = characteristics }
                : new GattCharacteristicsResult { Status = GattCommunicationStatus.Unreachable, Characteristics = new List<GattCharacteristic>() });
        }

        public void Dispose()
        {
            opened = false;
        }
    }

    public class GattCharacteristic
    {
        readonly GattDeviceService service;
        internal Func<byte[]> read;
        internal Func<byte[], GattCommunicationStatus> write;
        GattClientCharacteristicConfigurationDescriptorValue subscription;
        /// <summary>
        /// The last notification handed to the thread pool; the next one waits for it.
        /// </summary>
        Task lastNotification = Task.CompletedTask;

        internal GattCharacteristic(GattDeviceService service, Guid uuid, GattCharacteristicProperties properties)
        {
            this.service = service;
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public Guid Uuid { get; private set; }
        public GattCharacteristicProperties CharacteristicProperties { get; private set; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            subscription = clientCharacteristicConfigurationDescriptorValue;
            return Completed(service.IsConnected ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable);
        }

        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            return new CompletedOperation<GattReadResult>(service.IsConnected
                ? new GattReadResult { Status = GattCommunicationStatus.Success, Value = new ByteBuffer(read()) }
                : new GattReadResult { Status = GattCommunicationStatus.Unreachable });
        }

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            return Completed(service.IsConnected ? write(((ByteBuffer)value).Bytes) : GattCommunicationStatus.Unreachable);
        }

        internal GattCommunicationStatus Notify(byte[] value)
        {
            if (subscription != GattClientCharacteristicConfigurationDescriptorValue.None)
            {
                var args = new GattValueChangedEventArgs { CharacteristicValue = new ByteBuffer(value) };
                lock (this)
                {
                    lastNotification = lastNotification.ContinueWith(t => ValueChanged?.Invoke(this, args));
                }
            }
            return GattCommunicationStatus.Success;
        }

        static IAsyncOperation<GattCommunicationStatus> Completed(GattCommunicationStatus status)
        {
            return new CompletedOperation<GattCommunicationStatus>(status);
        }
    }
}
