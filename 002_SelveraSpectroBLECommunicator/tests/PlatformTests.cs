/*
 * Checks that BluetoothRadioManager switches the radio and raises its change event once per
 * switch, and that PlatformSupportHelper reports Bluetooth Low Energy support on the machine
 * running the tests.
 */
using System.Threading.Tasks;
using Xunit;

namespace Selvera.Spectro.BLECommunicator.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void BluetoothRadioManager_SetsTheRadioStateAndRaisesItsEvent()
        {
            var radio = new BluetoothRadioManager();
            var changes = 0;
            radio.BluetoothRadioStatusChanged += (sender, e) => changes++;
            Assert.True(radio.IsAvailable);
            Assert.True(radio.IsON);
            try
            {
                Assert.True(radio.SetRadioState(false));

                Assert.False(radio.IsON);
                Assert.Equal(1, changes);
            }
            finally
            {
                // Turned back on in finally so the tests that need Bluetooth still have a running
                // radio.
                radio.SetRadioState(true);
            }
            Assert.True(radio.IsON);
        }

        [Fact]
        public async Task PlatformSupportHelper_FindsBluetoothLowEnergy()
        {
            Assert.True(await PlatformSupportHelper.IsBluetoothLowEnergySupported());
        }
    }
}
