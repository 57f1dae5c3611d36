using LibIpConnector.Service;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Class holding the information for a DoAction response.
    /// </summary>
    public class DoActionResponse : BaseIpConnectorResponse
    {
        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionDoAction; } }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="DoActionResponse"/> with default error code (0/success).
        /// </summary>
        public DoActionResponse()
            : this(ReturnCodeNoError)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="DoActionResponse"/> with the specified error code.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public DoActionResponse(int errorCode)
            : base(errorCode)
        {
        }

        #endregion // Constructors
    }
}
