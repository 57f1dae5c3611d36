namespace LibIpConnector.Model
{
    /// <summary>
    /// Represents a generic device that can be connect to
    /// </summary>
    public abstract class BaseIpConnectorDevice : IDeviceInfo
    {
        /// <summary>
        /// Gets a value indicating whether this instance is local (not VCLoud)
        /// </summary>
        public abstract bool IsLocal { get; }

        /// <summary>
        /// Gets the device IP address.
        /// </summary>
        public string IpAddress { get; protected set; }

        /// <summary>
        /// Gets the device UID.
        /// </summary>
        public string DeviceUID { get; protected set; }

        /// <summary>
        /// Gets the device model.
        /// </summary>
        public string Model { get; protected set; }
    }
}
