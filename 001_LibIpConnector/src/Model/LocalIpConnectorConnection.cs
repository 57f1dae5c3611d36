using LibIpConnector.Messages;
using LibIpConnector.Messages.Requests;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model.Events;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Websockets;
using Zeroconf;

namespace LibIpConnector.Model
{
    /// <summary>
    /// Store references to Websocket and Webserver required to communicate with a local device
    /// </summary>
    public class LocalIpConnectorConnection : BaseIpConnectorConnection
    {
        /// <summary>
        /// Null keeps the websocket library's own chain validation. The value is handed unchanged
        /// to every Open call.
        /// </summary>
        private readonly bool? overrideWebsocketSslChainValidation;
        private IWebSocketConnection sessionWebsocketConnection;
        /// <summary>
        /// Set true once the session socket has opened. Until then, a close means the socket never
        /// opened and is reported as an error.
        /// </summary>
        private bool shouldIgnoreSessionWebsocketOpeningErrors;

        /// <summary>
        /// <see cref="BaseIpConnectorConnection.IsLocal"/>
        /// </summary>
        public override bool IsLocal
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// <see cref="BaseIpConnectorConnection.IsUserAuthenticationNeededOnWebserver"/>
        /// </summary>
        protected override bool IsUserAuthenticationNeededOnWebserver
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this session websocket is open.
        /// </summary>
        public bool SessionWebsocketIsOpen
        {
            get
            {
                return sessionWebsocketConnection != null && sessionWebsocketConnection.IsOpen;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalIpConnectorConnection"/> class.
        /// </summary>
        /// <param name="user">The IP Connector user.</param>
        /// <param name="sourceDevice">The source device.</param>
        /// <param name="targetDevice">The target device.</param>
        /// <param name="logger">An optional logger</param>
        /// <param name="overrideWebsocketSslChainValidation">If true, the SSL chain validation will be overridden so that if the https session freezes, a websocket connection can be opened</param>
        public LocalIpConnectorConnection(IpConnectorUser user, IClientApplicationInfo sourceDevice, LocalIpConnectorDevice targetDevice, ILogger logger, bool? overrideWebsocketSslChainValidation = null)
            : base(user, sourceDevice, targetDevice, logger)
        {
            this.overrideWebsocketSslChainValidation = overrideWebsocketSslChainValidation;
        }

        /// <summary>
        /// <see cref="BaseIpConnectorConnection.DoOpenConnection"/>
        /// </summary>
        protected override void DoOpenConnection()
        {
            Session();
        }

        /// <summary>
        ///<see cref="BaseIpConnectorConnection.BuildWebserverUrl"/>
        /// </summary>
        protected override string BuildWebserverUrl()
        {
            string protocol;
            int iPort;

            if (IsEncryptionRequired)
            {
                protocol = "https";
                iPort = 443;
            }
            else
            {
                protocol = "http";
                iPort = 80;
            }

            return string.Format("{0}://{1}:{2}/{3}", protocol, TargetDevice.IpAddress, iPort, (TargetDevice as LocalIpConnectorDevice).Model.ToLowerInvariant() == "vgip" ? "vgip/#" : "#");
        }

        /// <summary>
        /// First request ("SESSION"), issued by the client application to validate the websocket (WS) or secure websocket (WSS) channel.
        /// This message must be issued by the client application before any other request.
        /// The reply will contain the attach_ip and attach_port value to effectively open the IP command channel.
        /// </summary>
        /// <remarks>
        /// If the local device has encryption enabled, the generated websocket url will be prefixed with "wss" instead of "ws".
        /// In this case, the certificate check will be performed by the client application.
        /// </remarks>
        private void Session()
        {
            var localIpConnectorDevice = (LocalIpConnectorDevice)TargetDevice;

            string websocketAddress = BuildWebsocketUrl(TargetDevice.IpAddress, localIpConnectorDevice.IpPort, IsEncryptionRequired);

            // Without a preopen handler the socket opens at once. With one, opening waits until
            // the handler invokes the callback.
            if (IpConnectorWebsocketPreopen == null)
            {
                DoOpenSessionWebsocket(websocketAddress);
            }
            else
            {
                Action<bool> onEventHandledAction = (proceed) =>
                {
                    if (proceed)
                    {
                        DoOpenSessionWebsocket(websocketAddress);
                    }
                    else
                    {
                        // -1 marks that no device return code exists for this failure.
                        IpConnectorError?.Invoke(this, new IpConnectorMessageEventArgs(TargetDevice, BaseIpConnectorMessage.FunctionSession, "SSL error", -1));
                    }
                };

                IpConnectorWebsocketPreopenEventArgs args = new IpConnectorWebsocketPreopenEventArgs(TargetDevice, BaseIpConnectorMessage.FunctionSession, websocketAddress, IsEncryptionRequired, onEventHandledAction);
                IpConnectorWebsocketPreopen.Invoke(this, args);
            }
        }

        private void DoOpenSessionWebsocket(string websocketAddress)
        {
            // A new socket for each attempt. All handlers are attached before Open so that no
            // early event is missed.
            sessionWebsocketConnection = WebSocketFactory.Create();
            sessionWebsocketConnection.OnOpened += SessionWebsocketConnection_OnOpened;
            sessionWebsocketConnection.OnMessage += SessionWebsocketConnection_OnMessage;
            sessionWebsocketConnection.OnError += SessionWebsocketConnection_OnError;
            sessionWebsocketConnection.OnClosed += SessionWebsocketConnection_OnClosed;
            sessionWebsocketConnection.OnDispose += SessionWebsocketConnection_OnDispose;

            // Reset before opening, so a close before OnOpened is reported as an opening failure.
            shouldIgnoreSessionWebsocketOpeningErrors = false;

            DoOpenWebsocket(sessionWebsocketConnection, websocketAddress);
        }

        /// <summary>
        ///<see cref="BaseIpConnectorConnection.DoOpenWebsocket"/>
        /// </summary>
        protected override void DoOpenWebsocket(IWebSocketConnection connection, string address)
        {
            //Register the ssl chain validation request (useful for localhost certificate validation)
            connection.OnServerCustomValidationRequested += Connection_OnServerCustomValidationRequested;
            // The validation handler is added on every open. For the session socket it is removed
            // only when the session reply is handled.
            connection.Open(address, WebsocketProtocol, null, this.overrideWebsocketSslChainValidation);
        }

        private bool Connection_OnServerCustomValidationRequested(object certificate)
        {
            Logger?.Debug("Socket connection request server custom validation");

            if (WebserverCustomValidationRequested != null)
            {
                return WebserverCustomValidationRequested(certificate);
            }

            return true;
        }

        private void SessionWebsocketConnection_OnOpened()
        {
            // One-shot handler: removed first so a second open event cannot send another session
            // request.
            sessionWebsocketConnection.OnOpened -= SessionWebsocketConnection_OnOpened;

            // From here on, a close of this socket is an ordinary close, not an opening failure.
            shouldIgnoreSessionWebsocketOpeningErrors = true;

            var targetDevice = (LocalIpConnectorDevice)TargetDevice;

            //Request a Ip Connection on the current websocket, at the given port
            SessionRequest sessionRequest = new SessionRequest(GetNextMessageId(), SourceDevice, targetDevice, IsEncryptionRequired);

            string msg = JsonConvert.SerializeObject(sessionRequest);

            Logger?.Info("SESSION " + msg);

            // The timeout is cancelled by the first message, error or close on this socket.
            SendWithTimeout(sessionWebsocketConnection, msg, TimeoutMillis, sessionRequest.Function, false);
        }

        private void SessionWebsocketConnection_OnMessage(string message)
        {
            // Any reply, even one that fails to parse, stops the session timeout.
            CancelTimeout();

            //Unregister Session websocket error events
            sessionWebsocketConnection.OnClosed -= SessionWebsocketConnection_OnClosed;

            try
            {
                int intValue;

                // A bare integer body is taken as an error code and bypasses the message history.
                // For example, "16" is reported as error 16, ReturnCodeErrorSession.
                if (int.TryParse(message, out intValue))
                {
                    //The device may return only the error code without json format
                    IpConnectorError?.Invoke(this, new IpConnectorMessageEventArgs(TargetDevice, BaseIpConnectorMessage.FunctionSession, "int-only error message received", intValue));
                }
                else
                {
                    var msgJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(message);

                    // A JSON reply without "msgid" throws here and is reported by the catch as a
                    // parse failure.
                    string messageId = msgJson["msgid"].ToString();
                    int errorCode = -1;

                    // A reply without "error" counts as success.
                    if (msgJson.ContainsKey("error"))
                    {
                        int.TryParse(msgJson["error"].ToString(), out errorCode);
                    }
                    else
                    {
                        errorCode = BaseIpConnectorResponse.ReturnCodeNoError;
                    }

                    MessageHistoryItem messageHistoryItem = MessageHistory.ContainsKey(messageId) ? MessageHistory[messageId] : null;

                    // Busy (34) is retried once. The history entry is replaced with one marked as
                    // a retry, so a second busy reply for the same msgid takes the normal path.
                    // The return also skips the close below, keeping the socket open for the
                    // resend.
                    if (errorCode == BaseIpConnectorResponse.ReturnCodeErrorBusy
                        && messageHistoryItem != null
                        && messageHistoryItem.IsARetry == false)
                    {
                        //Message sending has been refused, the busy flag set.
                        //Retry sending the message after a delay
                        MessageHistory[messageId] = new MessageHistoryItem(messageHistoryItem.Websocket, messageHistoryItem.Message, messageHistoryItem.TimeoutMillis, messageHistoryItem.Function, true);
                        SendRefusedMessageWithDelay(messageId);
                        return;
                    }
                    else
                    {
                        // The history entry is dropped before handling, so this msgid can no
                        // longer be retried.
                        MessageHistory.Remove(messageId);
                        HandleWellFormedWebsocketMessage(sessionWebsocketConnection, BaseIpConnectorMessage.FunctionSession, message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse failures use -1 and take the session branch of HandleConnectionError,
                // because the socket is the session socket.
                HandleConnectionError(sessionWebsocketConnection, BaseIpConnectorMessage.FunctionSession, -1, string.Format("Failed to parse socket message {0}, exception: {1}", message, ex.Message));
            }

            // Reached after a handled reply or a parse failure, but not after a busy retry.
            // OnClosed was already detached above, so this close is not reported as an opening
            // failure.
            sessionWebsocketConnection.OnMessage -= SessionWebsocketConnection_OnMessage;
            sessionWebsocketConnection.OnError -= SessionWebsocketConnection_OnError;
            sessionWebsocketConnection.OnDispose -= SessionWebsocketConnection_OnDispose;
            sessionWebsocketConnection.OnServerCustomValidationRequested -= Connection_OnServerCustomValidationRequested;

            Logger?.Debug("Session socket will be closed...");

            //We don't need to keep this socket opened
            sessionWebsocketConnection.Close();
        }

        private void SessionWebsocketConnection_OnError(string message)
        {
            //Cancel connection timeout if set up
            CancelTimeout();

            // Errors after opening also end here. HandleConnectionError closes the socket if it is
            // still open.
            HandleConnectionError(sessionWebsocketConnection, BaseIpConnectorMessage.FunctionSession, -1, message);
        }

        private void SessionWebsocketConnection_OnDispose(IWebSocketConnection connection)
        {
            Logger?.Debug("Session socket disposed");
        }

        private void SessionWebsocketConnection_OnClosed(int code, string reason)
        {
            // One-shot handler: removed first so it cannot run twice for the same socket.
            sessionWebsocketConnection.OnClosed -= SessionWebsocketConnection_OnClosed;

            //Cancel connection timeout if set up
            CancelTimeout();

            if (!shouldIgnoreSessionWebsocketOpeningErrors)
            {
                shouldIgnoreSessionWebsocketOpeningErrors = false;

                Logger?.Error("Unable to open session websocket");
                IpConnectorError?.Invoke(this, new IpConnectorMessageEventArgs(TargetDevice, BaseIpConnectorMessage.FunctionSession, "Unable to open websocket"));
            }
            else
            {
                Logger?.Debug("Session socket closed");
            }

            // SessionWebsocketIsOpen reports false from here on.
            sessionWebsocketConnection = null;
        }

        protected override BaseIpConnectorResponse GetResponseForWebsocketMessage(IWebSocketConnection websocket, string function, string message)
        {
            if (function == BaseIpConnectorMessage.FunctionSession)
            {
                Logger?.Info("RECEIVED " + function.ToUpperInvariant() + " " + message);

                var rpResponse = JsonConvert.DeserializeObject<SessionResponse>(message);

                if (rpResponse.IsSuccessful)
                {
                    int iPort = rpResponse.PeerAttachIpPort;

                    //Start the attach session, which will immediately close the session websocket
                    string attachAddress = BuildWebsocketUrl(TargetDevice.IpAddress, iPort, IsEncryptionRequired);
                    Attach(attachAddress);
                }

                return rpResponse;
            }
            else
            {
                return base.GetResponseForWebsocketMessage(websocket, function, message);
            }
        }

        protected override void HandleConnectionError(IWebSocketConnection websocket, string phase, int errorCode, string errorMessage)
        {
            // Only errors on the current session socket are handled here; any other socket goes to
            // the base handling.
            if (websocket == sessionWebsocketConnection)
            {
                IpConnectorError?.Invoke(this, new IpConnectorMessageEventArgs(TargetDevice, BaseIpConnectorMessage.FunctionSession, errorMessage));
                // An open socket is closed. Otherwise WebserverTerminated is raised here instead.
                if (websocket != null && websocket.IsOpen)
                {
                    websocket.Close();
                }
                else
                {
                    WebserverTerminated?.Invoke(this, new WebserverStatusEventArgs(TargetDevice, WebserverUrl, IsUserAuthenticationNeededOnWebserver));
                }
            }
            else
            {
                base.HandleConnectionError(websocket, phase, errorCode, errorMessage);
            }
        }

        /// <summary>
        /// Builds the websocket URL.
        /// </summary>
        /// <param name="ipAddress">The ip address.</param>
        /// <param name="port">The port.</param>
        /// <param name="encryptionRequired">if set to <c>true</c> [encryption required].</param>
        /// <returns></returns>
        private static string BuildWebsocketUrl(string ipAddress, int port, bool encryptionRequired = true)
        {
            string protocol = encryptionRequired ? "wss" : "ws";

            return string.Format("{0}://{1}:{2}/{3}", protocol, ipAddress, port, protocol);
        }

        /// <summary>
        /// <see cref="BaseIpConnectorConnection.BuildApiUrl"/>
        /// </summary>
        protected override string BuildApiUrl()
        {
            string protocol = IsEncryptionRequired ? "https" : "http";
            var port = IsEncryptionRequired ? 443 : 80;

            // Unlike BuildWebserverUrl, there is no path and no model suffix. The port is 443 with
            // encryption and 80 without.
            return $"{protocol}://{TargetDevice.IpAddress}:{port}";
        }
    }
}
