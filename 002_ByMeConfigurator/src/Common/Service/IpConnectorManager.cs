/*
 * Keeps the results of the latest local network scan for IP connector devices, in a singleton
 * created on first use. DiscoverDevices runs a search and then replaces both caches. Devices are
 * keyed by DeviceUID, and reduced plants are keyed by PlantUID, built from devices that are
 * associated to a plant. Reads and clears share one lock, and the plant and per-plant device lists
 * are new copies, so callers can iterate them while a later scan replaces the caches.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using LibIpConnector.MDns;
using LibIpConnector.Model;

using ByMeConfigurator.Common.Model;

namespace ByMeConfigurator.Common.Service
{
    public class IpConnectorManager
    {

        #region Singleton

        private static IpConnectorManager _instance;

        private static object singletonLock = new object();

        private IpConnectorManager()
        {
        }

        public static IpConnectorManager Instance
        {
            get
            {
                // The lock makes concurrent first calls share one instance.
                lock (singletonLock)
                {
                    if (_instance == null)
                    {
                        _instance = new IpConnectorManager();
                    }
                }
                return _instance;
            }
        }

        #endregion Singleton


        /// <summary>
        /// C# locks are reentrant, so GetDiscoveredDevice can call IsDiscovered while already
        /// holding this lock.
        /// </summary>
        private static object dataLock = new object();             //lock for data sharing
        private readonly Dictionary<string, LocalIpConnectorDevice> discoveredDevices = new Dictionary<string, LocalIpConnectorDevice>();
        private readonly Dictionary<string, Plant> discoveredPlants = new Dictionary<string, Plant>();

        public bool IsDiscovered(string deviceUID)
        {
            // A null or blank UID returns false before reaching the dictionary, which would throw
            // on a null key.
            if (string.IsNullOrWhiteSpace(deviceUID))
            {
                return false;
            }
            lock (dataLock)
            {
                return discoveredDevices.ContainsKey(deviceUID);
            }
        }

        public LocalIpConnectorDevice GetDiscoveredDevice(string deviceUID)
        {
            lock (dataLock)
            {
                if (IsDiscovered(deviceUID))
                {
                    return discoveredDevices[deviceUID];
                }
            }
            return null;
        }

        public List<LocalIpConnectorDevice> GetDiscoveredDevicesForPlant(string plantUID)
        {
            List<LocalIpConnectorDevice> ret = new List<LocalIpConnectorDevice>();
            lock (dataLock)
            {
                foreach (LocalIpConnectorDevice device in discoveredDevices.Values)
                {
                    // A null plantUID matches the devices whose PlantUID is also null.
                    if (device.PlantUID == plantUID)
                    {
                        ret.Add(device);
                    }
                }
            }
            return ret;
        }
        public async Task<List<LocalIpConnectorDevice>> DiscoverDevices(double scanTime = 2)
        {
            // The search runs outside the lock, so reads are not blocked for the whole scan time.
            List<LocalIpConnectorDevice> devices = await IpConnectorSearchService.Search(scanTime);
            lock (dataLock)
            {
                // Earlier results are dropped first, so a device absent from this scan disappears.
                // With a duplicate DeviceUID, the last device found wins. Several devices on one
                // plant collapse to one plant entry.
                discoveredDevices.Clear();
                discoveredPlants.Clear();
                foreach (LocalIpConnectorDevice device in devices)
                {
                    discoveredDevices[device.DeviceUID] = device;
                    if (device.IsAssociatedToPlant)
                    {
                        // plant holds only its uid and name, without rooms and scenarios
                        discoveredPlants[device.PlantUID] = new Plant { PlantUID = device.PlantUID, PlantName = device.PlantName };
                    }
                }
            }
            // This returns the search's own list, not a copy of the cache.
            return devices;
        }

        public List<Plant> GetDiscoveredPlants()
        {
            lock (dataLock)
            {
                return new List<Plant>(discoveredPlants.Values);
            }
        }

        public void ClearDiscoveredElements()
        {
            lock (dataLock)
            {
                discoveredDevices.Clear();
                discoveredPlants.Clear();
            }
        }

    }
}
