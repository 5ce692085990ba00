/*
 * Stand-in for the world around the Windows Bluetooth LE stack: the peripherals in range, read from
 * devices.txt beside this assembly, and the static calls through which a test acts as the world
 * does: a peripheral comes into range, changes its signal strength or connectable flag, goes away,
 * or loses its link. Running device watchers hear of each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Windows.Devices.Bluetooth
{
    public static class Peripherals
    {
        internal static readonly object Sync = new object();
        internal static readonly List<Peripheral> InRange = new List<Peripheral>();
        internal static readonly List<Enumeration.DeviceWatcher> Watchers = new List<Enumeration.DeviceWatcher>();

        static Peripherals()
        {
            var file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Peripherals).Assembly.CodeBase).LocalPath), "devices.txt");
            foreach (var line in File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                InRange.Add(new Peripheral(line));
            }
        }

        /// <summary>
        /// Brings a peripheral into range; the line has the form of a line of devices.txt.
        /// </summary>
        public static void BringIntoRange(string line)
        {
            lock (Sync)
            {
                var peripheral = new Peripheral(line);
                InRange.Add(peripheral);
                foreach (var watcher in Watchers)
                    watcher.OnAdded(peripheral);
            }
        }

        public static void SetSignalStrength(string id, int signalStrength)
        {
            Change(id, p => p.SignalStrength = signalStrength);
        }

        public static void SetConnectable(string id, bool connectable)
        {
            Change(id, p => p.Connectable = connectable);
        }

        /// <summary>
        /// Takes a peripheral out of range; a link to it is lost with it.
        /// </summary>
        public static void TakeAway(string id)
        {
            Peripheral peripheral;
            lock (Sync)
            {
                peripheral = Find(id);
                InRange.Remove(peripheral);
                foreach (var watcher in Watchers)
                    watcher.OnRemoved(peripheral);
            }
            DropLinks(peripheral);
        }

        /// <summary>
        /// Drops every link to the peripheral as the radio would; the peripheral stays in range.
        /// </summary>
        public static void DropLink(string id)
        {
            DropLinks(Find(id));
        }

        static void DropLinks(Peripheral peripheral)
        {
            List<BluetoothLEDevice> links;
            lock (Sync)
            {
                links = peripheral.Links.ToList();
            }
            foreach (var device in links)
                device.DropLink();
        }

        internal static Peripheral Find(string id)
        {
            lock (Sync)
            {
                return InRange.FirstOrDefault(p => p.Id == id);
            }
        }

        static void Change(string id, Action<Peripheral> change)
        {
            lock (Sync)
            {
                var peripheral = Find(id);
                change(peripheral);
                foreach (var watcher in Watchers)
                    watcher.OnUpdated(peripheral);
            }
        }
    }

    /// <summary>
    /// A GATT chip: the UUIDs of its service and characteristics, and the longest value that one
    /// write may carry.
    /// </summary>
    internal class Chip
    {
        internal Guid Service, Mode, Rx, Tx;
        internal int Payload;

        internal static readonly Dictionary<string, Chip> ByName = new Dictionary<string, Chip>
        {
            ["PANASONIC"] = new Chip
            {
                Service = new Guid("DA2B84F1-6279-48DE-BDC0-AFBEA0226079"),
                Mode = new Guid("A87988B9-694C-479C-900E-95DFA6C00A24"),
                Rx = new Guid("BF03260C-7205-4C25-AF43-93B1C299D159"),
                Tx = new Guid("18CDA784-4BD3-4370-85BB-BFED91EC86AF"),
                Payload = 20
            },
            ["NORDIC"] = new Chip
            {
                Service = new Guid("6E400001-B5A3-F393-E0A9-E50E24DCCA9E"),
                Rx = new Guid("6E400002-B5A3-F393-E0A9-E50E24DCCA9E"),
                Tx = new Guid("6E400003-B5A3-F393-E0A9-E50E24DCCA9E"),
                Payload = 20
            },
            ["ESP32C"] = new Chip
            {
                Service = new Guid("0000a002-0000-1000-8000-00805f9b34fb"),
                Rx = new Guid("0000c304-0000-1000-8000-00805f9b34fb"),
                Tx = new Guid("0000c306-0000-1000-8000-00805f9b34fb"),
                Payload = 256
            }
        };
    }

    internal class Peripheral
    {
        internal readonly string Id, Name;
        internal readonly Chip Chip;
        internal int SignalStrength;
        /// <summary>
        /// Null while unknown (an empty field): the property bag then holds the key with no value.
        /// </summary>
        internal bool? Connectable;
        internal bool Paired;
        /// <summary>
        /// The BRSP mode characteristic's value on a chip that has one.
        /// </summary>
        internal byte[] Mode = { 0 };
        internal readonly List<BluetoothLEDevice> Links = new List<BluetoothLEDevice>();

        internal Peripheral(string line)
        {
            var fields = line.Split(',').Select(f => f.Trim()).ToArray();
            Id = fields[0];
            Name = fields[1];
            Chip = Chip.ByName[fields[2]];
            SignalStrength = int.Parse(fields[3]);
            Connectable = fields[4].Length > 0 ? bool.Parse(fields[4]) : (bool?)null;
            Paired = bool.Parse(fields[5]);
        }

        internal Dictionary<string, object> Properties()
        {
            lock (Peripherals.Sync)
            {
                return new Dictionary<string, object>
                {
                    ["System.Devices.Aep.Bluetooth.LastSeenTime"] = DateTimeOffset.Now,
                    ["System.Devices.Aep.SignalStrength"] = SignalStrength,
                    ["System.Devices.Aep.Bluetooth.Le.IsConnectable"] = Connectable,
                    ["System.Devices.Aep.IsConnected"] = Links.Count > 0
                };
            }
        }
    }
}
