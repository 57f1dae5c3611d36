using System.Collections.Generic;
using LibIpConnector.Model;
using Newtonsoft.Json;

namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// An associated gateway: the cloud's device record (inst/devices) and the gateway's own
    /// configuration document (SFE_State_ConfDoc) share this JSON shape.
    /// </summary>
    public class ByMeGateway : BaseByMeGateway
    {
        public ByMeGateway()
        {
        }

        public ByMeGateway(LocalIpConnectorDevice ipConnectorDevice) : base(ipConnectorDevice)
        {
        }

        /// <summary>
        /// Takes the LAN-only data (address, MAC, admin and installer) of a freshly discovered device.
        /// </summary>
        public void Update(LocalIpConnectorDevice ipConnectorDevice)
        {
            this.IpAddress = ipConnectorDevice.IpAddress;
            this.MacAddress = ipConnectorDevice.MacAddress;
            this.AdminUID = ipConnectorDevice.AdminUID;
            this.InstallerUID = ipConnectorDevice.InstallerUID;
        }

        [JsonIgnore]
        public override bool Associated => true;

        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }

        [JsonProperty(PropertyName = "deviceinfo")]
        public GatewayDeviceInfo DeviceInfo { get; set; } = new GatewayDeviceInfo();
    }

    /// <summary>
    /// Not named DeviceInfo, so that it does not clash with Xamarin.Essentials.DeviceInfo in files that import both.
    /// </summary>
    public class GatewayDeviceInfo
    {
        [JsonProperty(PropertyName = "softwareversion")]
        public string SoftwareVersion { get; set; }

        [JsonProperty(PropertyName = "hardwareversion")]
        public string HardwareVersion { get; set; }

        [JsonProperty(PropertyName = "additionalinfo")]
        public AdditionalInfo AdditionalInfo { get; set; } = new AdditionalInfo();
    }

    public class AdditionalInfo
    {
        [JsonProperty(PropertyName = "common")]
        public Common Common { get; set; } = new Common();

        [JsonProperty(PropertyName = "specific")]
        public Specific Specific { get; set; } = new Specific();
    }

    public class Common
    {
    }

    public class Specific
    {
        [JsonProperty(PropertyName = "secret")]
        public string Secret { get; set; }

        [JsonProperty(PropertyName = "firmwareversion")]
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// The "agid" of the cloud's logic and backup APIs.
        /// </summary>
        [JsonProperty(PropertyName = "deviceindex")]
        public string DeviceIndex { get; set; }

        /// <summary>
        /// Ids of the gateway's logic units.
        /// </summary>
        [JsonProperty(PropertyName = "ulid")]
        public List<string> Ulid { get; set; }
    }
}
