using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    /// <summary>
    /// Class holding the information common to all IP Connector authenticated requests.
    /// </summary>
    public abstract class BaseAuthenticatedIpConnectorRequest : BaseIpConnectorRequest
    {
        #region Properties

        /// <summary>
        /// Token.
        /// </summary>
        [JsonProperty(PropertyName = "token")]
        public string Token { get; private set; }

        #endregion // Properties

        #region Constructors
        /// <summary>
        /// Creates an instance of <see cref="BaseAuthenticatedIpConnectorRequest"/>.
        /// </summary>
        /// <param name="messageId">Message Id.</param>
        /// <param name="sourceDeviceUID">Source device UID.</param>
        /// <param name="targetDeviceUID">Target device UID.</param>
        /// <param name="token">Token.</param>
        protected BaseAuthenticatedIpConnectorRequest(string messageId, string sourceDeviceUID, string targetDeviceUID, string token)
            :base (messageId, sourceDeviceUID, targetDeviceUID)
        {
            // The token is stored as given, with no null or empty check, and serialized as
            // "token". The setter is private, so it cannot change after construction.
            Token = token;
        }

        #endregion
    }
}
