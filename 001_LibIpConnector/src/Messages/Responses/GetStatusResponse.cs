using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Class holding the information for a GetStatus response.
    /// </summary>
    public class GetStatusResponse : BaseIpConnectorResponse
    {
        #region Properties

        /// <summary>
        /// Status Results.
        /// </summary>
        [JsonIgnore]
        public List<SFStatusResult> StatusResults
        {
            // Builds a new list on every read, one entry per result object, in the order the
            // results arrived.
            get
            {
                List<SFStatusResult> results = new List<SFStatusResult>();
                // Each element must be a JObject. Any other token kind makes the foreach cast
                // throw an InvalidCastException.
                foreach (JObject jObject in Results)
                {
                    // The setters are internal, so Json.NET has to reach them through its
                    // non-public setter handling. Fields missing from the JSON keep their default
                    // values.
                    results.Add(jObject.ToObject<SFStatusResult>());
                }
                // An empty Results collection gives an empty list.
                return results;
            }
        }

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionGetStatus; } }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="GetStatusResponse"/> with default error code (0/success).
        /// </summary>
        public GetStatusResponse()
            : this(ReturnCodeNoError)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="GetStatusResponse"/> with the specified error code.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public GetStatusResponse(int errorCode)
            : base(errorCode)
        {
        }

        #endregion // Constructors
    }
}
