using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Class describing the response to a register request
    /// </summary>
    public class RegisterResponse : BaseIpConnectorResponse
    {
        /// <summary>
        /// Gets the function name.
        /// </summary>
        public override string Function
        {
            get
            {
                return FunctionRegister;
            }
        }

        [JsonIgnore()]
        public List<SFRegisterResult> RegisterResults
        {
            get
            {
                var results = new List<SFRegisterResult>();
                // Every "result" element must be a JSON object, which deserializing into
                // List<object> yields as a JObject. A new list is built on each read.
                foreach (JObject res in this.Results)
                {
                    results.Add(res.ToObject<SFRegisterResult>());
                }

                return results;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterResponse" /> class.
        /// </summary>
        public RegisterResponse()
            : this(ReturnCodeNoError)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterResponse" /> class.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        public RegisterResponse(int errorCode)
            : base(errorCode)
        {

        }
    }
}
