using Newtonsoft.Json;
using System.Collections.Generic;

namespace LibIpConnector.Messages.Responses
{
    /// <summary>
    /// Base class for individual responses
    /// </summary>
    public abstract class BaseIpConnectorResponse : BaseIpConnectorMessage
    {
        /// <summary>
        /// No error happened on requests.
        /// </summary>
        public const int ReturnCodeNoError = 0;

        /// <summary>
        /// General error due to the reception of a malformed message.
        /// </summary>
        public const int ReturnCodeErrorMalformedMessage = 1;

        /// <summary>
        /// General error because of permission denied for the requested action.
        /// </summary>
        public const int ReturnCodeErrorPermissionDenied = 2;

        /// <summary>
        /// General error due to the specification of an unknown target.
        /// </summary>
        public const int ReturnCodeErrorInvalidTarget = 3;

        /// <summary>
        /// General error due to the specification of an unknown source.
        /// </summary>
        public const int ReturnCodeErrorInvalidSource = 4;

        /// <summary>
        /// General error due to an expired authentication token.
        /// </summary>
        public const int ReturnCodeErrorInvalidToken = 5;

        /// <summary>
        /// General error because of an incorrect message ‘type’ property (not one of ‘request’ or ‘response’).
        /// </summary>
        public const int ReturnCodeErrorInvalidType = 6;

        /// <summary>
        /// General error due to the specification of arguments not respecting the function specification or containing invalid values.
        /// </summary>
        public const int ReturnCodeErrorMalformedArguments = 7;

        /// <summary>
        /// General error due to the specification of an unknown function.
        /// </summary>
        public const int ReturnCodeErrorUnknownFunction = 8;

        /// <summary>
        /// General error due to the specification of a valid but not implemented function.
        /// </summary>
        public const int ReturnCodeErrorNotImplementedFunction = 9;

        /// <summary>
        /// Error no data are available (get_data).
        /// </summary>
        public const int ReturnCodeErrorData = 10;

        /// <summary>
        /// Error for a not configured home device element (e.g. a sensor).
        /// </summary>
        public const int ReturnCodeErrorElementValue = 11;

        /// <summary>
        /// The error userNotFound must be returned when the duid of the user is not in the users list. The client application should create a new user calling again the session api without token; the MMI should present to client user the active users to ask a confirmation.
        /// </summary>
        public const int ReturnCodeErrorUserNotFound = 12;

        /// <summary>
        /// The error invalidClientTag must be returned when the client tag is not valid.
        /// </summary>
        public const int ReturnCodeErrorInvalidClientTag = 13;

        /// <summary>
        /// The error invalidManufacturerTag must be returned when the client tag is not valid.
        /// </summary>
        public const int ReturnCodeErrorInvalidManufacturerTag = 14;

        /// <summary>
        /// The error invalidCommunicationMode must be returned when the communication mode is not valid.
        /// </summary>
        public const int ReturnCodeErrorInvalidCommunicationMode = 15;

        /// <summary>
        /// The error session must be returned when the device could not start the ip connector session.
        /// </summary>
        public const int ReturnCodeErrorSession = 16;

        /// <summary>
        /// The error removingUser must be returned when the deleting of a user failed.
        /// </summary>
        public const int ReturnCodeErrorRemovingUser = 17;

        /// <summary>
        /// The error sceneNotCreated must be returned when the preset can not be created.
        /// </summary>
        public const int ReturnCodeErrorSceneNotCreated = 18;

        /// <summary>
        /// The error sceneNotDeleted must be returned when the deleting of a scene failed.
        /// </summary>
        public const int ReturnCodeErrorSceneNotDeleted = 19;

        /// <summary>
        /// The error sceneNotSaved must be returned when the applying of new values to a existent scene failed.
        /// </summary>
        public const int ReturnCodeErrorSceneNotSaved = 20;

        /// <summary>
        /// The error invalidPassword must be returned in case of the password can not be changed because of incorrect input values.
        /// </summary>
        public const int ReturnCodeErrorInvalidPassword = 21;

        /// <summary>
        /// The error in the case of a manual direct session connection for an existing user.
        /// </summary>
        public const int ReturnCodeErrorUserAlreadyPresent = 22;

