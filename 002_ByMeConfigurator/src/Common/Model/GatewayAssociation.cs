/*
 * Wire shapes of gateway associations. One is what the cloud lists for each linked gateway; the
 * other is the device id and password sent to create a link. Both map to lowercase JSON keys.
 */
using Newtonsoft.Json;

namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// The installer's link to a gateway (GET inst/associations).
    /// </summary>
    public class GatewayAssociation
    {
        [JsonProperty(PropertyName = "duid")]
        public string DeviceUID { get; set; }

        [JsonProperty(PropertyName = "plantuid")]
        public string PlantUID { get; set; }

        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }

        /// <summary>
        /// Both flags are read as the cloud reports them; an absent key reads as false.
        /// </summary>
        [JsonProperty(PropertyName = "online")]
        public bool IsOnline { get; set; }

        [JsonProperty(PropertyName = "installerremoteaccess")]
        public bool IsInstallerAccessAllowed { get; set; }
    }

    /// <summary>
    /// The body of POST inst/associations.
    /// </summary>
    public class GatewayAssociationRequest
    {
        [JsonProperty(PropertyName = "duid")]
        public string DeviceUID { get; set; }

        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }
    }
}
