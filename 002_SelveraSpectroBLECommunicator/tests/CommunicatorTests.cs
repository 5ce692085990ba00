using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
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
        public void ConnectAsync_ConnectsOnEachChip(string id)
        {
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(id)))
            {
                Assert.True(spectro.ConnectAsync().Result);

                Assert.Equal(eDeviceConnectionStatus.Connected, spectro.ConnectionStatus);
                Assert.Equal(id, spectro.DeviceInfo.DeviceId);
            }
        }

        [Fact]
        public void ConnectAsync_SetsBrspModeOnThePanasonicChipAndUnpairsAPairedInstrument()
        {
            const string id = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-c8:fd:19:0a:41:08";
            Peripherals.BringIntoRange(id + ", _DC_SPECTRO-P08, PANASONIC, -50, true, true");
            try
            {
                using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(id)))
                {
                    Assert.True(spectro.ConnectAsync().Result);
                }

                Assert.Equal(new byte[] { 1 }, ReadCharacteristic(id, BLEConfig.chipBLEGuids[BLEConfig.BLECHIP.PANASONIC].BRSP_MODE_UUID));
                Assert.False(BluetoothLEDevice.FromIdAsync(id).AsTask().Result.DeviceInformation.Pairing.IsPaired);
            }
            finally
            {
                Peripherals.TakeAway(id);
            }
        }

        [Theory]
        [InlineData("BluetoothLE#BluetoothLE00:1a:7d:da:71:13-00:00:00:00:00:00")]
        [InlineData(P04)]
        public void ConnectAsync_FailsOnAnUnknownOrNotConnectableInstrument(string id)
        {
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(id)))
            {
                Assert.False(spectro.ConnectAsync().Result);

                Assert.Equal(eDeviceConnectionStatus.Disconnected, spectro.ConnectionStatus);
                Assert.False(spectro.WriteCommandAsync(new byte[] { 1 }).Result);
            }
        }

        [Theory]
        [InlineData(P01, 45)]
        [InlineData(E02, 300)]
        public void WriteCommandAsync_SplitsTheCommandByTheChipsPayloadAndItArrivesWhole(string id, int length)
        {
            var command = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(id)))
            {
                Assert.True(spectro.ConnectAsync().Result);

                Assert.True(spectro.WriteCommandAsync(command).Result);

                var reply = spectro.ReadResponseAsync(length, 2000).Result;
                Assert.True(reply.Item1);
                Assert.Equal(command, reply.Item2);
            }
        }

        [Fact]
        public void ReadResponseAsync_TakesTheExactLength_AndGivesFalseWithFewerBytesAtTheTimeout()
        {
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(N03)))
            {
                Assert.True(spectro.ConnectAsync().Result);
                Assert.True(spectro.WriteCommandAsync(Encoding.ASCII.GetBytes("ABCDEFGH")).Result);

                var first = spectro.ReadResponseAsync(5, 2000).Result;
                var rest = spectro.ReadResponseAsync(5, 300).Result;

                Assert.True(first.Item1);
                Assert.Equal("ABCDE", Encoding.ASCII.GetString(first.Item2));
                Assert.False(rest.Item1);
                Assert.Equal("FGH", Encoding.ASCII.GetString(rest.Item2));
            }
        }

        [Fact]
        public void SetDelayInMilliSeconds_SpacesAWriteAfterIncomingData()
        {
            using (var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(E02)))
            {
                Assert.False(spectro.SetDelayInMilliSeconds(300));
                Assert.True(spectro.ConnectAsync().Result);
                Assert.True(spectro.SetDelayInMilliSeconds(300));
                Assert.True(spectro.WriteCommandAsync(new byte[] { 1 }).Result);
                Assert.True(spectro.ReadResponseAsync(1, 2000).Result.Item1);

                var watch = Stopwatch.StartNew();
                Assert.True(spectro.WriteCommandAsync(new byte[] { 2 }).Result);

                Assert.InRange(watch.ElapsedMilliseconds, 250, 2000);
            }
        }

        [Fact]
        public void Disconnect_ReleasesTheLinkAndRefusesWritesAndReads()
        {
            var spectro = SpectroCommunicator.CreateSpectroCommunicator(Device(P01));
            Assert.True(spectro.ConnectAsync().Result);

            Assert.True(spectro.Disconnect());

            Assert.Equal(eDeviceConnectionStatus.Disconnected, spectro.ConnectionStatus);
            Assert.False(spectro.WriteCommandAsync(new byte[] { 1 }).Result);
            Assert.False(spectro.ReadResponseAsync(1, 100).Result.Item1);
            Assert.False((bool)BluetoothLEDevice.FromIdAsync(P01).AsTask().Result.DeviceInformation.Properties["System.Devices.Aep.IsConnected"]);
            Assert.True(spectro.ConnectAsync().Result);
            spectro.Dispose();
            Assert.Equal(eDeviceConnectionStatus.Disconnected, spectro.ConnectionStatus);
        }
    }
}
