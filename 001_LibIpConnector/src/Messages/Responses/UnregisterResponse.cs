namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Class holding the information for an Unregister response.
    /// </summary>
    public class UnregisterResponse : BaseIpConnectorResponse
    {
        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionUnregister; } }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="UnregisterResponse"/> with default error code (0/success).
        /// </summary>
        public UnregisterResponse()
            : this(ReturnCodeNoError)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="UnregisterResponse"/> with the specified error code.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public UnregisterResponse(int errorCode)
            : base(errorCode)
        {
        }

        #endregion // Constructors
    }
}
