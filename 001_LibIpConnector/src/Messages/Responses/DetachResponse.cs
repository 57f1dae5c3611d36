using LibIpConnector.Service;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Class holding the information for a Detach response.
    /// </summary>
    public class DetachResponse : BaseIpConnectorResponse
    {
        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionDetach; } }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="DetachResponse"/> with default error code (0/success).
        /// </summary>
        public DetachResponse()
            : this(ReturnCodeNoError)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="DetachResponse"/> with the specified error code.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public DetachResponse(int errorCode)
            : base(errorCode)
        {
        }

        #endregion // Constructors
    }
}
