/*
 * Holds per-chip BLE settings, namely a service GUID, characteristic GUIDs and an MTU size, for
 * three chip types, and tracks which chip is in use. FilterDeviceService scans a device's GATT
 * services for any of the three known service GUIDs and, on a match, records that chip in the
 * shared static field. The accessor methods then return the GUIDs and MTU for the recorded chip.
 * Calling them before a successful filter yields the ESP32C defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Selvera.Spectro.BLECommunicator
{
    static class BLEConfig
    {
        /// <summary>
        /// Looked up by GetMTU using the current chip, so every chip must have an entry or the
        /// lookup throws.
        /// </summary>
        static internal Dictionary<BLECHIP, int> MTU = new Dictionary<BLECHIP, int>()
        {
            [BLECHIP.PANASONIC] = 20,
            [BLECHIP.NORDIC] = 20,
            [BLECHIP.ESP32C] = 256
        };

        /// <summary>
        /// Shared state across all accessors, reassigned only by FilterDeviceService after a
        /// service match.
        /// </summary>
        static BLECHIP chip = BLECHIP.ESP32C;

        internal class BLEGuids
        {
            public Guid SERVICE_GUID;
            public Guid BRSP_MODE_UUID;
            public Guid BRSP_RX_UUID;
            public Guid BRSP_TX_UUID;
        }

        internal enum BLECHIP
        {
            PANASONIC,
            NORDIC,
            ESP32C
        }

        /// <summary>
        /// Every BLECHIP value needs an entry here, since the accessors index this dictionary
        /// directly.
        /// </summary>
        static internal Dictionary<BLECHIP, BLEGuids> chipBLEGuids = new Dictionary<BLECHIP, BLEGuids>()
        {
            [BLECHIP.PANASONIC] = new BLEGuids() {
                SERVICE_GUID = new Guid("{DA2B84F1-6279-48DE-BDC0-AFBEA0226079}"),
                BRSP_MODE_UUID = new Guid("{A87988B9-694C-479C-900E-95DFA6C00A24}"),
                BRSP_RX_UUID = new Guid("{BF03260C-7205-4C25-AF43-93B1C299D159}"),
                BRSP_TX_UUID = new Guid("{18CDA784-4BD3-4370-85BB-BFED91EC86AF}")
            },
            [BLECHIP.NORDIC] = new BLEGuids() {
                SERVICE_GUID = new Guid("{6E400001-B5A3-F393-E0A9-E50E24DCCA9E}"),
                BRSP_MODE_UUID = Guid.Empty,
                BRSP_RX_UUID = new Guid("{6E400002-B5A3-F393-E0A9-E50E24DCCA9E}"),
                BRSP_TX_UUID = new Guid("{6E400003-B5A3-F393-E0A9-E50E24DCCA9E}")
            },
            [BLECHIP.ESP32C] = new BLEGuids()
            {
                SERVICE_GUID = new Guid("{0000a002-0000-1000-8000-00805f9b34fb}"),
                BRSP_MODE_UUID = Guid.Empty,
                BRSP_RX_UUID = new Guid("{0000c304-0000-1000-8000-00805f9b34fb}"),
                BRSP_TX_UUID = new Guid("{0000c306-0000-1000-8000-00805f9b34fb}")
            }
        };

        /// <summary>
        /// Depends only on the current chip, so it becomes true only after FilterDeviceService has
        /// matched a Panasonic service.
        /// </summary>
        static internal bool IsBrspSupported() { return chip == BLECHIP.PANASONIC; }
        static internal Guid BrspModeGuid() { return chipBLEGuids[chip].BRSP_MODE_UUID; }
        static internal Guid ServiceGuid() { return chipBLEGuids[chip].SERVICE_GUID; }

        static internal Guid RxGuid() { return chipBLEGuids[chip].BRSP_RX_UUID; }
        static internal Guid TxGuid() { return chipBLEGuids[chip].BRSP_TX_UUID; }

        static internal int GetMTU()
        {
            return MTU[chip];
        }

        static internal Tuple<bool, GattDeviceService> FilterDeviceService(IReadOnlyList<GattDeviceService> services)
        {
            // Returns the first service in list order matching any of the three chips, so the list
            // order decides when several match.
            GattDeviceService service = services.FirstOrDefault(s =>
                s.Uuid.CompareTo(chipBLEGuids[BLEConfig.BLECHIP.ESP32C].SERVICE_GUID) == 0 ||
                s.Uuid.CompareTo(chipBLEGuids[BLEConfig.BLECHIP.PANASONIC].SERVICE_GUID) == 0 ||
                s.Uuid.CompareTo(chipBLEGuids[BLEConfig.BLECHIP.NORDIC].SERVICE_GUID) == 0);
            // With no match the current chip is left as it was.
            if (service == null)
                return Tuple.Create(false, (GattDeviceService)null);
            // The final fallback to NORDIC is reached only when neither the ESP32C nor the
            // Panasonic GUID matched, which leaves Nordic as the only remaining match.
            chip = service.Uuid.CompareTo(chipBLEGuids[BLEConfig.BLECHIP.ESP32C].SERVICE_GUID) == 0 ? BLECHIP.ESP32C : service.Uuid.CompareTo(chipBLEGuids[BLEConfig.BLECHIP.PANASONIC].SERVICE_GUID) == 0 ? BLECHIP.PANASONIC : BLECHIP.NORDIC;

            return Tuple.Create(true, service);
        }
    }
}
