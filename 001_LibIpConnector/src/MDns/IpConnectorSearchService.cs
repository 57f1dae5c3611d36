/*
 * Discovers gateways on the local network by resolving the mDNS service type for the given number
 * of seconds. It then builds one LocalIpConnectorDevice for each host returned, from its address,
 * its port and its announced properties.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LibIpConnector.Model;
using Zeroconf;

namespace LibIpConnector.MDns
{
    /// <summary>
    /// Finds the gateways that announce the ipconnector service on the local network
    /// </summary>
    public static class IpConnectorSearchService
    {
        private const string ServiceType = "_ipconnector._tcp.local";

        public static async Task<List<LocalIpConnectorDevice>> Search(double seconds = 2)
        {
            var devices = new List<LocalIpConnectorDevice>();
            foreach (ZeroconfHost host in await ZeroconfResolver.ResolveAsync(ServiceType, TimeSpan.FromSeconds(seconds)))
            {
                // A key the host did not announce gives null rather than throwing, so a device can
                // carry null fields.
                Func<string, string> txt = key => host.Properties.TryGetValue(key, out string value) ? value : null;
                devices.Add(new LocalIpConnectorDevice(txt("duid"), txt("model"), host.IPAddress, host.Port, txt("name"), txt("plantuid"), txt("plantname"), txt("mac"), txt("adminuid"), txt("installeruid")));
            }
            return devices;
        }
    }
}
