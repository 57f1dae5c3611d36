/*
 * Exposes a device's unique identifier and its IP address, read-only.
 */
namespace LibIpConnector.Model
{
    public interface IDeviceInfo
    {
        string DeviceUID { get; }

        string IpAddress { get; }
    }
}
