using System.Collections.Generic;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    /// <summary>
    /// Class holding the information for a GetStatus request.
    /// </summary>
    public class GetStatusRequest : BaseAuthenticatedIpConnectorRequest
    {
        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionGetStatus; } }

        /// <summary>
        /// Status requests.
        /// </summary>
        [JsonIgnore]
        public List<SFStatusRequest> StatusRequests
        {
            // Each read builds new request objects through a JSON round trip. Editing the returned
            // list does not change the message.
            get
            {
                List<SFStatusRequest> results = new List<SFStatusRequest>();
                foreach (Dictionary<string, object> regArgument in Arguments)
                {
                    // Json.NET matches "idsf" and "sfetype" to the constructor parameters by name.
                    SFStatusRequest request = JsonConvert.DeserializeObject<SFStatusRequest>(JsonConvert.SerializeObject(regArgument));
                    results.Add(request);
                }
                return results;
            }

            // A null value throws, and by then Arguments has already been cleared.
            private set
            {
                // Makes the new list replace the argument set entirely.
                Arguments.Clear();
                foreach (SFStatusRequest regArgument in value)
                {
                    // The typed request is stored as a plain dictionary so that Arguments
                    // serializes the same way for every message type.
                    Dictionary<string, object> argument = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(regArgument));
                    Arguments.Add(argument);
                }
            }
        }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="GetStatusRequest"/>.
        /// </summary>
        /// <param name="messageId">Message ID.</param>
        /// <param name="sourceDeviceUID">Source device UID.</param>
        /// <param name="targetDeviceUID">Target device UID.</param>
        /// <param name="token">Token.</param>
        /// <param name="statusRequests">Status requests.</param>
        public GetStatusRequest(string messageId, string sourceDeviceUID, string targetDeviceUID, string token, List<SFStatusRequest> statusRequests)
            :base(messageId, sourceDeviceUID, targetDeviceUID, token)
        {
            // Each status request becomes one argument entry. An empty list sends an empty "args"
            // array.
            StatusRequests = statusRequests;
        }

        #endregion // Constructors
    }

    /// <summary>
    /// SF Status request.
    /// </summary>
    public class SFStatusRequest
    {
        #region Properties

        /// <summary>
        /// SF Id to query.
        /// </summary>
        [JsonProperty(PropertyName = "idsf")]
        public long SFId { get; private set; }

        /// <summary>
        /// SFE types to query.
        /// </summary>
        [JsonProperty(PropertyName = "sfetype")]
        public List<string> SFETypes { get; private set; }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="SFStatusRequest"/>.
        /// </summary>
        /// <param name="sfId">SF ID to query.</param>
        /// <param name="sfeTypes">SF Elements to query</param>
        public SFStatusRequest(long sfId, List<string> sfeTypes = null)
        {
            // Any long is accepted and written as "idsf".
            SFId = sfId;
            // A null list becomes empty, so "sfetype" is always a JSON array.
            if (sfeTypes == null)
            {
                SFETypes = new List<string>();
            }
            else
            {
                // The caller's list is kept by reference, not copied.
                SFETypes = sfeTypes;
            }
        }

        #endregion // Constructors
    }
}
