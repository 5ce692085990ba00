/*
 * Fixes the buffer sizes for device names and identifiers that are marshalled by value.
 * EnumeratedDevice therefore has a fixed native layout of 32 name bytes followed by 128 identifier
 * bytes.
 */
using System.Runtime.InteropServices;

namespace Selvera.Spectro.BLECommunicator.UnmanagedAccess
{
    static class Defines
    {
        internal const int ENUMERATED_DEVICE_NAME_LENGTH = 32;
        internal const int ENUMERATED_DEVICE_ID_LENGTH = 128;
    }

    public struct EnumeratedDevice
    {
        /// <summary>
        /// Always holds a zero-terminated ASCII name, because writers copy at most 31 bytes.
        /// </summary>
        [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = Defines.ENUMERATED_DEVICE_NAME_LENGTH)]
        public byte[] DeviceName;        

        /// <summary>
        /// Always holds a zero-terminated ASCII identifier, because writers copy at most 127 bytes.
        /// </summary>
        [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = Defines.ENUMERATED_DEVICE_ID_LENGTH)]
        public byte[] DeviceId;        
    }
}
