using System;
using System.Collections.Generic;
using LibIpConnector.Model;
using LibIpConnector.Service;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    /// <summary>
    /// Base class holding the information common to all IP Connector requests.
    /// </summary>
    public abstract class BaseIpConnectorRequest : BaseIpConnectorMessage
    {
        #region Properties

        /// <summary>
        /// Message Type.
        /// </summary>
        public override string Type { get { return TypeRequest; } }

        /// <summary>
        /// Arguments.
        /// </summary>
        [JsonProperty(PropertyName = "args")]
        public List<Dictionary<string, object>> Arguments { get; protected set; } = new List<Dictionary<string, object>>();

        /// <summary>
        /// Parameters.
        /// </summary>
        [JsonProperty(PropertyName = "params")]
        public List<Dictionary<string, object>> Parameters { get; protected set; } = new List<Dictionary<string, object>>();

        #endregion // Properties

        #region Constructors
        /// <summary>
        /// Creates an instance of <see cref="BaseIpConnectorRequest"/>.
        /// </summary>
        /// <param name="messageId">Message Id.</param>
        /// <param name="sourceDeviceUID">Source device UID.</param>
        /// <param name="targetDeviceUID">Target device UID.</param>
        protected BaseIpConnectorRequest(string messageId, string sourceDeviceUID, string targetDeviceUID)
        {
            // Values are stored without validation. Null or empty identifiers pass through to the
            // serialized message unchanged.
            MessageId = messageId;
            // The source and target are device UIDs. The constructor parameters and the properties
            // on the base message use different names for them.
            Source = sourceDeviceUID;
            Target = targetDeviceUID;
        }

        #endregion
    }
}
