/*
 * Stand-in for Windows.Devices.Enumeration: device information with its property bag and pairing,
 * and a device watcher that scans the stand-in's peripherals in range on a background thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    /// <summary>
    /// Start queues an Added event for each in-range peripheral that matches the watcher's pairing
    /// state and name prefix, then starts a background thread that raises queued events one at a
    /// time, in order; Peripherals queues further Added, Updated and Removed events through
    /// OnAdded, OnUpdated and OnRemoved while it holds its lock. The thread raises
    /// EnumerationCompleted once the scan time has passed with nothing queued. It then waits for
    /// the null that Stop queues, leaves Peripherals.Watchers, sets Stopped and raises Stopped. A
    /// Stop before the scan time ends skips EnumerationCompleted.
    /// </summary>
    public enum DeviceInformationKind { AssociationEndpoint }

    /// <summary>
    /// Status never takes EnumerationCompleted or Aborted in this stub, so it stays Started after
    /// the scan, whereas Windows moves it to EnumerationCompleted.
    /// </summary>
    public enum DeviceWatcherStatus { Created, Started, Stopping, Stopped }

    public enum DeviceUnpairingResultStatus { Unpaired, AlreadyUnpaired, OperationAlreadyInProgress, AccessDenied, Failed }

    public class DeviceUnpairingResult
    {
        public DeviceUnpairingResultStatus Status { get; internal set; }
    }

    public class DeviceInformationPairing
    {
        readonly Peripheral peripheral;

        internal DeviceInformationPairing(Peripheral peripheral)
        {
            this.peripheral = peripheral;
        }

        public bool IsPaired { get { return peripheral.Paired; } }

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            var status = peripheral.Paired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired;
            peripheral.Paired = false;
            return new CompletedOperation<DeviceUnpairingResult>(new DeviceUnpairingResult { Status = status });
        }
    }

    public class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
        public IReadOnlyDictionary<string, object> Properties { get; internal set; }
    }

    public class DeviceInformation
    {
        readonly Dictionary<string, object> properties;

        internal DeviceInformation(Peripheral peripheral, Dictionary<string, object> properties)
        {
            Id = peripheral.Id;
            Name = peripheral.Name;
            Pairing = new DeviceInformationPairing(peripheral);
            this.properties = properties;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public IReadOnlyDictionary<string, object> Properties { get { return properties; } }
        public DeviceInformationPairing Pairing { get; private set; }

        public void Update(DeviceInformationUpdate updateInfo)
        {
            foreach (var property in updateInfo.Properties)
                properties[property.Key] = property.Value;
        }

        /// <summary>
        /// Understands the parts of an AQS filter that the libraries build: the pairing state and
        /// a name prefix (System.ItemNameDisplay:~&lt;"...").
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // The kind argument and every AQS clause other than the paired selector and the name
            // prefix are ignored, unlike Windows, which applies the whole filter; a filter without
            // the paired selector matches only unpaired peripherals here.
            var prefix = Regex.Match(aqsFilter, "System.ItemNameDisplay:~<\"([^\"]*)\"");
            return new DeviceWatcher(aqsFilter.Contains(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)),
                prefix.Success ? prefix.Groups[1].Value : "", additionalProperties.ToList());
        }
    }

    public class DeviceWatcher
    {
        /// <summary>
        /// How long a scan goes on before EnumerationCompleted.
        /// </summary>
        static readonly TimeSpan ScanTime = TimeSpan.FromMilliseconds(200);

        readonly bool paired;
        readonly string prefix;
        readonly List<string> requestedProperties;
        /// <summary>
        /// The current run's events, in order; null asks the run to stop.
        /// </summary>
        BlockingCollection<Action> events;

        internal DeviceWatcher(bool paired, string prefix, List<string> requestedProperties)
        {
            this.paired = paired;
            this.prefix = prefix;
            this.requestedProperties = requestedProperties;
            Status = DeviceWatcherStatus.Created;
        }

        public DeviceWatcherStatus Status { get; private set; }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public void Start()
        {
            lock (Peripherals.Sync)
            {
                if (Status == DeviceWatcherStatus.Started || Status == DeviceWatcherStatus.Stopping)
                    throw new InvalidOperationException("The watcher has not stopped yet.");
                Status = DeviceWatcherStatus.Started;
                events = new BlockingCollection<Action>();
                Peripherals.Watchers.Add(this);
                foreach (var peripheral in Peripherals.InRange)
                    OnAdded(peripheral);
                var run = events;
                new Thread(() => Run(run)) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            lock (Peripherals.Sync)
            {
                if (Status == DeviceWatcherStatus.Started)
                {
                    Status = DeviceWatcherStatus.Stopping;
                    events.Add(null);
                }
            }
        }

        void Run(BlockingCollection<Action> run)
        {
            var scanEnd = DateTime.Now + ScanTime;
            var completed = false;
            while (true)
            {
                Action raise;
                if (completed)
                {
                    raise = run.Take();
                }
                else if (!run.TryTake(out raise, TimeSpan.FromTicks(Math.Max(0, (scanEnd - DateTime.Now).Ticks))))
                {
                    completed = true;
                    EnumerationCompleted?.Invoke(this, null);
                    continue;
                }
                if (raise == null)
                    break;
                raise();
            }
            lock (Peripherals.Sync)
            {
                Peripherals.Watchers.Remove(this);
                Status = DeviceWatcherStatus.Stopped;
            }
            Stopped?.Invoke(this, null);
        }

        bool Matches(Peripheral peripheral)
        {
            return peripheral.Paired == paired && peripheral.Name.StartsWith(prefix);
        }

        Dictionary<string, object> RequestedProperties(Peripheral peripheral)
        {
            return peripheral.Properties().Where(p => requestedProperties.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
        }

        internal void OnAdded(Peripheral peripheral)
        {
            if (Matches(peripheral))
            {
                var info = new DeviceInformation(peripheral, RequestedProperties(peripheral));
                events.Add(() => Added?.Invoke(this, info));
            }
        }

        internal void OnUpdated(Peripheral peripheral)
        {
            if (Matches(peripheral))
            {
                var update = new DeviceInformationUpdate { Id = peripheral.Id, Properties = RequestedProperties(peripheral) };
                events.Add(() => Updated?.Invoke(this, update));
            }
        }

        internal void OnRemoved(Peripheral peripheral)
        {
            if (Matches(peripheral))
            {
                var update = new DeviceInformationUpdate { Id = peripheral.Id, Properties = new Dictionary<string, object>() };
                events.Add(() => Removed?.Invoke(this, update));
            }
        }
    }
}
