using LibIpConnector.Service;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Class holding the information for a KeepAlive response.
    /// </summary>
    public class KeepAliveResponse : BaseIpConnectorResponse
    {
        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionKeepAlive; } }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="KeepAliveResponse"/> with default error code (0/success).
        /// </summary>
        public KeepAliveResponse()
            : this(ReturnCodeNoError)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="KeepAliveResponse"/> with the specified error code.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public KeepAliveResponse(int errorCode)
            : base(errorCode)
        {
        }

        #endregion // Constructors
    }
}
