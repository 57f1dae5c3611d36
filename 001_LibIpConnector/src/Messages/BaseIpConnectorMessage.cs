using Newtonsoft.Json;
using System;

namespace LibIpConnector.Messages
{
    /// <summary>
    /// Base class for request or response messages that can be sent or received via websockets
    /// </summary>
    public abstract class BaseIpConnectorMessage
    {
        /// <summary>
        /// The request message type
        /// </summary>
        protected const string TypeRequest = "request";
        /// <summary>
        /// The response message type
        /// </summary>
        protected const string TypeResponse = "response";
        /// <summary>
        /// The session function name
        /// </summary>
        public const string FunctionSession = "session";

        /// <summary>
        /// The attach function name
        /// </summary>
        public const string FunctionAttach = "attach";

        /// <summary>
        /// The Ambient discovery function name
        /// </summary>
        public const string FunctionAmbientDiscovery = "ambientdiscovery";

        /// <summary>
        /// The SF discovery function name
        /// </summary>
        public const string FunctionSFDiscovery = "sfdiscovery";

        /// <summary>
        /// The register function name
        /// </summary>
        public const string FunctionRegister = "register";

        /// <summary>
        /// The unregister function name
        /// </summary>
        public const string FunctionUnregister = "unregister";

        /// <summary>
        /// The do action function name
        /// </summary>
        public const string FunctionDoAction = "doaction";

        /// <summary>
        /// The get status function name
        /// </summary>
        public const string FunctionGetStatus = "getstatus";

        /// <summary>
        /// The change status function name
        /// </summary>
        public const string FunctionChangeStatus = "changestatus";

        /// <summary>
        /// The expire function name
        /// </summary>
        public const string FunctionExpire = "expire";

        /// <summary>
        /// The detach function name
        /// </summary>
        public const string FunctionDetach = "detach";

        /// <summary>
        /// The keep alive function name
        /// </summary>
        public const string FunctionKeepAlive = "keepalive";

        /// <summary>
        /// Gets the message's type
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public abstract string Type { get; }

        /// <summary>
        /// Gets the function of this message.
        /// </summary>
        [JsonProperty(PropertyName = "function")]
        public abstract string Function { get; }

        /// <summary>
        /// Gets the source for this message
        /// </summary>
        [JsonProperty(PropertyName = "source")]
        public string Source { get; protected set; }

        /// <summary>
        /// Gets the target for this message.
        /// </summary>
        [JsonProperty(PropertyName = "target")]
        public string Target { get; protected set; }

        /// <summary>
        /// Get the unique identifier for this message
        /// </summary>
        [JsonProperty(PropertyName = "msgid")]
        public string MessageId { get; protected set; }
    }
}
