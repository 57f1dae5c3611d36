/*
 * Manages one websocket session to a target device and exposes its requests and replies through
 * events. OpenConnection calls the subclass's DoOpenConnection, and Attach runs the optional
 * preopen handler before creating the socket; once the socket opens, an attach request is sent.
 * Each request is serialized to JSON, recorded in MessageHistory by its msgid, and sent by
 * SendWithTimeout, which reports a connection error unless an incoming message cancels the shared
 * timeout first. Incoming text goes through WebsocketConnection_OnMessage, then
 * GetResponseForWebsocketMessage, which updates the attach state, token and keep-alive timer, then
 * HandleWellFormedWebsocketMessage, which fills the discovery cache and raises the public events.
 * The data requests and detach go out only after a successful attach has set AttachCompleted and
 * the token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Websockets;
using LibIpConnector.Model.Events;
using LibIpConnector.Messages;
using LibIpConnector.Messages.Requests;
using Newtonsoft.Json;
using LibIpConnector.Messages.Responses;

namespace LibIpConnector.Model {
    public abstract class BaseIpConnectorConnection {
        #region Constants

        protected const string WebsocketProtocol = "ipconnector-protocol";
        /// <summary>
        /// Default time, 30000 ms (30 s), to wait for any reply before SendWithTimeout reports a
        /// timeout; it is also the default for DoAction's timeoutMillis.
        /// </summary>
        protected const long TimeoutMillis = 30000;
        #endregion

        #region Private/Internal Variables

        /// <summary>
        /// True when this side expects the socket to close, either after a successful detach reply
        /// or through CloseWebsocket; OnClosed uses it to mark the close as expected or unexpected,
        /// then resets it.
        /// </summary>
        protected bool websocketCloseRequested;
        /// <summary>
        /// Last message id handed out; GetNextMessageId pre-increments it, and OnMessage raises it
        /// to any larger numeric msgid received, so new ids stay above the ids already seen.
        /// </summary>
        private long messageId;
        /// <summary>
        /// Set from a successful attach response and carried by every post-attach request and
        /// keep-alive.
        /// </summary>
        private string currentToken;

        protected Websockets.IWebSocketConnection websocketConnection;

        /// <summary>
        /// Interval between keep-alive requests, 25 seconds, which is shorter than the 30 s reply
        /// timeout.
        /// </summary>
        private static readonly TimeSpan KeepAliveTimeSpan = new TimeSpan(0, 0, 25);
        /// <summary>
        /// Non-null only while a keep-alive loop is running; StartKeepAliveTimer and
        /// StopKeepAliveTimer use it as the running flag, so at most one loop exists at a time.
        /// </summary>
        private CancellationTokenSource keepAliveCancellationTokenSource = null;
        /// <summary>
        /// A single source shared by every pending SendWithTimeout; CancelTimeout cancels and
        /// clears it, so one incoming message or error cancels all outstanding timeouts at once,
        /// and the next send creates a fresh source.
        /// </summary>
        private CancellationTokenSource timeoutCancellationTokenSource;

        /// <summary>
        /// Discovery cache mapping system function type to element type to the SF ids that have
        /// that element; it is filled by PrepareDiscoveryResponseCache, and entries accumulate
        /// across discovery responses.
        /// </summary>
        Dictionary<string, Dictionary<string, List<long>>> cachedDiscoveryResults = new Dictionary<string, Dictionary<string, List<long>>>();
        /// <summary>
        /// Categories from the last successful attach response; each attach replaces this list
        /// rather than merging into it.
        /// </summary>
        List<string> cachedSFCategories = new List<string>();

        /// <summary>
        /// Holds what is needed to resend a request (socket, raw JSON, timeout and function name);
        /// the msgid is read back out of the JSON, so the item is keyed the same way replies are
        /// matched.
        /// </summary>
        public class MessageHistoryItem {
            public Websockets.IWebSocketConnection Websocket { get; set; }
            public string Message { get; private set; }
            public double TimeoutMillis { get; private set; }
            public string Function { get; private set; }
            public string MessageId { get; private set; }
            public bool IsARetry { get; private set; }

            public MessageHistoryItem(Websockets.IWebSocketConnection websocket, string message, double timeoutMillis, string function = "", bool isARetry = false) {
                Websocket = websocket;
                Message = message;
                TimeoutMillis = timeoutMillis;
                Function = function;
                IsARetry = isARetry;
                // Throws if the message is not a JSON object or has no msgid, so every message
                // handed to SendWithTimeout as a first send must carry one.
                MessageId = JsonConvert.DeserializeObject<Dictionary<string, Object>>(message)["msgid"].ToString();
            }
        }
        /// <summary>
        /// Pending requests keyed by msgid. An entry is added on first send and removed when a
        /// reply with that msgid arrives, except for a memory-allocation refusal that is retried
        /// once. Pending first sends need distinct msgids, because Add throws on a duplicate key.
        /// </summary>
        protected Dictionary<string, MessageHistoryItem> MessageHistory = new Dictionary<string, MessageHistoryItem>();
        #endregion

        #region Public Events

        public EventHandler<WebserverStatusEventArgs> WebserverStarted;
        public EventHandler<WebserverStatusEventArgs> WebserverTerminated;

        public Func<object, bool> WebserverCustomValidationRequested;
        
        public EventHandler<IpConnectorMessageEventArgs> IpConnectorSuccess;
        public EventHandler<IpConnectorMessageEventArgs> IpConnectorError;
        public EventHandler<IpConnectorMessageEventArgs> IpConnectorExpired;
        public EventHandler<IpConnectorMessageEventArgs> IpConnectorStatusChanged;
        /// <summary>
        /// If set, Attach hands it the address, IsEncryptionRequired and a callback; the handler
        /// must invoke the callback with true to open the socket, or with false to raise an attach
        /// error with the text "SSL error".
        /// </summary>
        public EventHandler<IpConnectorWebsocketPreopenEventArgs> IpConnectorWebsocketPreopen;
        #endregion

        #region Abstract Properties and Methods

        protected abstract bool IsUserAuthenticationNeededOnWebserver { get; }
        protected abstract string BuildWebserverUrl();
        protected abstract string BuildApiUrl();
        public abstract bool IsLocal { get; }
        protected abstract void DoOpenConnection();
        #endregion

        #region Public Properties

        public IpConnectorUser User { get; private set; }
        public IClientApplicationInfo SourceDevice { get; private set; }
        public BaseIpConnectorDevice TargetDevice { get; protected set; }
        protected ILogger Logger { get; private set; }

        /// <summary>
        /// Null until attach completes; OnClosed reads it before clearing AttachCompleted, so
        /// WebserverTerminated still receives the URL.
        /// </summary>
        public string WebserverUrl {
            get {
                if (AttachCompleted) {
                    return BuildWebserverUrl();
                }
                return null;
            }
        }

        /// <summary>
        /// Returns an empty string rather than null before attach, unlike WebserverUrl.
        /// </summary>
        public string RootApiUrl {
            get {
                if (!AttachCompleted) {
                    return string.Empty;
                }
                return BuildApiUrl();
            }
        }

        public bool AttachCompleted { get; protected set; }
        public bool SFDiscoveryCompleted { get; protected set; }

        public bool AttachWebsocketIsOpen {
            get {
                return websocketConnection != null && websocketConnection.IsOpen;
            }
        }

        public string CurrentToken {
            get {
                return currentToken;
            }
        }

        /// <summary>
        /// Read only in Attach, where it is passed to the preopen handler; that handler decides
        /// what to do with it.
        /// </summary>
        public bool IsEncryptionRequired { get; set; } = true;
        #endregion

        #region Constructors

        protected BaseIpConnectorConnection(IpConnectorUser user, IClientApplicationInfo sourceDevice, BaseIpConnectorDevice targetDevice, ILogger logger) {
            this.User = user;
            this.SourceDevice = sourceDevice;
            this.TargetDevice = targetDevice;
            this.Logger = logger;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Creates a connection only when no socket object exists; a second call before OnClosed
        /// has cleared the socket raises IpConnectorError instead.
        /// </summary>
        public void OpenConnection() {
            Logger?.Info("LibIpConnector.OpenConnection() to " + TargetDevice.DeviceUID, false);
            if (websocketConnection == null) {
                DoOpenConnection();
            } else {
                var eventParam = new IpConnectorMessageEventArgs(TargetDevice, BaseIpConnectorMessage.FunctionSession, "already connected. do detach first", -1);
                this.IpConnectorError?.Invoke(this, eventParam);
            }
        }

        /// <summary>
        /// When the user forgets the password and asks for a password reset, re-use the same websocket connection, but with a special flag that will be sent in the attach.
        /// </summary>
        public void RecoverPassword() {
            Logger?.Info("LibIpConnector.RecoverPassword()", false);
            // Does nothing when no socket exists; otherwise it re-attaches on the existing socket.
            if (websocketConnection != null)
            {
                // With this flag set, a successful attach response replaces User.Password with the
                // password in the response, and assigning Password clears the flag again.
                User.ShouldResetPassword = true;
                DoAttach();
            }
        }

        /// <summary>
        /// Triggers a discovery of category's system functions names
        /// </summary>
        public void DiscoverSystemFunctions(string sfCategory) {
            // Does nothing before attach and returns nothing; the reply arrives as an SFDiscovery
            // response, which fills the cache and sets SFDiscoveryCompleted.
            if (AttachCompleted) {
                var discoveryRequest = new SFDiscoveryRequest(GetNextMessageId(), SourceDevice.DeviceUID, TargetDevice.DeviceUID, currentToken, sfCategory);
                var discoveryStr = JsonConvert.SerializeObject(discoveryRequest);
                Logger?.Info("SFDISCOVERY " + discoveryStr, false);
                SendWithTimeout(websocketConnection, discoveryStr, TimeoutMillis, discoveryRequest.Function);
            }

        }

        /// <summary>
        /// Get specified system functions status
        /// </summary>
        /// <returns>MessageId. Result will be asynchronous</returns>
        public string GetStatus(List<SFStatusRequest> statusRequests) {
            // Returns null without sending before attach; the returned id is the msgid that the
            // reply will carry.
            if (AttachCompleted) {
                var request = new GetStatusRequest(GetNextMessageId(), SourceDevice.DeviceUID, TargetDevice.DeviceUID, currentToken, statusRequests);
                var requestStr = JsonConvert.SerializeObject(request);
                Logger?.Info("GETSTATUS " + requestStr, false);
                SendWithTimeout(websocketConnection, requestStr, TimeoutMillis, request.Function);
                return request.MessageId;
            }
            return null;
        }

        /// <summary>
        /// Follows the same pattern as GetStatus, but the caller can change the reply timeout; for
        /// example, 60000 waits a minute before the timeout error fires.
        /// </summary>
        public string DoAction(List<SFActionRequest> actionRequests, double timeoutMillis = TimeoutMillis) {
            if (AttachCompleted) {
                var request = new DoActionRequest(GetNextMessageId(), SourceDevice.DeviceUID, TargetDevice.DeviceUID, currentToken, actionRequests);
                var requestStr = JsonConvert.SerializeObject(request);
                Logger?.Info("DOACTION " + requestStr, true);
                SendWithTimeout(websocketConnection, requestStr, timeoutMillis, request.Function);
                return request.MessageId;
            }
            return null;
        }

        public string Register(List<SFRegisterRequest> registerRequests) {
            if (AttachCompleted) {
                var request = new RegisterRequest(GetNextMessageId(), SourceDevice.DeviceUID, TargetDevice.DeviceUID, currentToken, registerRequests);
                var requestStr = JsonConvert.SerializeObject(request);
                Logger?.Info("REGISTER " + requestStr, false);
                SendWithTimeout(websocketConnection, requestStr, TimeoutMillis, request.Function);
                return request.MessageId;
            }
            return null;
        }

        public string Unregister(List<SFUnregisterRequest> unregisterRequests) {
            if (AttachCompleted) {
                var request = new UnregisterRequest(GetNextMessageId(), SourceDevice.DeviceUID, TargetDevice.DeviceUID, currentToken, unregisterRequests);
                var requestStr = JsonConvert.SerializeObject(request);
                Logger?.Info("UNREGISTER " + requestStr, false);
                SendWithTimeout(websocketConnection, requestStr, TimeoutMillis, request.Function);
                return request.MessageId;
            }
            return null;
        }

        /// <summary>
        /// Unlike the other requests, this reuses the caller's messageId instead of taking a new
        /// one. The id also goes into MessageHistory, so it must not match a msgid that is still
        /// pending.
        /// </summary>
        public string ChangeStatus(string messageId) {
            if (AttachCompleted) {
                var request = new ChangeStatusRequest(messageId, SourceDevice.DeviceUID, TargetDevice.DeviceUID, currentToken);
                var requestStr = JsonConvert.SerializeObject(request);
                Logger?.Info("CHANGESTATUS " + requestStr, true);
                SendWithTimeout(websocketConnection, requestStr, TimeoutMillis, request.Function);
                return request.MessageId;
            }
            return null;
        }


        /// <summary>
        /// Only sends a detach and does nothing before attach; this method does not close the
        /// socket itself. A successful detach reply sets websocketCloseRequested and stops
        /// keep-alives, so a later close counts as expected.
        /// </summary>
        public void CloseConnection(bool removeAssociation = false) {

            if (AttachCompleted) {
                var request = new DetachRequest(GetNextMessageId(), SourceDevice.DeviceUID, TargetDevice.DeviceUID, currentToken, removeAssociation);
                var requestStr = JsonConvert.SerializeObject(request);
                Logger?.Info("DETACH " + requestStr, false);
                SendWithTimeout(websocketConnection, requestStr, TimeoutMillis, request.Function);
            }
        }

        /// <summary>
        /// These lookups return false until attach has filled the categories or a discovery has
        /// filled the functions.
        /// </summary>
        public bool IsSFCategorySupported(string sfCategory) {
            return cachedSFCategories.Contains(sfCategory);
        }
        public bool IsSFSupported(string sf) {
            return cachedDiscoveryResults.ContainsKey(sf);
        }
        public bool IsSFESupported(string sf, string sfElement) {
            // Checks the function key first so the indexer cannot throw KeyNotFoundException.
            return IsSFSupported(sf) && cachedDiscoveryResults[sf].ContainsKey(sfElement);
        }
        /// <summary>
        /// Returns the cached list itself, so a caller that changes it changes the cache. A missing
        /// function or element key is wrapped in UnsupportedSFException, which is logged and then
        /// thrown.
        /// </summary>
        public List<long> GetSFIds(string parentSf, string sfeCommand) {
            try {
                return cachedDiscoveryResults[parentSf][sfeCommand];
            } catch (Exception e) { //KeyNotFoundException
                var msg = "Unsupported system function";
                if (TargetDevice != null && !String.IsNullOrWhiteSpace(TargetDevice.DeviceUID)) {
                    msg = String.Format("Unsupported system function {0} {1} for device {2}", parentSf, sfeCommand, TargetDevice.DeviceUID);
                } else {
                    msg = String.Format("Unsupported system function {0} {1}", parentSf, sfeCommand);
                }
                var exception = new UnsupportedSFException(msg, e);
                this.Logger?.Error(exception, false);
                throw exception;
            }
        }
        #endregion

        #region Private/Protected Methods


        /// <summary>
        /// Flattens plant responses into one function list, then indexes every id under its type
        /// and under each of its element types. Example: results {id 7, type T, elements A, B} and
        /// {id 9, type T, element A} give T -&gt; {A: [7, 9], B: [7]}. Repeating a discovery
        /// appends the same ids again.
        /// </summary>
        private void PrepareDiscoveryResponseCache(SFDiscoveryResponse response) {
            List<SFDiscoveryResult> filteredResult;
            if (response.IsPlantDiscoveryResponse) {
                filteredResult = new List<SFDiscoveryResult>();
                foreach (var result in response.PlantDiscoveryResults) {
                    filteredResult.AddRange(result.Functions);
                }
            } else {
                filteredResult = response.DiscoveryResults;
            }
            foreach (var res in filteredResult) {
                var id = res.SFId;
                var type = res.SFType;
                Dictionary<string, List<long>> idsByElementType;
                if (cachedDiscoveryResults.ContainsKey(type)) {
                    idsByElementType = cachedDiscoveryResults[type];
                } else {
                    idsByElementType = new Dictionary<string, List<long>>();
                    cachedDiscoveryResults.Add(type, idsByElementType);
                }
                foreach (var ele in res.Elements) {
                    var elementType = ele.SFEType;
                    List<long> elementList;
                    if (idsByElementType.ContainsKey(elementType)) {
                        elementList = idsByElementType[elementType];
                    } else {
                        elementList = new List<long>();
                        idsByElementType.Add(elementType, elementList);
                    }
                    elementList.Add(id);
                }
            }
        }

        /// <summary>
        /// With a preopen handler set, opening is deferred until the handler calls back. A false
        /// answer raises IpConnectorError under the attach function and creates no socket. Without
        /// a handler, the socket opens immediately.
        /// </summary>
        protected void Attach(string websocketAddress) {
            if (IpConnectorWebsocketPreopen != null) {
                var proceed = new Action<bool>((bool confirm) => {
                    if (confirm) {
                        DoOpenAttachWebsocket(websocketAddress);
                    } else {
                        var errorParam = new IpConnectorMessageEventArgs(TargetDevice, BaseIpConnectorMessage.FunctionAttach, "SSL error", -1);
                        this.IpConnectorError?.Invoke(this, errorParam);
                    }
                });
                var eventParam = new IpConnectorWebsocketPreopenEventArgs(this.TargetDevice, BaseIpConnectorMessage.FunctionAttach, websocketAddress, IsEncryptionRequired, proceed);
                IpConnectorWebsocketPreopen(this, eventParam);
            } else {
                DoOpenAttachWebsocket(websocketAddress);
            }
        }


        /// <summary>
        /// Subclasses can override how the socket is opened. A null connection or a blank address
        /// goes to the error handler, which raises IpConnectorError and tries to close the current
        /// socket.
        /// </summary>
        protected virtual void DoOpenWebsocket(IWebSocketConnection connection, string address) {
            if (connection != null && !String.IsNullOrWhiteSpace(address)) {
                connection.Open(address, null, null);
            } else {
                WebsocketConnection_OnError("Cannot open a websocket with a null connection");
            }
        }

        /// <summary>
        /// Creates a new socket object each time and subscribes all four handlers before opening,
        /// so the opened event is not missed. When private logging is enabled, the address is left
        /// out of the log.
        /// </summary>
        private void DoOpenAttachWebsocket(string websocketAddress) {
            websocketConnection = WebSocketFactory.Create();
            websocketConnection.OnOpened += WebsocketConnection_OnOpened;
            websocketConnection.OnMessage += WebsocketConnection_OnMessage;
            websocketConnection.OnError += WebsocketConnection_OnError;
            websocketConnection.OnClosed += WebsocketConnection_OnClosed;
            if (Logger != null && !Logger.IsPrivateLoggingEnabled()) {
                Logger?.Info("Opening attach websocket for device " + TargetDevice?.DeviceUID + " to " + websocketAddress, false);
            } else {
                Logger?.Info("Opening attach websocket for device " + TargetDevice?.DeviceUID, false);
            }
            DoOpenWebsocket(websocketConnection, websocketAddress);
        }

        /// <summary>
        /// Used for the first attach, for password recovery and for re-attach after token expiry,
        /// always on the current socket. It clears websocketCloseRequested, so a close during
        /// attach counts as unexpected.
        /// </summary>
        private void DoAttach() {
            websocketCloseRequested = false;
            var attachRequest = new AttachRequest(GetNextMessageId(), SourceDevice, TargetDevice?.DeviceUID, User);
            var attachRequestStr = JsonConvert.SerializeObject(attachRequest);
            Logger?.Info("ATTACH " + attachRequestStr, true);
            SendWithTimeout(websocketConnection, attachRequestStr, TimeoutMillis, attachRequest.Function);
        }

        /// <summary>
        /// Runs from the PeriodicTask every 25 s. It checks only that a socket object exists;
        /// SendWithTimeout drops the message if the socket is not open.
        /// </summary>
        private void KeepAlive() {
            if (websocketConnection != null) {
                var request = new KeepAliveRequest(GetNextMessageId(), SourceDevice.DeviceUID, TargetDevice.DeviceUID, currentToken);
                var requestStr = JsonConvert.SerializeObject(request);
                Logger?.Info("KEEPALIVE " + requestStr, false);
                SendWithTimeout(websocketConnection, requestStr, TimeoutMillis, request.Function);
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await it. It captures the current token before
        /// sending, so any message arriving during the wait cancels this timeout. Without a
        /// cancellation, it reports a timeout under the function name, or under "attach" or
        /// "post-attach" when no name was given.
        /// </summary>
        protected async void SendWithTimeout(IWebSocketConnection websocket, string message, double timeoutMillis = TimeoutMillis, string function = "", bool isARetry = false) {
            if (websocket == null || !websocket.IsOpen) {
                Logger?.Warn("The following message will NOT be send because websocket is closed. " + message, false);
                return;
            }
            if (timeoutCancellationTokenSource == null) {
                timeoutCancellationTokenSource = new CancellationTokenSource();
            }
            var timeoutCancellationToken = timeoutCancellationTokenSource.Token;
            if (websocket != null) {
                // Retries are already in MessageHistory, because OnMessage replaced the entry with
                // one marked as a retry, so only first sends are added here.
                if (!isARetry) {
                    var messageItem = new MessageHistoryItem(websocket, message, timeoutMillis, function);
                    MessageHistory.Add(messageItem.MessageId, messageItem);
                } else {
                    Logger?.Warn("RETRY send of message " + message, false);
                }
                websocket.Send(message);
            }

            // Example: a send at t=0 with 30000 ms whose reply arrives at t=2 s is cancelled by
            // CancelTimeout, and nothing happens at t=30 s. If nothing arrives,
            // HandleConnectionError closes whatever socket is current at that moment.
            await Task.Delay(TimeSpan.FromMilliseconds(timeoutMillis));
            if (!timeoutCancellationToken.IsCancellationRequested) {
                HandleConnectionError(this.websocketConnection, string.IsNullOrWhiteSpace(function) ? (this.AttachCompleted ? "post-attach" : "attach") : function, -1, "timeout");
            }
        }

        /// <summary>
        /// Waits one second, then resends the stored message flagged as a retry, so a second
        /// memory-allocation refusal for it is not retried again. Does nothing if the id is no
        /// longer in history.
        /// </summary>
        protected async void SendRefusedMessageWithDelay(string messageId) {
            var historyItem = MessageHistory.ContainsKey(messageId) ? MessageHistory[messageId] : null;
            if (historyItem != null) {
                await Task.Delay(TimeSpan.FromSeconds(1));
                SendWithTimeout(historyItem.Websocket, historyItem.Message, historyItem.TimeoutMillis, historyItem.Function, true);
            }
        }

        /// <summary>
        /// Pre-increment, so the first id after construction is "1".
        /// </summary>
        protected string GetNextMessageId() {
            return (++messageId).ToString();
        }

        /// <summary>
        /// Cancels every pending timeout at once, because all sends share this source; clearing it
        /// makes the next send start a new one.
        /// </summary>
        protected void CancelTimeout() {
            if (timeoutCancellationTokenSource != null) {
                timeoutCancellationTokenSource.Cancel();
                timeoutCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Expire and change-status replies raise their own events and skip success and error
        /// handling. A successful discovery fills the cache and a successful attach stores the
        /// categories before IpConnectorSuccess, so handlers can already query them.
        /// </summary>
        protected void HandleWellFormedWebsocketMessage(IWebSocketConnection websocket, string function, string message) {
            var response = GetResponseForWebsocketMessage(websocket, function, message);
            if (response != null) {
                if (response.Function == BaseIpConnectorMessage.FunctionExpire) {
                    IpConnectorExpired?.Invoke(this, new IpConnectorMessageEventArgs(this.TargetDevice, response));
                    return;
                }
                if (response.Function == BaseIpConnectorMessage.FunctionChangeStatus) {
                    IpConnectorStatusChanged?.Invoke(this, new IpConnectorMessageEventArgs(this.TargetDevice, response));
                    return;
                }
                if (response.IsSuccessful) {
                    if (function == BaseIpConnectorMessage.FunctionSFDiscovery) {
                        // The function name selects the type; GetResponseForWebsocketMessage built
                        // the matching subtype for these names.
                        var discoveryResponse = (SFDiscoveryResponse)response;
                        PrepareDiscoveryResponseCache(discoveryResponse);
                    } else if (function == BaseIpConnectorMessage.FunctionAttach) {
                        var attachResponse = (AttachResponse)response;
                        this.cachedSFCategories = attachResponse.SFCategories;
                    }

                    var eventArgs = new IpConnectorMessageEventArgs(TargetDevice, response);
                    IpConnectorSuccess?.Invoke(this, eventArgs);
                    // WebserverStarted follows IpConnectorSuccess after a successful attach and
                    // carries the token just stored.
                    if (function == BaseIpConnectorMessage.FunctionAttach) {
                        var startWsParam = new WebserverStatusEventArgs(this.TargetDevice, WebserverUrl, IsUserAuthenticationNeededOnWebserver);
                        startWsParam.AttachToken = this.currentToken;
                        WebserverStarted?.Invoke(this, startWsParam);
                    }
                } else {
                    // A keep-alive rejected for authentication closes the socket marked as
                    // unexpected and raises no IpConnectorError here; OnClosed then reports it
                    // through WebserverTerminated.
                    if (function == BaseIpConnectorMessage.FunctionKeepAlive && response.ErrorCode == (int)AttachResponse.ConnectorErrorCode.AuthAndPrivilegeCheckingFail) {
                        CloseWebsocket(websocket, true);
                    } else {
                        // An installer-permission denial on attach unsubscribes the handlers
                        // before closing, so neither OnClosed nor OnError runs, and the socket
                        // reference is cleared so OpenConnection can create a new one.
                        if (function == BaseIpConnectorMessage.FunctionAttach && response.ErrorCode == (int)AttachResponse.ConnectorErrorCode.UnauthorisedInstaller && websocketConnection != null) {
                            websocketConnection.OnClosed -= WebsocketConnection_OnClosed;
                            websocketConnection.OnMessage -= WebsocketConnection_OnMessage;
                            websocketConnection.OnError -= WebsocketConnection_OnError;
                            websocketConnection.Close();
                            websocketConnection = null;
                            Logger?.Info("Attach socket closed silently because installer permission is denied", false);
                        }

                        var eventArgs = new IpConnectorMessageEventArgs(TargetDevice, response);
                        IpConnectorError?.Invoke(this, eventArgs);
                    }
                    // Every failed attach except attach-already-in-progress also raises
                    // WebserverTerminated, including the silent close above, where OnClosed will
                    // not run.
                    if (function == BaseIpConnectorMessage.FunctionAttach && response.ErrorCode != (int)AttachResponse.ConnectorErrorCode.AttachAlreadyInProgress) {
                        var eventParam = new WebserverStatusEventArgs(this.TargetDevice, WebserverUrl, IsUserAuthenticationNeededOnWebserver);
                        WebserverTerminated?.Invoke(this, eventParam);
                    }
                }
            }
        }

        /// <summary>
        /// First parses the message as an AttachResponse only to read its error code for logging; a
        /// message that fails this parse is still logged and handled by the switch. It then
        /// deserializes into the type for the function and updates connection state as a side
        /// effect.
        /// </summary>
        protected virtual BaseIpConnectorResponse GetResponseForWebsocketMessage(IWebSocketConnection websocket, string function, string message) {
            BaseIpConnectorResponse response = null;
            try {
                int err = JsonConvert.DeserializeObject<AttachResponse>(message).ErrorCode;
                if (err != (int)AttachResponse.ConnectorErrorCode.NoError) {
                    Logger?.Error("RECEIVED " + BaseIpConnectorResponse.GetErrorString(err) + " " + function.ToUpperInvariant() + " " + message, false);
                } else {
                    Logger?.Info("RECEIVED " + function.ToUpperInvariant() + " " + message, (function.ToLowerInvariant() == AttachResponse.Name.ToLowerInvariant() || function.ToLowerInvariant() == SFDiscoveryResponse.Name.ToLowerInvariant()));
                }
            } catch {
                Logger?.Info("RECEIVED " + function.ToUpperInvariant() + " " + message, true);
            }
            switch (function) {
                case BaseIpConnectorMessage.FunctionAttach:
                    var attachResponse = JsonConvert.DeserializeObject<AttachResponse>(message);
                    response = attachResponse;
                    if (response.IsSuccessful) {
                        this.AttachCompleted = true;
                        // An empty stored password or a pending reset takes the password from the
                        // response. Assigning Password clears ShouldResetPassword, and the
                        // response is flagged so listeners see that a new password was issued.
                        if (string.IsNullOrEmpty(this.User.Password) || this.User.ShouldResetPassword) {
                            this.User.Password = attachResponse.Password;
                            attachResponse.ShouldResetPassword = true;
                        }
                        this.currentToken = attachResponse.Token;

                        // Starts keep-alive only after the token is set, because keep-alive
                        // requests carry it; a repeated attach keeps the loop that is already
                        // running.
                        StartKeepAliveTimer();
                    }
                    break;

                case BaseIpConnectorMessage.FunctionKeepAlive:
                    response = JsonConvert.DeserializeObject<KeepAliveResponse>(message);
                    break;

                case BaseIpConnectorMessage.FunctionDetach:
                    response = JsonConvert.DeserializeObject<DetachResponse>(message);
                    // AttachCompleted becomes false on any detach reply, successful or not.
                    this.AttachCompleted = false;
                    if (response.IsSuccessful) {
                        websocketCloseRequested = true;
                        StopKeepAliveTimer();
                    }
                    break;

                case BaseIpConnectorMessage.FunctionSFDiscovery:
                    response = JsonConvert.DeserializeObject<SFDiscoveryResponse>(message);
                    this.SFDiscoveryCompleted = true;
                    break;

                case BaseIpConnectorMessage.FunctionGetStatus:
                    response = JsonConvert.DeserializeObject<GetStatusResponse>(message);
                    break;

                case BaseIpConnectorMessage.FunctionDoAction:
                    response = JsonConvert.DeserializeObject<DoActionResponse>(message);
                    break;

                case BaseIpConnectorMessage.FunctionExpire:
                    var expireResponse = JsonConvert.DeserializeObject<ExpireResponse>(message);
                    response = expireResponse;
                    // Token expiry re-attaches on the same socket. Condition expiry only stops
                    // keep-alives and leaves the socket open. Any other reason closes the socket
                    // as an expected close.
                    if (expireResponse.Reason == (int)ExpireResponse.ReasonCode.ExpiredByToken) {
                        DoAttach();
                    } else if (expireResponse.Reason == (int)ExpireResponse.ReasonCode.ExpiredByCondition) {
                        StopKeepAliveTimer();
                    } else {
                        CloseWebsocket(websocket);
                    }
                    break;

                case BaseIpConnectorMessage.FunctionChangeStatus:
                    response = JsonConvert.DeserializeObject<ChangeStatusResponse>(message);
                    break;

                case BaseIpConnectorMessage.FunctionRegister:
                    response = JsonConvert.DeserializeObject<RegisterResponse>(message);
                    break;

                case BaseIpConnectorMessage.FunctionUnregister:
                    response = JsonConvert.DeserializeObject<UnregisterResponse>(message);
                    break;

                // An unknown function name raises IpConnectorError and returns null, so
                // HandleWellFormedWebsocketMessage does nothing more.
                default:
                    response = null;
                    var eventParam = new IpConnectorMessageEventArgs(TargetDevice, function, "unknown function", -1);
                    IpConnectorError?.Invoke(this, eventParam);
                    break;
            }

            return response;
        }

        /// <summary>
        /// Logs, raises IpConnectorError with the phase as the function, then closes the given
        /// socket as an expected close, so the following OnClosed reports IsUnexpected as false.
        /// </summary>
        protected virtual void HandleConnectionError(IWebSocketConnection websocket, string phase, int errorCode, string errorMessage) {
            this.Logger?.Error(phase + " " + BaseIpConnectorResponse.GetErrorString(errorCode) + " " + errorMessage, false);
            var eventParam = new IpConnectorMessageEventArgs(TargetDevice, phase, errorMessage, errorCode);
            IpConnectorError?.Invoke(this, eventParam);
            CloseWebsocket(websocket);
        }

        /// <summary>
        /// Always stops keep-alives, even when the socket is null or already closed;
        /// websocketCloseRequested changes only when an open socket is actually closed.
        /// </summary>
        private void CloseWebsocket(IWebSocketConnection websocket, bool isUnexpected = false) {
            StopKeepAliveTimer();
            if (websocket != null && websocket.IsOpen) {
                this.websocketCloseRequested = !isUnexpected;
                websocket.Close();
            }
        }

        private void StartKeepAliveTimer() {
            Logger?.Info("LibIpConnector.StartKeepAliveTimer()", false);
            if (keepAliveCancellationTokenSource == null) {
                this.keepAliveCancellationTokenSource = new CancellationTokenSource();
                // Run is started without being awaited; the loop ends when this source is
                // cancelled.
                var task = new PeriodicTask(KeepAlive, KeepAliveTimeSpan, keepAliveCancellationTokenSource.Token);
                task.Run();
            }
        }
        private void StopKeepAliveTimer() {
            Logger?.Info("LibIpConnector.StopKeepAliveTimer()", false);
            if (keepAliveCancellationTokenSource != null) {
                keepAliveCancellationTokenSource.Cancel(false);
                keepAliveCancellationTokenSource = null;
            }
        }
        #endregion


        #region Events handlers/manager
        /// <summary>
        /// Handles the opened event only once, then sends the attach request.
        /// </summary>
        private void WebsocketConnection_OnOpened() {
            if (websocketConnection != null) {
                websocketConnection.OnOpened -= WebsocketConnection_OnOpened;
            }
            Logger?.Info("Attach socket opened", false);
            DoAttach();
        }

        /// <summary>
        /// Every incoming message first cancels all pending timeouts. A bare integer is treated as
        /// an error code. Otherwise, msgid and error are read from the JSON: a missing error means
        /// no error, and an unparsable error becomes 0.
        /// </summary>
        protected void WebsocketConnection_OnMessage(string message) {
            CancelTimeout();
            try {
                int errInt;
                if (Int32.TryParse(message, out errInt)) {
                    HandleConnectionError(websocketConnection, "unknown", errInt, "int-only error message received");
                } else {
                    var jsonObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(message);
                    var msgId = jsonObj["msgid"].ToString();
                    long curMsgId;
                    // A non-numeric msgid parses to 0 and never lowers messageId. Example: with
                    // the current id at 5, receiving "12" makes the next id 13.
                    long.TryParse(msgId, out curMsgId);
                    if (curMsgId > messageId) {
                        messageId = curMsgId;
                    }
                    int errorCode = -1;
                    if (jsonObj.ContainsKey("error")) {
                        int.TryParse(jsonObj["error"].ToString(), out errorCode);
                    } else {
                        errorCode = BaseIpConnectorResponse.ReturnCodeNoError;
                    }
                    var history = MessageHistory.ContainsKey(msgId) ? MessageHistory[msgId] : null;
                    // A memory-allocation refusal of a first send is retried once: the history
                    // entry is replaced by a retry copy and resent after a second. A refusal of a
                    // retry, or of an id not in history, is handled as a normal reply.
                    if (errorCode == (int)AttachResponse.ConnectorErrorCode.MemoryAllocationError && history != null && !history.IsARetry) {
                        MessageHistory[msgId] = new MessageHistoryItem(history.Websocket, history.Message, history.TimeoutMillis, history.Function, true);
                        SendRefusedMessageWithDelay(msgId);
                    } else {
                        MessageHistory.Remove(msgId);
                        // A missing or non-string function throws and, like any parse failure,
                        // reaches HandleConnectionError, which closes the socket.
                        var function = (string)jsonObj["function"];
                        HandleWellFormedWebsocketMessage(websocketConnection, function, message);
                    }
                }

            } catch (Exception e) {
                HandleConnectionError(websocketConnection, "unknown", -1, String.Format("Failed to parse socket message {0}, exception: {1}", message, e.Message));
            }
        }

        /// <summary>
        /// The phase depends on whether attach had completed; HandleConnectionError marks the
        /// resulting close as expected.
        /// </summary>
        protected void WebsocketConnection_OnError(string errorMessage) {
            CancelTimeout();
            HandleConnectionError(websocketConnection, this.AttachCompleted ? "post-attach" : "attach", -1, errorMessage);
        }

        /// <summary>
        /// Reads WebserverUrl before clearing AttachCompleted, because it returns null afterwards.
        /// It clears the flags and the socket so OpenConnection can create a new one, while the
        /// discovery cache and categories are kept. IsUnexpected comes from
        /// websocketCloseRequested, which is then reset for the next session.
        /// </summary>
        protected virtual void WebsocketConnection_OnClosed(int code, string reason) {
            CancelTimeout();

            string tmpWsUrl = this.WebserverUrl;
            this.AttachCompleted = false;
            this.SFDiscoveryCompleted = false;

            if (websocketConnection != null) {
                websocketConnection.OnClosed -= WebsocketConnection_OnClosed;
                websocketConnection.OnMessage -= WebsocketConnection_OnMessage;
                websocketConnection.OnError -= WebsocketConnection_OnError;
                this.websocketConnection = null;
            }

            var eventParam = new WebserverStatusEventArgs(TargetDevice, tmpWsUrl, IsUserAuthenticationNeededOnWebserver) { IsUnexpected = !websocketCloseRequested };
            if (eventParam.IsUnexpected) {
                Logger?.Error(String.Format("Attach socket closed UNEXPECTEDLY: {0} - {1}", code, reason), false);
            } else {
                Logger?.Info("Attach socket closed!", false);
            }
            WebserverTerminated?.Invoke(this, eventParam);
            websocketCloseRequested = false;
        }
        #endregion
    }
}