        /// <summary>
        /// The error if the plant is configured a system_ block and the request it’s not from the plant installer user..
        /// </summary>
        public const int ReturnCodeErrorSystemBlock = 23;

        /// <summary>
        /// The error in the case of only one session can be activated, an other session request is received (session request received when a session is established is refused).
        /// </summary>
        public const int ReturnCodeErrorSessionAlreadyStarted = 24;

        /// <summary>
        /// General error due to the message parameters.
        /// </summary>
        public const int ReturnCodeErrorMalformedParams = 25;

        /// <summary>
        /// General error due to the failure in the writing to DB of the data.
        /// </summary>
        public const int ReturnCodeErrorWritingDB = 26;

        /// <summary>
        /// General error due to the failure in the reading from DB of the data.
        /// </summary>
        public const int ReturnCodeErrorReadingDB = 27;

        /// <summary>
        /// General error because of plant not configured.
        /// </summary>
        public const int ReturnCodeErrorPlantNotConfigured = 28;

        /// <summary>
        /// General error because of Smart IP Block not created (generally by timeout error).
        /// </summary>
        public const int ReturnCodeErrorSIPNotCreated = 29;

        /// <summary>
        /// General error because of Smart IP Block not removed.
        /// </summary>
        public const int ReturnCodeErrorSIPNotRemoved = 30;

        /// <summary>
        /// General error because of language not supported.
        /// </summary>
        public const int ReturnCodeErrorLangNotSupported = 31;

        /// <summary>
        /// General error because of Application plugin not created.
        /// </summary>
        public const int ReturnCodeErrorAppNotCreated = 32;

        /// <summary>
        /// General error because of Application plugin module information not modified.
        /// </summary>
        public const int ReturnCodeErrorAppNotModified = 33;

        /// <summary>
        /// Error for the a device that is engaged in performing an operation.
        /// </summary>
        public const int ReturnCodeErrorBusy = 34;

        /// <summary>
        /// General error because of the request could not be processed because in a different airlink cell because of vCloud routing error (when the router returns a specific websocket error).
        /// </summary>
        public const int ReturnCodeWebsocketClosedPolicyViolationError = 1008;

