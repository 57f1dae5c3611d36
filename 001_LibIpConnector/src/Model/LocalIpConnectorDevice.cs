/*
 * Describes a gateway found by local discovery. The constructor fills the inherited identity
 * fields and the LAN-only ones, and only the constructor can set this class's own properties.
 * IsLocal is fixed to true, and whether the gateway already belongs to a plant is derived from its
 * plant id.
 */
namespace LibIpConnector.Model
{
    /// <summary>
    /// A device found on the local network
    /// </summary>
    public class LocalIpConnectorDevice : BaseIpConnectorDevice
    {
        public enum CommunicationMode
        {
            WebSocket
        }

        public override bool IsLocal => true;

        /// <summary>
        /// Gets the port of the session websocket.
        /// </summary>
        public int IpPort { get; private set; }

        /// <summary>
        /// WebSocket is the enum's only member, so every instance reports it.
        /// </summary>
        public CommunicationMode SupportedCommunicationMode { get; private set; } = CommunicationMode.WebSocket;

        public string Name { get; private set; }

        public string PlantUID { get; private set; }

        public string PlantName { get; private set; }

        public string MacAddress { get; private set; }

        public string AdminUID { get; private set; }

        public string InstallerUID { get; private set; }

        /// <summary>
        /// A null, empty or whitespace-only PlantUID counts as not associated. Discovery gives null
        /// for a missing key.
        /// </summary>
        public bool IsAssociatedToPlant => !string.IsNullOrWhiteSpace(PlantUID);

        public LocalIpConnectorDevice(string deviceUID, string model, string ipAddress, int ipPort, string name, string plantUID, string plantName, string macAddress, string adminUID, string installerUID)
        {
            DeviceUID = deviceUID;
            Model = model;
            IpAddress = ipAddress;
            IpPort = ipPort;
            Name = name;
            PlantUID = plantUID;
            PlantName = plantName;
            MacAddress = macAddress;
            AdminUID = adminUID;
            InstallerUID = installerUID;
        }
    }
}
