using System.Collections.Generic;
using System.Linq;
using LibIpConnector.Model;
using LibIpConnector.Service;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    /// <summary>
    /// Class holding the information for a Session request.
    /// </summary>
    public class SessionRequest : BaseAuthenticatedIpConnectorRequest
    {
        #region Constants

        /// <summary>
        /// Constant string for the Communication argument.
        /// </summary>
        private const string ArgumentCommunication = "communication";

        /// <summary>
        /// Used whatever the communication mode, because both branches below set this same value.
        /// </summary>
        private const int DefaultPeerIpPort = 9999;
        #endregion // Constants

        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionSession; } }

        /// <summary>
        /// Communication.
        /// </summary>
        [JsonIgnore]
        public SessionCommunicationArgument Communication
        {
            // Reads the single dictionary that the constructor adds to Arguments. An empty list
            // makes First throw.
            get { return (SessionCommunicationArgument)Arguments.First()[ArgumentCommunication]; }
            private set { Arguments.First()[ArgumentCommunication] = value; }
        }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="SessionRequest"/>.
        /// </summary>
        /// <param name="messageId">Message ID.</param>
        /// <param name="sourceDevice">Source Device.</param>
        /// <param name="targetDevice">Target local device.</param>
        /// <param name="encryptionRequired">Flag indicating whether the session between the two should be encrypted.</param>
        public SessionRequest(string messageId, IDeviceInfo sourceDevice, LocalIpConnectorDevice targetDevice, bool encryptionRequired = true)
            : base(messageId, sourceDevice.DeviceUID, targetDevice.DeviceUID, RandomGeneratorService.GenerateToken())
        {
            // The dictionary is added before Communication is assigned, because the setter writes
            // into Arguments.First().
            Arguments.Add(new Dictionary<string, object>());

            // IP Port
            int ipPort = DefaultPeerIpPort;
            // Whichever way this test goes, the port stays DefaultPeerIpPort.
            if (targetDevice.SupportedCommunicationMode != LocalIpConnectorDevice.CommunicationMode.WebSocket)
            {
                ipPort = DefaultPeerIpPort;
            }

            // Build up device entries
            Communication = new SessionCommunicationArgument()
            {
                CommunicationMode = targetDevice.SupportedCommunicationMode,
                IsEncryptionRequired = encryptionRequired,
                PeerIpAddress = sourceDevice.IpAddress,
                PeerIpPort = ipPort
            };
        }

        #endregion // Constructors
    }

    /// <summary>
    /// Communication arguments for session request.
    /// </summary>
    public class SessionCommunicationArgument
    {
        /// <summary>
        /// Peer IP Address.
        /// </summary>
        [JsonProperty(PropertyName = "ipaddress")]
        public string PeerIpAddress { get; internal set; }

        /// <summary>
        /// Peer IP Port.
        /// </summary>
        [JsonProperty(PropertyName = "ipport")]
        public int PeerIpPort { get; internal set; }

        /// <summary>
        /// Communication mode.
        /// </summary>
        [JsonProperty(PropertyName = "communicationmode")]
        public LocalIpConnectorDevice.CommunicationMode CommunicationMode { get; internal set; }

        /// <summary>
        /// Encryption required flag.
        /// </summary>
        [JsonProperty(PropertyName = "requireencryption")]
        private int _isEncryptionRequired;

        /// <summary>
        /// Encryption required flag.
        /// </summary>
        [JsonIgnore]
        public bool IsEncryptionRequired
        {
            // Only exactly 1 counts as true. Any other stored value reads as false.
            get { return _isEncryptionRequired == 1; }
            // The flag is serialized through the private int field, so "requireencryption" goes
            // out as 1 or 0 and not as a JSON bool.
            internal set
            {
                if (value)
                {
                    _isEncryptionRequired = 1;
                }
                else
                {
                    _isEncryptionRequired = 0;
                }
            }
        }

        /// <summary>
        /// Creates an instance of <see cref="SessionCommunicationArgument"/>.
        /// </summary>
        internal SessionCommunicationArgument()
        {
        }
    }
}
