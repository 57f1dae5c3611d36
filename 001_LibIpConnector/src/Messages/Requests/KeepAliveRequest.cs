using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    /// <summary>
    /// Class holding the information for a KeepAlive request.
    /// </summary>
    public class KeepAliveRequest : BaseAuthenticatedIpConnectorRequest
    {
        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionKeepAlive; } }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="KeepAliveRequest"/> with empty <see cref="BaseIpConnectorRequest.Arguments"/> and <see cref="BaseIpConnectorRequest.Parameters"/>.
        /// </summary>
        /// <param name="messageId">Message ID.</param>
        /// <param name="sourceDeviceUID">Source device UID.</param>
        /// <param name="targetDeviceUID">Target device UID.</param>
        /// <param name="token">Token.</param>
        public KeepAliveRequest(string messageId, string sourceDeviceUID, string targetDeviceUID, string token)
            : base(messageId, sourceDeviceUID, targetDeviceUID, token)
        {
        }

        #endregion // Constructors
    }
}
