/*
 * Reads the device's current Wi-Fi IPv4 address and turns it into dotted text.
 */
using Android.Content;
using Android.Net.Wifi;

namespace ByMeConfigurator.Droid.Service
{
    public static class NetworkUtils
    {
        public static string GetLocalIpAddress(Context context)
        {
            WifiManager wifiManager = (WifiManager)context.GetSystemService(Context.WifiService);
            int ipAddress = wifiManager.ConnectionInfo.IpAddress;
            // The platform packs the first octet into the lowest byte, so the bytes are read from
            // low to high, and the mask drops sign bits; 0x0100A8C0 gives 192.168.0.1.
            return string.Format("{0}.{1}.{2}.{3}", ipAddress & 0xff, ipAddress >> 8 & 0xff, ipAddress >> 16 & 0xff, ipAddress >> 24 & 0xff);
        }
    }
}
