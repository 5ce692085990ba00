/*
 * Teardown of a connection: unhooks the handlers, releases the service and the device, and clears
 * the characteristics so that IsAvailable is false. It returns its argument, so a failure path can
 * end with "return Cleanup(false)".
 */
namespace Selvera.Spectro.BLECommunicator
{
    internal partial class BluetoothLECommunicator
    {
        private bool Cleanup(bool result)
        {
            if (_tx != null)
            {
                _tx.ValueChanged -= TxCharacteristic_ValueChanged;
            }
            if (_device != null)
            {
                _device.GattServicesChanged -= _device_GattServicesChanged;
            }
            _service?.Dispose();
            _device?.Dispose();
            _service = null;
            _device = null;
            _tx = null;
            _rx = null;
            _brsp = null;
            return result;
        }
    }
}
