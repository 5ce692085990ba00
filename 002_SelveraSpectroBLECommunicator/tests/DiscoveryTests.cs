/*
 * Tests BluetoothLEDeviceDiscovery's filtering, ordering and live updates against the instruments
 * Peripherals puts in range. The listed name drops the advertised "_DC_" prefix. The filter
 * matches any part of the name regardless of case, and the list is sorted by name.
 */
using System.Linq;
using Windows.Devices.Bluetooth;
using Xunit;
using static Selvera.Spectro.BLECommunicator.Tests.World;

namespace Selvera.Spectro.BLECommunicator.Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void Discovery_ListsTheConnectableUnpairedInstrumentsWhoseNameHoldsTheFilter_SortedByName()
        {
            var devices = Discover(new BluetoothLEDeviceDiscovery("spectro"));

            // Not the one that is not connectable, the paired one, nor the one without "_DC_".
            Assert.Equal(new[] { "SPECTRO-E02", "SPECTRO-N03", "SPECTRO-P01" }, devices.Select(d => d.Name));
            Assert.Equal(new[] { E02, N03, P01 }, devices.Select(d => d.DeviceId));
            Assert.Equal(-52, devices[2].RSSI);
            // A filter that spans the dash, "o-n", still matches part of SPECTRO-N03 and nothing
            // else.
            Assert.Equal(new[] { "SPECTRO-N03" }, Discover(new BluetoothLEDeviceDiscovery("o-n")).Select(d => d.Name));
        }

        [Fact]
        public void Discovery_AppliesUpdates_TakingInAnInstrumentThatBecameConnectableAndAveragingTheSignal()
        {
            // Its connectable flag is unknown at first: the property is there with no value.
            const string id = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-c8:fd:19:0a:41:09";
            try
            {
                var devices = Discover(new BluetoothLEDeviceDiscovery("SPECTRO-P0"), () =>
                {
                    // Added while discovery runs, with its connectable field left empty, so it
                    // joins the list only once SetConnectable makes it true.
                    Peripherals.BringIntoRange(id + ", _DC_SPECTRO-P09, PANASONIC, -60, , false");
                    Peripherals.SetConnectable(P04, true);
                    Peripherals.SetConnectable(id, true);
                    Peripherals.SetSignalStrength(P01, -41);
                });

                Assert.Equal(new[] { "SPECTRO-P01", "SPECTRO-P04", "SPECTRO-P09" }, devices.Select(d => d.Name));
                // The new strength is averaged with the earlier one: (-52 + -41) / 2 = -93 / 2,
                // which integer division truncates to -46.
                Assert.Equal(-46, devices[0].RSSI);
            }
            finally
            {
                // Puts P04 and P01 back to their usual values for the other tests.
                Peripherals.SetConnectable(P04, false);
                Peripherals.SetSignalStrength(P01, -52);
                Peripherals.TakeAway(id);
            }
        }

        [Fact]
        public void Discovery_DropsAnInstrumentThatLeftRange()
        {
            const string id = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-c8:fd:19:0a:41:07";
            var discovery = new BluetoothLEDeviceDiscovery("P07");
            var seen = false;
            discovery.EnumerationChanged += (sender, e) =>
            {
                if (e.IsEnumerating && e.Devices.Any(d => d.DeviceId == id))
                {
                    seen = true;
                    // Taking it away from inside the handler makes it leave range while discovery
                    // is still running, so the final list must no longer hold it.
                    Peripherals.TakeAway(id);
                }
            };

            var devices = Discover(discovery, () => Peripherals.BringIntoRange(id + ", _DC_SPECTRO-P07, PANASONIC, -50, true, false"));

            Assert.True(seen);
            Assert.Empty(devices);
        }
    }
}
