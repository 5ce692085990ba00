/*
 * A value describing one discovered device for the host: the constructor strips a single leading
 * "_DC_", so "_DC_ABC" becomes "ABC", and IsValid requires a non-empty id, which a default
 * instance lacks.
 */
namespace Selvera.Spectro.BLECommunicator
{
    public struct DeviceInfo
    {
        public DeviceInfo(string name, string id, int rssi)
            : this()
        {
            string sensorPrefix = "_DC_";
            if(name.StartsWith(sensorPrefix))
                Name = name.Substring(sensorPrefix.Length);
            else
                Name = name;

            DeviceId = id;
            RSSI = rssi;
        }

        public string Name { get; private set; }
        public string DeviceId { get; private set; }
        public int RSSI { get; set; }
        public bool IsValid { get { return DeviceId != null && DeviceId.Length > 0; } }
    }
}
