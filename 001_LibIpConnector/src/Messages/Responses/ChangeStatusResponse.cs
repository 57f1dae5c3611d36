using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Response to a changestatus request. Its status entries arrive in "args" and its flags in
    /// "params", not in the inherited "result" list.
    /// </summary>
    public class ChangeStatusResponse : BaseIpConnectorResponse
    {
        /// <summary>
        /// Gets the function name.
        /// </summary>
        public override string Function
        {
            get
            {
                return BaseIpConnectorMessage.FunctionChangeStatus;
            }
        }

        [JsonIgnore()]
        public List<SFStatusResult> StatusResults
        {
            get
            {
                var results = new List<SFStatusResult>();
                foreach (var res in this.Arguments)
                {
                    // Each argument is a loosely typed dictionary; serializing and re-reading it
                    // turns it into the typed result. The list is rebuilt on every read, so edits
                    // to returned items never reach Arguments.
                    string jsonString = JsonConvert.SerializeObject(res);
                    var result = JsonConvert.DeserializeObject<SFStatusResult>(jsonString);
                    results.Add(result);
                }

                return results;
            }
        }

        /// <summary>
        /// Gets value indicating whether this state change requires a responding state change requested event.
        /// </summary>
        [JsonIgnore()]
        public bool IsResponseRequired
        {
            get
            {
                // Only the first params entry is consulted. An empty list, or a first entry
                // without "requiredresp", gives false.
                if (Parameters.Count() > 0)
                {
                    var firstParameter = Parameters.First();
                    if (firstParameter.ContainsKey("requiredresp"))
                    {
                        return (bool)firstParameter["requiredresp"];
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Public parameterless constructor, so JSON deserialization starts from error code 0
        /// before it applies "error".
        /// </summary>
        public ChangeStatusResponse()
            : this(BaseIpConnectorResponse.ReturnCodeNoError)
        {

        }

        /// <summary>
        /// Error: [ARGS] The list of arguments: each argument is composed by a DUID or by a SID and list of new status values each one identified by a unique name.
        /// </summary>
        [JsonProperty(PropertyName = "args")]
        public List<Dictionary<string, object>> Arguments { get; protected set; } = new List<Dictionary<string, object>>();

        /// <summary>
        /// Params: [PARAMS] If the ‘requiredres’ parameter is equal to true the doaction api must respond immediately with the function response (OK, or one of the general errors). If the doaction api can not provide the generic response immediately it must response with the internal error ReturnCodeErrorElementValue.
        /// </summary>
        [JsonProperty(PropertyName = "params")]
        public List<Dictionary<string, object>> Parameters { get; protected set; } = new List<Dictionary<string, object>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeStatusResponse"/> class.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        public ChangeStatusResponse(int errorCode)
            : base(errorCode)
        {

        }
    }
}
