using System.Collections.Generic;
using System.Linq;
using LibIpConnector.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Class holding the information for an Attach response.
    /// </summary>
    public class AttachResponse : BaseIpConnectorResponse
    {
        #region Constants

        /// <summary>
        /// Constant string for the result server information property.
        /// </summary>
        private const string ResultServerInfo = "serverinfo";

        /// <summary>
        /// Constant string for the result plant name property.
        /// </summary>
        private const string ResultPlantName = "plantname";

        /// <summary>
        /// Constant string for the result plant UID property.
        /// </summary>
        private const string ResultPlantUID = "plantuid";
        
        /// <summary>
        /// Constant string for the result user type property.
        /// </summary>
        private const string ResultUserType = "usertype";

        /// <summary>
        /// Constant string for the result password property.
        /// </summary>
        private const string ResultPassword = "password";

        /// <summary>
        /// Constant string for the result token property.
        /// </summary>
        private const string ResultToken = "token";

        /// <summary>
        /// Constant string for the result SF categories property.
        /// </summary>
        private const string ResultSFCategories = "sfcategory";

        /// <summary>
        /// Constant string for the user type cloud.
        /// </summary>
        public const string UserTypeCloud = "cloud";

        /// <summary>
        /// Constant string for the user type admin.
        /// </summary>
        public const string UserTypeAdmin = "admin";

        /// <summary>
        /// Constant string for the user type regular user.
        /// </summary>
        public const string UserTypeUser = "user";

        /// <summary>
        /// Constant string for the user type installer.
        /// </summary>
        public const string UserTypeInstaller = "inst";

        /// <summary>
        /// Constant string for the user type MTS 10".
        /// </summary>
        public const string UserTypeMTS10 = "mts10";

        /// <summary>
        /// Constant string for the user type MTS 7".
        /// </summary>
        public const string UserTypeMTS7 = "mts7";

        /// <summary>
        /// Constant string for the user type MTS 4".
        /// </summary>
        public const string UserTypeMTS4 = "mts4";

        /// <summary>
        /// Constant string for the user type SAIG.
        /// </summary>
        public const string UserTypeSAIG = "saig";

        /// <summary>
        /// Constant string for the user type VeriSmart Gateway IP.
        /// </summary>
        public const string UserTypeVGIP = "vgip";

        /// <summary>
        /// The function name.
        /// </summary>
        public const string Name = FunctionAttach;

        /// <summary>
        /// Error codes of the attach reply.
        /// </summary>
        public enum ConnectorErrorCode
        {
            NoError = ReturnCodeNoError,
            AuthAndPrivilegeCheckingFail = ReturnCodeErrorPermissionDenied,
            UnauthorisedInstaller = ReturnCodeErrorSystemBlock,
            AttachAlreadyInProgress = ReturnCodeErrorSessionAlreadyStarted,
            MemoryAllocationError = ReturnCodeErrorBusy
        }

        #endregion // Constants

        #region Properties

        /// <summary>
        /// Message Function.
        /// </summary>
        public override string Function { get { return FunctionAttach; } }

        /// <summary>
        /// The plant server information.
        /// </summary>
        [JsonIgnore]
        public ServerInfo ServerInfo => ((Newtonsoft.Json.Linq.JObject)Results.FirstOrDefault())[ResultServerInfo].ToObject<ServerInfo>();

        /// <summary>
        /// The plant name.
        /// </summary>
        [JsonIgnore]
        public string PlantName => (string)((Newtonsoft.Json.Linq.JObject)Results.FirstOrDefault())[ResultPlantName];

        /// <summary>
        /// The plant UID.
        /// </summary>
        [JsonIgnore]
        public string PlantUID => (string)((Newtonsoft.Json.Linq.JObject)Results.FirstOrDefault())[ResultPlantUID];
        
        /// <summary>
        /// The user type.
        /// </summary>
        [JsonIgnore]
        public string UserType => (string)((Newtonsoft.Json.Linq.JObject)Results.FirstOrDefault())[ResultUserType];

        /// <summary>
        /// The password.
        /// </summary>
        [JsonIgnore]
        public string Password => (string)((Newtonsoft.Json.Linq.JObject)Results.FirstOrDefault())[ResultPassword];

        /// <summary>
        /// Gets or sets a flag indicating if the password needs to be changed.
        /// </summary>
        [JsonIgnore]
        public bool ShouldResetPassword { get; internal set; }

        /// <summary>
        /// Token.
        /// </summary>
        [JsonIgnore]
        public string Token => (string)((Newtonsoft.Json.Linq.JObject)Results.FirstOrDefault())[ResultToken];

        /// <summary>
        /// The SF categories.
        /// </summary>
        [JsonIgnore]
        public List<string> SFCategories
        {
            // Recomputed on every read from the first result object, so each call returns a new
            // list and changes to it are not kept.
            get
            {
                // Throws if Results is empty, because the cast yields null and the indexer is then
                // called on null. A result object without the key gives null here.
                JToken val = ((Newtonsoft.Json.Linq.JObject)Results.FirstOrDefault())[ResultSFCategories];
                // A missing category key maps to an empty list rather than null, so callers can
                // enumerate the result without a null check.
                if (val != null)
                {
                    // A present but non-array value, such as a single string, makes ToObject throw
                    // instead of returning an empty list.
                    return val.ToObject<List<string>>();
                }
                // A fresh empty list is returned each time, so adding to it has no effect on the
                // response.
                return new List<string>();
            }
        }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Creates an instance of <see cref="AttachResponse"/> with default error code (0/success).
        /// </summary>
        public AttachResponse()
            : this(ReturnCodeNoError)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="AttachResponse"/> with the specified error code.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public AttachResponse(int errorCode)
            : base(errorCode)
        {
        }

        #endregion // Constructors
    }

    /// <summary>
    /// ServerInfo.
    /// </summary>
    public class ServerInfo
    {
        #region Properties

        /// <summary>
        /// Manufacturer tag.
        /// </summary>
        [JsonProperty(PropertyName = "manufacturertag")]
        public string ManufacturerTag { get; internal set; }

        /// <summary>
        /// Model.
        /// </summary>
        [JsonProperty(PropertyName = "model")]
        public string Model { get; internal set; }

        /// <summary>
        /// Device UID.
        /// </summary>
        [JsonProperty(PropertyName = "deviceuid")]
        public string DeviceUID { get; internal set; }

        /// <summary>
        /// MAC address.
        /// </summary>
        [JsonProperty(PropertyName = "mac")]
        public string MacAddress { get; internal set; }

        /// <summary>
        /// SF Model Version.
        /// </summary>
        [JsonProperty(PropertyName = "sfmodelversion")]
        public string SFModelVersion { get; internal set; }

        /// <summary>
        /// Software Version.
        /// </summary>
        [JsonProperty(PropertyName = "softwareversion")]
        public string SoftwareVersion { get; internal set; }

        /// <summary>
        /// Firmware Version.
        /// </summary>
        [JsonProperty(PropertyName = "firmwareversion")]
        public string FirmwareVersion { get; internal set; }

        /// <summary>
        /// Database Model Version.
        /// </summary>
        [JsonProperty(PropertyName = "dbmodelversion")]
        public string DbModelVersion { get; internal set; }

        /// <summary>
        /// Hardware Version.
        /// </summary>
        [JsonProperty(PropertyName = "hardwareversion")]
        public string HardwareVersion { get; internal set; }

        /// <summary>
        /// Hash.
        /// </summary>
        [JsonProperty(PropertyName = "hash")]
        public string Hash { get; internal set; }

        /// <summary>
        /// Protocol Version.
        /// </summary>
        [JsonProperty(PropertyName = "protocolversion")]
        public string ProtocolVersion { get; internal set; }
        #endregion // Properties
    }
}
