/*
 * Tests SpectroCommunicator against the instruments that World and Peripherals provide: connecting
 * on each chip type, failing without leaving a link open, splitting writes, reading exact lengths,
 * spacing writes and disconnecting. The instruments echo every command, so a test writes bytes and
 * expects the same bytes back. Tests that bring an extra instrument into range take it away in a
 * finally block, so later tests see the usual set.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Xunit;
using static Selvera.Spectro.BLECommunicator.Tests.World;

namespace Selvera.Spectro.BLECommunicator.Tests
{
    public class CommunicatorTests
    {
        [Theory]
        [InlineData(E02)]
        [InlineData(N03)]
        [InlineData(P01)]
        public async Task ConnectAsync_ConnectsOnEachChip(string id)
        {
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(id)))
            {
                Assert.True(await spectro.ConnectAsync());

                Assert.Equal(eDeviceConnectionStatus.Connected, spectro.ConnectionStatus);
                Assert.Equal(id, spectro.DeviceInfo.DeviceId);
            }
        }

        [Fact]
        public async Task ConnectAsync_SetsBrspModeOnThePanasonicChipAndUnpairsAPairedInstrument()
        {
            const string id = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-c8:fd:19:0a:41:08";
            // As these tests use them, the fields are id, advertised name, chip, signal strength,
            // connectable and paired, so this instrument starts out paired.
            Peripherals.BringIntoRange(id + ", _DC_SPECTRO-P08, PANASONIC, -50, true, true");
            try
            {
                using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(id)))
                {
                    Assert.True(await spectro.ConnectAsync());
                }

                // The characteristic is read after the communicator is disposed, so the mode
                // written during the connect has stayed on the instrument.
                Assert.Equal(new byte[] { 1 }, ReadCharacteristic(id, BLEConfig.chipBLEGuids[BLEConfig.BLECHIP.PANASONIC].BRSP_MODE_UUID));
                Assert.False((await BluetoothLEDevice.FromIdAsync(id).AsTask()).DeviceInformation.Pairing.IsPaired);
            }
            finally
            {
                Peripherals.TakeAway(id);
            }
        }

        [Fact]
        public async Task ConnectAsync_FailsOnAnEmptyBrspValue_AndReleasesTheLinkSoThatARetryFailsToo()
        {
            const string id = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-c8:fd:19:0a:41:0a";
            Peripherals.BringIntoRange(id + ", _DC_SPECTRO-P0A, PANASONIC, -50, true, false");
            try
            {
                // Another client leaves the BRSP mode characteristic empty.
                OnCharacteristic(id, BLEConfig.chipBLEGuids[BLEConfig.BLECHIP.PANASONIC].BRSP_MODE_UUID, mode => mode.WriteValueAsync(new byte[0].AsBuffer()).AsTask().Result);
                using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(id)))
                {
                    Assert.False(await spectro.ConnectAsync());
                    // The OS property shows that the failed connect also dropped the Bluetooth
                    // link, not just the communicator's own state.
                    Assert.False((bool)(await BluetoothLEDevice.FromIdAsync(id).AsTask()).DeviceInformation.Properties["System.Devices.Aep.IsConnected"]);
                    // The retry fails the same way, so the first attempt left no half-open link
                    // for it to reuse.
                    Assert.False(await spectro.ConnectAsync());
                    Assert.Equal(eDeviceConnectionStatus.Disconnected, spectro.ConnectionStatus);
                }
            }
            finally
            {
                Peripherals.TakeAway(id);
            }
        }

        [Theory]
        [InlineData("BluetoothLE#BluetoothLE00:1a:7d:da:71:13-00:00:00:00:00:00")]
        [InlineData(P04)]
        public async Task ConnectAsync_FailsOnAnUnknownOrNotConnectableInstrument(string id)
        {
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(id)))
            {
                Assert.False(await spectro.ConnectAsync());

                Assert.Equal(eDeviceConnectionStatus.Disconnected, spectro.ConnectionStatus);
                // After a failed connect, writes are refused with false rather than throwing.
                Assert.False(await spectro.WriteCommandAsync(new byte[] { 1 }));
            }
        }

        [Theory]
        [InlineData(P01, 45)]
        [InlineData(E02, 300)]
        public async Task WriteCommandAsync_SplitsTheCommandByTheChipsPayloadAndItArrivesWhole(string id, int length)
        {
            // The bytes count up from 0, so any byte lost, doubled or reordered across the written
            // chunks makes the echo comparison fail.
            var command = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(id)))
            {
                Assert.True(await spectro.ConnectAsync());

                Assert.True(await spectro.WriteCommandAsync(command));

                var reply = await spectro.ReadResponseAsync(length, 2000);
                Assert.True(reply.Item1);
                Assert.Equal(command, reply.Item2);
            }
        }

        [Fact]
        public async Task ReadResponseAsync_TakesTheExactLength_AndGivesFalseWithFewerBytesAtTheTimeout()
        {
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(N03)))
            {
                Assert.True(await spectro.ConnectAsync());
                Assert.True(await spectro.WriteCommandAsync(Encoding.ASCII.GetBytes("ABCDEFGH")));

                var first = await spectro.ReadResponseAsync(5, 2000);
                // The echo holds eight bytes and the first read takes five. The three left over
                // stay buffered for this read, which then spends its 300 ms waiting for two more
                // and returns false with what it has.
                var rest = await spectro.ReadResponseAsync(5, 300);

                Assert.True(first.Item1);
                Assert.Equal("ABCDE", Encoding.ASCII.GetString(first.Item2));
                Assert.False(rest.Item1);
                Assert.Equal("FGH", Encoding.ASCII.GetString(rest.Item2));
            }
        }

        [Fact]
        public async Task ExecuteCommandAsync_GivesTheReply_AndFalseWhenItIsShortAtTheTimeout()
        {
            // Drives the internal BluetoothLECommunicator directly, starting it with StartAsync
            // and stopping it with Stop in finally instead of through using.
            var communicator = new BluetoothLECommunicator(Device(N03));
            try
            {
                Assert.True(await communicator.StartAsync());

                var whole = await communicator.ExecuteCommandAsync(Encoding.ASCII.GetBytes("HELLO"), 5, 2000);
                // Waits for ten bytes, but the echo of HELLO brings only five, so after 300 ms it
                // returns false with those five.
                var tooShort = await communicator.ExecuteCommandAsync(Encoding.ASCII.GetBytes("HELLO"), 10, 300);

                Assert.True(whole.Item1);
                Assert.Equal("HELLO", Encoding.ASCII.GetString(whole.Item2));
                Assert.False(tooShort.Item1);
                Assert.Equal("HELLO", Encoding.ASCII.GetString(tooShort.Item2));
            }
            finally
            {
                communicator.Stop();
            }
        }

        [Fact]
        public async Task SetDelayInMilliSeconds_SpacesAWriteAfterIncomingData()
        {
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(E02)))
            {
                // Refused before connecting, so a delay can only be set on a live connection.
                Assert.False(spectro.SetDelayInMilliSeconds(300));
                Assert.True(await spectro.ConnectAsync());
                Assert.True(spectro.SetDelayInMilliSeconds(300));
                Assert.True(await spectro.WriteCommandAsync(new byte[] { 1 }));
                Assert.True((await spectro.ReadResponseAsync(1, 2000)).Item1);

                var watch = Stopwatch.StartNew();
                Assert.True(await spectro.WriteCommandAsync(new byte[] { 2 }));

                // This write follows the reply just read, so it must wait out the 300 ms delay;
                // the range runs from 250 to 2000 ms.
                Assert.InRange(watch.ElapsedMilliseconds, 250, 2000);
            }
        }

        [Fact]
        public async Task Disconnect_ReleasesTheLinkAndRefusesWritesAndReads()
        {
            // Not wrapped in using because the test checks the state after Disconnect and again
            // after Dispose.
            var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(P01));
            Assert.True(await spectro.ConnectAsync());

            Assert.True(spectro.Disconnect());

            Assert.Equal(eDeviceConnectionStatus.Disconnected, spectro.ConnectionStatus);
            Assert.False(await spectro.WriteCommandAsync(new byte[] { 1 }));
            Assert.False((await spectro.ReadResponseAsync(1, 100)).Item1);
            Assert.False((bool)(await BluetoothLEDevice.FromIdAsync(P01).AsTask()).DeviceInformation.Properties["System.Devices.Aep.IsConnected"]);
            // A disconnected communicator can connect again, and Dispose afterwards must leave it
            // Disconnected.
            Assert.True(await spectro.ConnectAsync());
            spectro.Dispose();
            Assert.Equal(eDeviceConnectionStatus.Disconnected, spectro.ConnectionStatus);
        }
    }
}