        /// <summary>
        /// Gets the response's type
        /// </summary>
        public override string Type
        {
            // Every response reports the same type; subclasses differ only in Function. So "type"
            // always serializes as "response", whatever the error code.
            get
            {
                return TypeResponse;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this response is a successful response, i.e. the error code is 0.
        /// </summary>
        [JsonIgnore()]
        public bool IsSuccessful
        {
            // JsonIgnore keeps this derived flag out of the JSON. It is computed fresh from
            // ErrorCode on each read.
            get
            {
                // Only code 0 counts as success. Every other value is a failure, including codes
                // not declared here, the -1 used by event arguments and the 1008 close status.
                return ErrorCode == ReturnCodeNoError;
            }
        }

        /// <summary>
        /// Gets the error status/error code
        /// </summary>
        [JsonProperty(PropertyName = "error")]
        public int ErrorCode { get; private set; }

        /// <summary>
        /// Gets the list of answered results for this response
        /// </summary>
        [JsonProperty(PropertyName = "result")]
        protected virtual List<object> Results { get; } = new List<object>();

        /// <summary>
        /// Logic-constructor to generifie the Session response construction
        /// </summary>
        /// <param name="error">The error code.</param>
        protected BaseIpConnectorResponse(int error)
        {
            // Besides this constructor, only JSON deserialization writes ErrorCode.
            // Newtonsoft.Json uses the private setter because the property carries JsonProperty.
            ErrorCode = error;
        }

        /// <summary>
        /// Gets the error string.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns></returns>
        public static string GetErrorString(int errorCode)
        {
            // Turns a code into its constant name for logs and error texts. A new code needs both
            // a constant and a case here, or it falls through to the numeric default.
            switch (errorCode)
            {
                // The cases switch on the constants, so two constants sharing a value would not
                // compile. Each code therefore has exactly one name.
                case ReturnCodeNoError:
                    // Success has no error name, so callers get no text to show for code 0.
                    return "";
                case ReturnCodeErrorMalformedMessage:
                    return "ReturnCodeErrorMalformedMessage";
                case ReturnCodeErrorPermissionDenied:
                    return "ReturnCodeErrorPermissionDenied";
                case ReturnCodeErrorInvalidTarget:
                    return "ReturnCodeErrorInvalidTarget";
                case ReturnCodeErrorInvalidSource:
                    return "ReturnCodeErrorInvalidSource";
                case ReturnCodeErrorInvalidToken:
                    return "ReturnCodeErrorInvalidToken";
                case ReturnCodeErrorInvalidType:
                    return "ReturnCodeErrorInvalidType";
                case ReturnCodeErrorMalformedArguments:
                    return "ReturnCodeErrorMalformedArguments";
                case ReturnCodeErrorUnknownFunction:
                    return "ReturnCodeErrorUnknownFunction";
                case ReturnCodeErrorNotImplementedFunction:
                    return "ReturnCodeErrorNotImplementedFunction";
                case ReturnCodeErrorData:
                    return "ReturnCodeErrorData";
                case ReturnCodeErrorElementValue:
                    return "ReturnCodeErrorElementValue";
                case ReturnCodeErrorUserNotFound:
                    return "ReturnCodeErrorUserNotFound";
                case ReturnCodeErrorInvalidClientTag:
                    return "ReturnCodeErrorInvalidClientTag";
                case ReturnCodeErrorInvalidManufacturerTag:
                    return "ReturnCodeErrorInvalidManufacturerTag";
                case ReturnCodeErrorInvalidCommunicationMode:
                    return "ReturnCodeErrorInvalidCommunicationMode";
                case ReturnCodeErrorSession:
                    return "ReturnCodeErrorSession";
                case ReturnCodeErrorRemovingUser:
                    return "ReturnCodeErrorRemovingUser";
                case ReturnCodeErrorSceneNotCreated:
                    return "ReturnCodeErrorSceneNotCreated";
                case ReturnCodeErrorSceneNotDeleted:
                    return "ReturnCodeErrorSceneNotDeleted";
                case ReturnCodeErrorSceneNotSaved:
                    return "ReturnCodeErrorSceneNotSaved";
                case ReturnCodeErrorInvalidPassword:
                    return "ReturnCodeErrorInvalidPassword";
                case ReturnCodeErrorUserAlreadyPresent:
                    return "ReturnCodeErrorUserAlreadyPresent";
                case ReturnCodeErrorSystemBlock:
                    return "ReturnCodeErrorSystemBlock";
                case ReturnCodeErrorSessionAlreadyStarted:
                    return "ReturnCodeErrorSessionAlreadyStarted";
                case ReturnCodeErrorMalformedParams:
                    return "ReturnCodeErrorMalformedParams";
                case ReturnCodeErrorWritingDB:
                    return "ReturnCodeErrorWritingDB";
                case ReturnCodeErrorReadingDB:
                    return "ReturnCodeErrorReadingDB";
                case ReturnCodeErrorPlantNotConfigured:
                    return "ReturnCodeErrorPlantNotConfigured";
                case ReturnCodeErrorSIPNotCreated:
                    return "ReturnCodeErrorSIPNotCreated";
                case ReturnCodeErrorSIPNotRemoved:
                    return "ReturnCodeErrorSIPNotRemoved";
                case ReturnCodeErrorLangNotSupported:
                    return "ReturnCodeErrorLangNotSupported";
                case ReturnCodeErrorAppNotCreated:
                    return "ReturnCodeErrorAppNotCreated";
                case ReturnCodeErrorAppNotModified:
                    return "ReturnCodeErrorAppNotModified";
                case ReturnCodeErrorBusy:
                    return "ReturnCodeErrorBusy";
                // This is not a device reply code but the WebSocket close status for a policy
                // violation. VCloudIpConnectorConnection compares it with the code a closed socket
                // reports.
                case ReturnCodeWebsocketClosedPolicyViolationError:
                    return "ReturnCodeWebsocketClosedPolicyViolationError";
                default:
                    // Unlisted codes come back as their decimal digits. For example, 35 gives
                    // "35", and the -1 used when no device code is known gives "-1".
                    return errorCode.ToString();
            }
        }
    }
}
