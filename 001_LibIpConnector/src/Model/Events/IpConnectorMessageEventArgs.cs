using LibIpConnector.Messages.Responses;

namespace LibIpConnector.Model.Events
{
    /// <summary>
    /// Event arguments for the messages requests and the communication errors
    /// </summary>
    /// <seealso cref="LibIpConnector.Model.Events.BaseIpConnectorEventArgs" />
    public class IpConnectorMessageEventArgs : BaseIpConnectorEventArgs
    {
        /// <summary>
        /// Gets the error code if available.
        /// </summary>
        public int ErrorCode { get; private set; }

        /// <summary>
        /// Gets the error message if available
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Gets the response of a function if available
        /// </summary>
        public BaseIpConnectorResponse Response { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IpConnectorMessageEventArgs"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="response">The response.</param>
        internal IpConnectorMessageEventArgs(BaseIpConnectorDevice device, BaseIpConnectorResponse response) : this(device, response.Function, null, response.ErrorCode)
        {
            // Function and ErrorCode are copied from the response by the chained constructor, so
            // response must not be null. ErrorMessage stays null; the response itself carries the
            // details.
            Response = response;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IpConnectorMessageEventArgs"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="function">The function.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="errorCode">The error code.</param>
        internal IpConnectorMessageEventArgs(BaseIpConnectorDevice device, string function, string errorMessage, int errorCode = -1) : base(device, function)
        {
            ErrorMessage = errorMessage;
            // The default -1 means no device code is known, as for socket or parsing failures. It
            // lies below every device return code, which start at 0.
            ErrorCode = errorCode;
        }
    }
}
