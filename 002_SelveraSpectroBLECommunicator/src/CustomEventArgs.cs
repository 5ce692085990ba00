/*
 * Event argument types that carry a received byte array or a connection flag; each value is fixed
 * by the constructor and read-only to handlers.
 */
using System;

namespace Selvera.Spectro.BLECommunicator
{
    class DataAvailableEventArgs : EventArgs
    {
        public byte[] Data { get; private set; }
        public DataAvailableEventArgs(byte[] data)
        {
            Data = data;
        }
    }
    class ConnectionStatusChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; private set; }

        public ConnectionStatusChangedEventArgs(bool isconnected)
        {
            IsConnected = isconnected;
        }
    }
}
