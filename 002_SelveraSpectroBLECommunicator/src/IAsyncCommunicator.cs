/*
 * Declares the contract for an asynchronous device link: start and stop, a combined write-and-read
 * command, separate write and read calls, and events for incoming data and connection changes.
 * Reads return a success flag together with the bytes received.
 */
using System;
using System.Threading.Tasks;

namespace Selvera.Spectro.BLECommunicator
{
    interface IAsyncCommunicator
    {
        int DelayInMilliSeconds { get; set; }

        DeviceInfo DeviceInfo { get; }

        bool IsAvailable();

        Task<bool> StartAsync();
        bool Stop();

        /// <summary>
        /// Takes the number of bytes to wait for and a read timeout. The tuple's bool reports
        /// success and the array holds the response.
        /// </summary>
        Task<Tuple<bool, Byte[]>> ExecuteCommandAsync(Byte[] command, int expectedResponseLength, int readTimeout);

        event EventHandler<DataAvailableEventArgs> ReadDataAvailable;

        event EventHandler<ConnectionStatusChangedEventArgs> DeviceConnectionStatusChanged;

        Task<bool> ExecuteWriteAsync(Byte[] command);

        Task<Tuple<bool, Byte[]>> ExecuteReadAsync(int expectedResponseLength, int readTimeout);
    }

    /// <summary>
    /// These are the three link states that the unmanaged layer reports.
    /// </summary>
    public enum eDeviceConnectionStatus { Disconnected, Connected, NotAvailable};
}
