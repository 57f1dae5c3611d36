using System.Linq;
using LibIpConnector.Service;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Class holding the information for a Session response.
    /// </summary>
    public class SessionResponse : BaseIpConnectorResponse
    {
        #region Constants

        /// <summary>
        /// Constant string for the communication field in response JSON.
        /// </summary>
        private const string ResponseCommunication = "communication";

        /// <summary>
        /// Constant string for the ipport field in response JSON.
        /// </summary>
        private const string ResponseIpPort = "ipport";

        #endregion // Constants

        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionSession; } }

        /// <summary>
        /// The peer IP port for the client application.
        /// </summary>
        [JsonIgnore]
        public int PeerAttachIpPort =>
            (int)((Newtonsoft.Json.Linq.JObject)((Newtonsoft.Json.Linq.JObject)Results.FirstOrDefault())[ResponseCommunication])[ResponseIpPort];

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="SessionResponse"/> with default error code (0/success).
        /// </summary>
        public SessionResponse()
            : this(ReturnCodeNoError)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="SessionResponse"/> with the specified error code.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public SessionResponse(int errorCode)
            : base(errorCode)
        {
        }

        #endregion // Constructors
    }
}
