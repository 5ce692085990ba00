/*
 * Tests how a SpectroCommunicator handles a dropped link. With auto-reconnect it reports
 * NotAvailable, then Connected once the instrument is seen again. Without it, it reports
 * Disconnected. A Disconnect during a reconnect ends the wait for the instrument. Status events
 * are queued in a BlockingCollection so the test thread can take them in order.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Xunit;
using static Selvera.Spectro.BLECommunicator.Tests.World;

namespace Selvera.Spectro.BLECommunicator.Tests
{
    public class ReconnectTests
    {
        static BlockingCollection<eDeviceConnectionStatus> Statuses(SpectroCommunicator spectro)
        {
            var statuses = new BlockingCollection<eDeviceConnectionStatus>();
            // Each test attaches this handler before ConnectAsync, so every status change from
            // then on is queued.
            spectro.DeviceConnectionStatusChanged += (sender, status) => statuses.Add(status);
            return statuses;
        }

        [Fact]
        public async Task ALostLink_RaisesNotAvailable_ThenConnectedOnceDiscoverySeesTheInstrumentAgain()
        {
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(E02)))
            {
                var statuses = Statuses(spectro);
                Assert.True(await spectro.ConnectAsync());

                Peripherals.DropLink(E02);

                Assert.Equal(eDeviceConnectionStatus.NotAvailable, Next(statuses));
                Assert.Equal(eDeviceConnectionStatus.Connected, Next(statuses));
                Assert.Equal(eDeviceConnectionStatus.Connected, spectro.ConnectionStatus);
                // Writing and reading after the second Connected shows that the restored link
                // carries data, not just a status.
                Assert.True(await spectro.WriteCommandAsync(Encoding.ASCII.GetBytes("AGAIN")));
                Assert.Equal("AGAIN", Encoding.ASCII.GetString((await spectro.ReadResponseAsync(5, 2000)).Item2));
            }
        }

        [Fact]
        public async Task ALostLink_RaisesDisconnectedAndStaysSo_WithoutAutoReconnect()
        {
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(N03)))
            {
                spectro.NeedAutoReconnectSupport = false;
                var statuses = Statuses(spectro);
                Assert.True(await spectro.ConnectAsync());

                Peripherals.DropLink(N03);

                Assert.Equal(eDeviceConnectionStatus.Disconnected, Next(statuses));
                // A null from Next after its 1500 ms wait is taken to mean no event came in that
                // time, so no reconnect was attempted.
                Assert.Null(Next(statuses, 1500));
                Assert.Equal(eDeviceConnectionStatus.Disconnected, spectro.ConnectionStatus);
            }
        }

        [Fact]
        public async Task Disconnect_DuringAReconnect_StopsItsDiscovery()
        {
            const string id = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-f0:08:d1:6c:12:09";
            const string line = id + ", _DC_SPECTRO-E09, ESP32C, -50, true, false";
            Peripherals.BringIntoRange(line);
            var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(id));
            var statuses = Statuses(spectro);
            Assert.True(await spectro.ConnectAsync());
            // Taking the instrument away, rather than only dropping the link, keeps it out of
            // range, so the reconnect has nothing to find yet.
            Peripherals.TakeAway(id);
            Assert.Equal(eDeviceConnectionStatus.NotAvailable, Next(statuses));

            Assert.True(spectro.Disconnect());
            // Brought back after Disconnect: if the reconnect's discovery were still running, it
            // would now find the instrument and raise Connected.
            Peripherals.BringIntoRange(line);
            try
            {
                Assert.Null(Next(statuses, 1500));
                Assert.Equal(eDeviceConnectionStatus.Disconnected, spectro.ConnectionStatus);
            }
            finally
            {
                Peripherals.TakeAway(id);
            }
        }
    }
}
