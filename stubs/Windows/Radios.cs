/*
 * Stand-in for Windows.Devices.Radios: access is allowed, and there is one Bluetooth radio, On at
 * first; setting its state raises StateChanged.
 */
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioAccessStatus { Allowed }

    public enum RadioKind { Bluetooth }

    public enum RadioState { On, Off }

    public class Radio
    {
        static readonly Radio bluetooth = new Radio();

        public RadioKind Kind { get { return RadioKind.Bluetooth; } }
        public RadioState State { get; private set; } = RadioState.On;
        public event TypedEventHandler<Radio, object> StateChanged;

        /// <summary>
        /// This stub always grants access without asking, whereas Windows can deny the request by
        /// the user or by the system.
        /// </summary>
        public static IAsyncOperation<RadioAccessStatus> RequestAccessAsync()
        {
            return new CompletedOperation<RadioAccessStatus>(RadioAccessStatus.Allowed);
        }

        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            return new CompletedOperation<IReadOnlyList<Radio>>(new List<Radio> { bluetooth });
        }

        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            State = value;
            StateChanged?.Invoke(this, null);
            return new CompletedOperation<RadioAccessStatus>(RadioAccessStatus.Allowed);
        }
    }
}
