/*
 * Runs the library's whole client sequence from the command line: a discovery filtered by the
 * first argument, then connect, write, read and disconnect on the first instrument listed.
 * Discovery reports through the EnumerationChanged event, so Main blocks on an event that the
 * handler sets once enumeration has ended, for at most ten seconds. The exit code is 0 only when a
 * reply of the command's length arrives.
 */
using System;
using System.Text;
using System.Threading;

namespace Selvera.Spectro.BLECommunicator.Example
{
    /// <summary>
    /// Discovers the instruments whose name contains the first argument, connects to the first one,
    /// writes the second argument as a command, reads a reply of that length and disconnects.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            var filter = args.Length > 0 ? args[0] : "";
            var command = Encoding.ASCII.GetBytes(args.Length > 1 ? args[1] : "PING");

            var discovery = new BluetoothLEDeviceDiscovery(filter);
            var enumerated = new ManualResetEventSlim();
            // Starts as an empty array, so a discovery that does not finish within the wait gives
            // zero devices and exit code 1 instead of a null.
            DeviceInfo[] devices = { };
            discovery.EnumerationChanged += (sender, e) =>
            {
                if (!e.IsEnumerating)
                {
                    devices = e.Devices;
                    enumerated.Set();
                }
            };
            discovery.StartEnumeration();
            enumerated.Wait(TimeSpan.FromSeconds(10));
            foreach (var device in devices)
            {
                Console.WriteLine("Found {0} ({1}, {2} dBm)", device.Name, device.DeviceId, device.RSSI);
            }
            if (devices.Length == 0)
            {
                Console.WriteLine("No instrument found.");
                return 1;
            }

            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(devices[0]))
            {
                if (!spectro.ConnectAsync().Result)
                {
                    Console.WriteLine("Could not connect to {0}: {1}", devices[0].Name, spectro.ConnectionStatus);
                    return 1;
                }
                Console.WriteLine("Connected to {0}: {1}", spectro.DeviceInfo.Name, spectro.ConnectionStatus);
                Console.WriteLine("Wrote {0}: {1}", Encoding.ASCII.GetString(command), spectro.WriteCommandAsync(command).Result);
                // Asks for as many bytes as the command has, within 2000 ms. Item1 tells whether
                // all of them arrived and Item2 holds the bytes read.
                var reply = spectro.ReadResponseAsync(command.Length, 2000).Result;
                Console.WriteLine("Read {0}: {1}", Encoding.ASCII.GetString(reply.Item2), reply.Item1);
                spectro.Disconnect();
                Console.WriteLine("Disconnected: {0}", spectro.ConnectionStatus);
                return reply.Item1 ? 0 : 1;
            }
        }
    }
}
