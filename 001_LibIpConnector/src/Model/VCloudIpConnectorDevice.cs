namespace LibIpConnector.Model
{
    /// <summary>
    /// Represents a device connected behind VCloud
    /// </summary>
    /// <seealso cref="LibIpConnector.Model.BaseIpConnectorDevice" />
    public class VCloudIpConnectorDevice : BaseIpConnectorDevice
    {
        /// <summary>
        /// Gets the base URL of the cloud server this device is connected with.
        /// </summary>
        public string VCloudServerBaseUrl { get; private set; }

        /// <summary>
        /// Gets the authentication token to open a connection with the device.
        /// </summary>
        public string AuthenticationToken { get; private set; }

        /// <summary>
        /// <see cref="BaseIpConnectorDevice.IsLocal" />
        /// </summary>
        public override bool IsLocal
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VCloudIpConnectorDevice"/> class.
        /// </summary>
        /// <param name="deviceUID">The device UID.</param>
        /// <param name="vcloudServerBaseUrl">The v-Cloud server URL.</param>
        /// <param name="authenticationToken">The authentication token.</param>
        /// <param name="deviceModel">The device model.</param>
        public VCloudIpConnectorDevice(string deviceUID, string vcloudServerBaseUrl, string authenticationToken, string deviceModel)
        {
            // Values are stored as given, without checks. IpAddress stays null, so connections
            // reach the device through VCloudServerBaseUrl and DeviceUID.
            DeviceUID = deviceUID;
            Model = deviceModel;
            VCloudServerBaseUrl = vcloudServerBaseUrl;
            // The token is fixed for this instance. After a refresh, the connection switches to
            // the new device it receives instead of updating this one.
            AuthenticationToken = authenticationToken;
        }
    }
}
