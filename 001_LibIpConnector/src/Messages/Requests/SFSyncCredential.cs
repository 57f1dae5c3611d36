/*
 * Holds one device's synchronization credential under the JSON names type, duid, name, key and ip,
 * with all values fixed at construction.
 */
using LibIpConnector.Service;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    public class SFSyncCredential
    {
        public SFSyncCredential(string model, string deviceUID, string displayName, string ipAddressHint = "", string password = null)
        {
            // Only null triggers a generated password, and an empty string is kept as given; a
            // null IP hint becomes empty, so ip is never serialized as null.
            if (password == null)
            {
                password = RandomGeneratorService.GeneratePassword();
            }

            if (ipAddressHint == null)
            {
                ipAddressHint = "";
            }

            Model = model;
            DeviceUID = deviceUID;
            DeviceName = displayName;
            Password = password;
            IpAddressHint = ipAddressHint;
        }

        [JsonProperty(PropertyName = "type")]
        public string Model { get; private set; }

        [JsonProperty(PropertyName = "duid")]
        public string DeviceUID { get; private set; }

        [JsonProperty(PropertyName = "name")]
        public string DeviceName { get; private set; }

        [JsonProperty(PropertyName = "key")]
        public string Password { get; private set; }

        [JsonProperty(PropertyName = "ip")]
        public string IpAddressHint { get; private set; }
    }
}
