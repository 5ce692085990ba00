/*
 * Finds the machine's Bluetooth radio through the Windows Radio API and reports whether it exists
 * and is switched on. It can switch the radio on or off and relays the radio's state changes as
 * BluetoothRadioStatusChanged. Every asynchronous Windows call is blocked on synchronously, both
 * in the constructor and in SetRadioState.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Radios;

namespace Selvera.Spectro.BLECommunicator
{
    public class BluetoothRadioManager
    {
        private Radio _bluetoothRadio = default(Radio);
        /// <summary>
        /// Starts with an empty handler so the event can be raised without a null check.
        /// </summary>
        public event EventHandler BluetoothRadioStatusChanged = (a, b) => { };

        public bool IsAvailable
        {
            get
            {
                return _bluetoothRadio != default(Radio);
            }
        }

        public bool IsON
        {
            get
            {
                if (_bluetoothRadio == null)
                {
                    return false;
                }
                return _bluetoothRadio.State == RadioState.On;
            }
        }

        public BluetoothRadioManager()
        {
            // If access is refused, the constructor returns early and _bluetoothRadio stays null.
            // IsAvailable and IsON then report false, and SetRadioState returns false.
            var status = Radio.RequestAccessAsync().AsTask().ConfigureAwait(false).GetAwaiter().GetResult();
            if (status != RadioAccessStatus.Allowed)
            {
                return;
            }

            var Radios = Radio.GetRadiosAsync().AsTask().ConfigureAwait(false).GetAwaiter().GetResult();
            foreach (var radio in Radios)
            {
                // If several Bluetooth radios are listed, each gets the StateChanged handler but
                // only the last one is kept in _bluetoothRadio.
                if (radio.Kind == RadioKind.Bluetooth)
                {
                    _bluetoothRadio = radio;
                    radio.StateChanged += Radio_StateChanged;
                }
            }
        }

        private void Radio_StateChanged(Radio sender, object args)
        {
            BluetoothRadioStatusChanged(this, EventArgs.Empty);
        }

        public bool SetRadioState(bool on)
        {
            if (_bluetoothRadio == null)
            {
                return false;
            }
            // Returns true only when Windows answers Allowed; any other access status gives false.
            var status = _bluetoothRadio.SetStateAsync(on? RadioState.On : RadioState.Off).AsTask().ConfigureAwait(false).GetAwaiter().GetResult();
            if (status != RadioAccessStatus.Allowed)
            {
                return false;
            }
            return true;
        }
    }
}
