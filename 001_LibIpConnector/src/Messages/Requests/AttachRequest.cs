using System.Collections.Generic;
using System.Linq;
using LibIpConnector.Model;
using LibIpConnector.Service;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    /// <summary>
    /// Class holding the information for an Attach request.
    /// </summary>
    public class AttachRequest : BaseAuthenticatedIpConnectorRequest
    {
        #region Constants

        /// <summary>
        /// Constant string for the credentials argument.
        /// </summary>
        private const string ArgumentCredentials = "credential";

        /// <summary>
        /// Constant string for the client info argument.
        /// </summary>
        private const string ArgumentClientInfo = "clientinfo";

        /// <summary>
        /// Constant string for the communication argument.
        /// </summary>
        private const string ArgumentCommunication = "communication";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionAttach; } }

        /// <summary>
        /// User credentials.
        /// </summary>
        [JsonIgnore]
        public AttachCredentialsArgument Credentials 
        { 
            // Needs the dictionary that the constructor added to Arguments. If Arguments is empty,
            // First throws.
            get { return (AttachCredentialsArgument)Arguments.First()[ArgumentCredentials]; } 
            // Only the private setter writes here, and only after the constructor has added the
            // first argument dictionary.
            private set { Arguments.First()[ArgumentCredentials] = value; } 
        }

        /// <summary>
        /// Client information.
        /// </summary>
        [JsonIgnore]
        public ClientInfoArgument ClientInfo
        {
            get { return (ClientInfoArgument)Arguments.First()[ArgumentClientInfo]; }
            private set { Arguments.First()[ArgumentClientInfo] = value; }
        }

        /// <summary>
        /// Client Ip Communication.
        /// </summary>
        [JsonIgnore]
        public AttachCommunicationArgument Communication
        {
            get { return (AttachCommunicationArgument)Arguments.First()[ArgumentCommunication]; }
            private set { Arguments.First()[ArgumentCommunication] = value; }
        }
        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="AttachRequest"/>.
        /// </summary>
        /// <param name="messageId">Message ID.</param>
        /// <param name="sourceDevice">Source Device.</param>
        /// <param name="targetDeviceUID">Target Device.</param>
        /// <param name="user">User.</param>
        public AttachRequest(string messageId, IClientApplicationInfo sourceDevice, string targetDeviceUID, IpConnectorUser user)
            : base(messageId, sourceDevice.DeviceUID, targetDeviceUID, RandomGeneratorService.GenerateToken())
        {
            // Must come before the property setters below. They all write into Arguments.First(),
            // which throws on an empty list.
            Arguments.Add(new Dictionary<string, object>());
            
            // Credentials
            string password = user.Password;
            // A null or empty password is swapped for a generated one, so the credential never
            // goes out blank.
            if (string.IsNullOrEmpty(password))
            {
                // The generated password exists only in this request. The caller's user object is
                // not updated with it.
                password = RandomGeneratorService.GeneratePassword();
            }
            // All three argument objects share the single first dictionary under separate keys, so
            // they serialize as one "args" element.
            Credentials = new AttachCredentialsArgument()
            {
                UserUID = user.UserUID,
                Username = user.Username,
                Password = password
            };

            // Client info
            ClientInfo = new ClientInfoArgument()
            {
                ManufacturerTag = sourceDevice.ManufacturerTag,
                ClientTag = sourceDevice.ClientTag,
                SFModelVersion = sourceDevice.SFModelVersion,
                Lang = sourceDevice.TwoDigitsLanguageCodeOrEnAsDefault.ToLowerInvariant(),
                ProtocolVersion = "2.2"
            };

            // Communication
            Communication = new AttachCommunicationArgument()
            {
                ClientIpAddress = sourceDevice.IpAddress
            };
        }

        #endregion // Constructors
    }

    /// <summary>
    /// Attach request credential argument.
    /// </summary>
    public class AttachCredentialsArgument
    {
        /// <summary>
        /// User UID.
        /// </summary>
        [JsonProperty(PropertyName = "useruid")]
        public string UserUID { get; internal set; }

        /// <summary>
        /// Username.
        /// </summary>
        [JsonProperty(PropertyName = "username")]
        public string Username { get; internal set; }

        /// <summary>
        /// Password.
        /// </summary>
        [JsonProperty(PropertyName = "password")]
        public string Password { get; internal set; }

        /// <summary>
        /// Creates an instance of <see cref="AttachCredentialsArgument"/>.
        /// </summary>
        internal AttachCredentialsArgument()
        {
        }
    }

    /// <summary>
    /// Client information.
    /// </summary>
    public class ClientInfoArgument
    {
        /// <summary>
        /// Manufacturer tag.
        /// </summary>
        [JsonProperty(PropertyName = "manufacturertag")]
        public string ManufacturerTag { get; internal set; }

        /// <summary>
        /// Client tag.
        /// </summary>
        [JsonProperty(PropertyName = "clienttag")]
        public string ClientTag { get; internal set; }

        /// <summary>
        /// SF Model Version.
        /// </summary>
        [JsonProperty(PropertyName = "sfmodelversion")]
        public string SFModelVersion { get; internal set; }

        /// <summary>
        /// Language code (FR, EN, etc).
        /// </summary>
        [JsonProperty(PropertyName = "lang")]
        public string Lang { get; internal set; }

        /// <summary>
        /// Protocol version.
        /// </summary>
        [JsonProperty(PropertyName = "protocolversion")]
        public string ProtocolVersion { get; internal set; }

        /// <summary>
        /// Creates an instance of <see cref="ClientInfoArgument"/>.
        /// </summary>
        internal ClientInfoArgument()
        {
        }
    }

    /// <summary>
    /// Communication information.
    /// </summary>
    public class AttachCommunicationArgument
    {
        /// <summary>
        /// Client IP Address.
        /// </summary>
        [JsonProperty(PropertyName = "ipaddress")]
        public string ClientIpAddress { get; internal set; }

        /// <summary>
        /// Creates an instance of <see cref="AttachCommunicationArgument"/>.
        /// </summary>
        internal AttachCommunicationArgument()
        {
        }
    }
}
