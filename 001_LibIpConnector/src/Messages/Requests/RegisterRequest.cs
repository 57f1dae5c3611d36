using System.Collections.Generic;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    /// <summary>
    /// Class holding the information for a Register request.
    /// </summary>
    public class RegisterRequest : BaseAuthenticatedIpConnectorRequest
    {
        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionRegister; } }

        /// <summary>
        /// Register requests.
        /// </summary>
        [JsonIgnore]
        public List<SFRegisterRequest> RegisterRequests
        {
            // Each read round-trips every argument dictionary through JSON into a new object, so
            // edits to the returned requests never reach Arguments.
            get
            {
                List<SFRegisterRequest> registerRequests = new List<SFRegisterRequest>();
                foreach (Dictionary<string, object> regArgument in Arguments)
                {
                    // Deserialization relies on Json.NET matching the constructor parameters sfId
                    // and sfeTypes to "idsf" and "sfetype". A key missing from the JSON yields 0
                    // or an empty list.
                    SFRegisterRequest request = JsonConvert.DeserializeObject<SFRegisterRequest>(JsonConvert.SerializeObject(regArgument));
                    registerRequests.Add(request);
                }
                return registerRequests;
            }

            // Replaces all arguments. A null value makes the foreach throw after Arguments has
            // already been cleared.
            private set
            {
                // Clearing first prevents entries from an earlier assignment staying in the
                // message next to the new ones.
                Arguments.Clear();
                foreach (SFRegisterRequest regArgument in value)
                {
                    // The round trip turns each request into a plain dictionary keyed "idsf" and
                    // "sfetype", which is the shape Arguments serializes as.
                    Dictionary<string, object> argument = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(regArgument));
                    Arguments.Add(argument);
                }
            }
        }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="RegisterRequest"/>.
        /// </summary>
        /// <param name="messageId">Message ID.</param>
        /// <param name="sourceDeviceUID">Source device UID.</param>
        /// <param name="targetDeviceUID">Target device UID.</param>
        /// <param name="token">Token.</param>
        /// <param name="registerRequests">Register requests.</param>
        public RegisterRequest(string messageId, string sourceDeviceUID, string targetDeviceUID, string token, List<SFRegisterRequest> registerRequests)
            :base(messageId, sourceDeviceUID, targetDeviceUID, token)
        {
            // Each register request becomes its own argument object. An empty list sends "args" as
            // an empty array.
            RegisterRequests = registerRequests;
        }

        #endregion // Constructors
    }

    /// <summary>
    /// SF Register request.
    /// </summary>
    public class SFRegisterRequest
    {
        #region Properties

        /// <summary>
        /// SF Id to register.
        /// </summary>
        [JsonProperty(PropertyName = "idsf")]
        public long SFId { get; private set; }

        /// <summary>
        /// SFE types to register.
        /// </summary>
        [JsonProperty(PropertyName = "sfetype")]
        public List<string> SFETypes { get; private set; }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="SFRegisterRequest"/>.
        /// </summary>
        /// <param name="sfId">SF ID to register.</param>
        /// <param name="sfeTypes">SF Elements to register</param>
        public SFRegisterRequest(long sfId, List<string> sfeTypes = null)
        {
            // No range is checked. Any long is sent unchanged as "idsf".
            SFId = sfId;
            // A null list becomes empty, so "sfetype" is written as [] and not null.
            if (sfeTypes == null)
            {
                SFETypes = new List<string>();
            }
            else
            {
                // The caller's list is kept by reference. Changing it later before the setter
                // copies it into Arguments changes what gets sent.
                SFETypes = sfeTypes;
            }
        }

        #endregion // Constructors
    }
}
