using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LibIpConnector.Messages.Requests
{
    /// <summary>
    /// Class holding the information for a Detach request.
    /// </summary>
    public class DetachRequest : BaseAuthenticatedIpConnectorRequest
    {
        #region Constants

        /// <summary>
        /// Constant string for the Detach type argument.
        /// </summary>
        private const string ArgumentDetachType = "user";

        /// <summary>
        /// Constant string for the remove association detach type.
        /// </summary>
        private const string DetachTypeRemoveAssociation = "remove";

        /// <summary>
        /// Constant string for the logout detach type.
        /// </summary>
        private const string DetachTypeLogout = "logout";

        #endregion // Constants

        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionDetach; } }

        /// <summary>
        /// Detach type.
        /// </summary>
        [JsonIgnore]
        public string DetachType
        {
            // Needs the first argument dictionary from the constructor. Without it First throws.
            get { return (string)Arguments.First()[ArgumentDetachType]; }
            private set { Arguments.First()[ArgumentDetachType] = value; }
        }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="DetachRequest"/>.
        /// </summary>
        /// <param name="messageId">Message ID.</param>
        /// <param name="sourceDeviceUID">Source device UID.</param>
        /// <param name="targetDeviceUID">Target device UID.</param>
        /// <param name="token">Token.</param>
        /// <param name="removeAssociation">Flag indicating whether the requests applies to the association only (removes association).</param>
        public DetachRequest(string messageId, string sourceDeviceUID, string targetDeviceUID, string token, bool removeAssociation = false)
            : base(messageId, sourceDeviceUID, targetDeviceUID, token)
        {
            // Must run before DetachType is assigned, because its setter writes into
            // Arguments.First().
            Arguments.Add(new Dictionary<string, object>());
            
            // Detach type based on flag
            if (removeAssociation)
            {
                // Sends "remove" under the "user" key.
                DetachType = DetachTypeRemoveAssociation;
            }
            else
            {
                // Sends "logout" under the "user" key, which is the default when removeAssociation
                // is false.
                DetachType = DetachTypeLogout;
            }
        }

        #endregion // Constructors
    }
}
