using System.Collections.Generic;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    /// <summary>
    /// Class holding the information for a Unregister request.
    /// </summary>
    public class UnregisterRequest : BaseAuthenticatedIpConnectorRequest
    {
        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionUnregister; } }

        /// <summary>
        /// Unregister requests.
        /// </summary>
        [JsonIgnore]
        public List<SFUnregisterRequest> UnregisterRequests
        {
            // Recomputed on every read through a JSON round trip, so the returned objects are
            // detached copies of Arguments.
            get
            {
                List<SFUnregisterRequest> unregisterRequests = new List<SFUnregisterRequest>();
                foreach (Dictionary<string, object> regArgument in Arguments)
                {
                    // Json.NET binds "idsf" and "sfetype" to the constructor parameters, and a
                    // missing key falls back to the constructor defaults.
                    SFUnregisterRequest request = JsonConvert.DeserializeObject<SFUnregisterRequest>(JsonConvert.SerializeObject(regArgument));
                    unregisterRequests.Add(request);
                }
                return unregisterRequests;
            }

            // Throws on a null value, but only after Clear has already emptied Arguments.
            private set
            {
                // Clearing first makes the assigned list the whole argument set instead of an
                // addition to it.
                Arguments.Clear();
                foreach (SFUnregisterRequest regArgument in value)
                {
                    // Serializing and then deserializing turns the typed request into the
                    // dictionary form stored in Arguments.
                    Dictionary<string, object> argument = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(regArgument));
                    Arguments.Add(argument);
                }
            }
        }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="UnregisterRequest"/>.
        /// </summary>
        /// <param name="messageId">Message ID.</param>
        /// <param name="sourceDeviceUID">Source device UID.</param>
        /// <param name="targetDeviceUID">Target device UID.</param>
        /// <param name="token">Token.</param>
        /// <param name="unregisterRequests">Unregister requests.</param>
        public UnregisterRequest(string messageId, string sourceDeviceUID, string targetDeviceUID, string token, List<SFUnregisterRequest> unregisterRequests)
            :base(messageId, sourceDeviceUID, targetDeviceUID, token)
        {
            // Called once from the constructor. The base class leaves Arguments empty, so the list
            // ends up with exactly one entry per request.
            UnregisterRequests = unregisterRequests;
        }

        #endregion // Constructors
    }

    /// <summary>
    /// SF Unregister request.
    /// </summary>
    public class SFUnregisterRequest
    {
        #region Properties

        /// <summary>
        /// SF Id to unregister.
        /// </summary>
        [JsonProperty(PropertyName = "idsf")]
        public long SFId { get; private set; }

        /// <summary>
        /// SFE types to unregister.
        /// </summary>
        [JsonProperty(PropertyName = "sfetype")]
        public List<string> SFETypes { get; private set; }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="SFUnregisterRequest"/>.
        /// </summary>
        /// <param name="sfId">SF ID to unregister.</param>
        /// <param name="sfeTypes">SF Elements to unregister</param>
        public SFUnregisterRequest(long sfId, List<string> sfeTypes = null)
        {
            // Sent unchanged as "idsf", with no range check.
            SFId = sfId;
            // A null list becomes an empty one, so the JSON always carries an "sfetype" array.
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
