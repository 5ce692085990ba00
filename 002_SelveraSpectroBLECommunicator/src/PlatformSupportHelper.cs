/*
 * Checks whether the host can run the BLE code. The default Bluetooth adapter must support Low
 * Energy, and the Windows version read through WMI must be 10 with build 16299 or later.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;

namespace Selvera.Spectro.BLECommunicator
{
    public class PlatformSupportHelper
    {
        public static async Task<bool> IsBluetoothLowEnergySupported()
        {
            var ba = await BluetoothAdapter.GetDefaultAsync().AsTask().ConfigureAwait(false);
            // No default adapter counts as no BLE support.
            if (ba == null)
            {
                return false;
            }
            return ba.IsLowEnergySupported;
        }
        public static bool IsOSSupported()
        {
            var version_arrays = GetOSVersion().Split('.').Select(item =>
            {
                int outInt = 0;
                // Parts that are not numeric count as 0 instead of throwing.
                if (Int32.TryParse(item, out outInt))
                {
                    return outInt;
                }
                return 0;
            }).ToArray();
            // Needs at least three parts, a major version of 10 and a third part of 16299 or more.
            // So "10.0.19045" passes and "6.1.7601" fails. An empty version string splits into one
            // part and also fails.
            if (version_arrays.Count() >= 3 && version_arrays[0] == 10 && version_arrays[2] >= 16299)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static String GetOSVersion()
        {
            // Stays empty if the WMI query throws or returns no objects. When several objects are
            // returned, the last Version read wins.
            string version = "";
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem"))
                using (var managementObjects = searcher.Get())
                {
                    foreach (var managementObject in managementObjects)
                    {
                        version = managementObject["Version"].ToString();
                        managementObject.Dispose();
                    }
                }
            }catch(Exception e)
            {
                Debugger.PrintWithTimeStamp(e.Message);
            }
            return version;
        }
    }
}
