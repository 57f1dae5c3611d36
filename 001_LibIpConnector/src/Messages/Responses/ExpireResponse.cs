using System;
using System.Collections.Generic;
using System.Linq;
using LibIpConnector.Service;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Class holding the information for an unsolicited Expire response.
    /// </summary>
    public class ExpireResponse : BaseIpConnectorResponse
    {
        #region Constants

        /// <summary>
        /// Constant string for the Reason argument.
        /// </summary>
        private const string ArgumentReason = "reason";

        /// <summary>
        /// Constant string for the Value argument.
        /// </summary>
        private const string ArgumentValue = "value";

        /// <summary>
        /// Constant int for the reason timeout.
        /// </summary>
        public const int ReasonTimeout = 1;

        /// <summary>
        /// Constant int for the reason token renewal (not responded).
        /// </summary>
        public const int ReasonTokenRenewal = 2;

        /// <summary>
        /// Constant int for the reason reset requested.
        /// </summary>
        public const int ReasonResetRequested = 5;

        /// <summary>
        /// Constant int for the reason other.
        /// </summary>
        public const int ReasonOther = 3;

        /// <summary>
        /// Reasons the client acts on.
        /// </summary>
        public enum ReasonCode
        {
            ExpiredByCondition = ReasonTimeout,
            ExpiredByToken = ReasonTokenRenewal
        }

        #endregion // Constants

        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionExpire; } }

        /// <summary>
        /// Reason.
        /// </summary>
        [JsonIgnore]
        public int Reason => Convert.ToInt32(Arguments.First()[ArgumentReason]);

        /// <summary>
        /// Value.
        /// </summary>
        [JsonIgnore]
        public int Value => Convert.ToInt32(Arguments.First()[ArgumentValue]);

        /// <summary>
        /// Is response required.
        /// </summary>
        [JsonIgnore]
        public bool IsResponseRequired
        {
            // The protocol flag is optional, so its absence means no reply is required.
            get
            {
                // Only the first parameter dictionary is checked. Any later entries are ignored.
                if (Parameters.Count() > 0)
                {
                    Dictionary<string, object> parameters = Parameters.First();
                    if (parameters.ContainsKey("requiredresp"))
                    {
                        // The cast needs a boxed bool. A value stored as a string or number throws
                        // InvalidCastException here.
                        return (bool)parameters["requiredresp"];
                    }
                }
                // Reached both when there are no parameters and when the key is missing.
                return false;
            }
        }

        /// <summary>
        /// Arguments.
        /// </summary>
        [JsonProperty(PropertyName = "args")]
        public List<Dictionary<string, object>> Arguments { get; protected set; } = new List<Dictionary<string, object>>();

        /// <summary>
        /// Parameters.
        /// </summary>
        [JsonProperty(PropertyName = "params")]
        public List<Dictionary<string, object>> Parameters { get; protected set; } = new List<Dictionary<string, object>>();
        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="ExpireResponse"/> with the specified error code.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public ExpireResponse(int errorCode)
            : base(errorCode)
        {
        }

        #endregion // Constructors
    }
}
