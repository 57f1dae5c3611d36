/*
 * Connects to a device through a cloud server: it opens the attach websocket directly from the
 * server base URL, device UID and authentication token, with no session request first. If that
 * socket closes with code 1008 and a refresh callback was given, it asks the callback once for a
 * device with a fresh token and reopens. Otherwise, or once that retry is used, it raises
 * WebserverTerminated. Any attach response resets the retry count. Webserver and API URLs are
 * built from the same server URL, UID and protocol.
 */
using LibIpConnector.Messages;
using LibIpConnector.Messages.Responses;
using Websockets;
using System;
using System.Threading.Tasks;
using LibIpConnector.Model.Events;

namespace LibIpConnector.Model
{
    /// <summary>
    /// Store references to Websocket and Webserver required to communicate with a VCloud device
    /// </summary>
    public class VCloudIpConnectorConnection : BaseIpConnectorConnection
    {
        /// <summary>
        /// <see cref="BaseIpConnectorConnection.IsLocal"/>
        /// </summary>
        public override bool IsLocal
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// <see cref="BaseIpConnectorConnection.IsUserAuthenticationNeededOnWebserver"/>
        /// </summary>
        protected override bool IsUserAuthenticationNeededOnWebserver
        {
            get
            {
                // Passed into every WebserverStatusEventArgs this connection raises, marking cloud
                // webserver pages as needing user login.
                return true;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VCloudIpConnectorConnection"/> class.
        /// </summary>
        /// <param name="user">The IP Connector user.</param>
        /// <param name="sourceDevice">The source device.</param>
        /// <param name="targetDevice">The target device.</param>
        /// <param name="logger">An optional logger</param>
        /// <param name="RefreshAuthTokenCallback">This async callback will be called if the connection to the device is refused by the server, giving the possibility to refresh the authentification token and reuse it on connection retry.</param>
        public VCloudIpConnectorConnection(IpConnectorUser user, IClientApplicationInfo sourceDevice, VCloudIpConnectorDevice targetDevice, ILogger logger, Func<string, Task<VCloudIpConnectorDevice>> RefreshAuthTokenCallback)
            : base(user, sourceDevice, targetDevice, logger)
        {
            // May be null, in which case a 1008 close ends the connection without a refresh
            // attempt.
            this.RefreshAuthTokenCallback = RefreshAuthTokenCallback;
        }

        /// <summary>
        /// Placeholders are the server base URL, the device UID and the authentication token, in
        /// that order.
        /// </summary>
        private const string WebsocketUrlTemplate = "wss://{0}/wssmqtt/deviceproxy?duid={1}&access_token={2}";
        private const string WebserverUrlTemplate = "https://{0}/ngvcloud/proxyvpnauth/vimaruser/{1}/{2}";
        private Func<string, Task<VCloudIpConnectorDevice>> RefreshAuthTokenCallback;

        /// <summary>
        /// <see cref="BaseIpConnectorConnection.DoOpenConnection"/>
        /// </summary>
        protected override void DoOpenConnection()
        {
            // After a token refresh TargetDevice is the device the callback returned, so a reopen
            // uses its new token.
            VCloudIpConnectorDevice targetDevice = (VCloudIpConnectorDevice)TargetDevice;
            string attachAddress = string.Format(WebsocketUrlTemplate, targetDevice.VCloudServerBaseUrl, TargetDevice.DeviceUID, targetDevice.AuthenticationToken);

            Attach(attachAddress);
        }
        /// <summary>
        /// With a limit of 1, a second consecutive 1008 close, arriving before any attach response
        /// resets the count, ends the connection.
        /// </summary>
        private const int MAX_NUMBER_OF_REFRESH_TOKEN_RETRIES = 1;
        private int numberOfRefreshTokenRetries = 0;

        /// <summary>
        /// <see cref="BaseIpConnectorConnection.WebsocketConnection_OnClosed(int, string)"/>
        /// </summary>
        protected override async void WebsocketConnection_OnClosed(int code, string reason)
        {
            //Cancel connection timeout if set up
            CancelTimeout();

            // Read before any state is cleared, so the termination event reports the URL in use
            // when the socket closed.
            string lastWebserverUrl = WebserverUrl;

            AttachCompleted = false;
            SFDiscoveryCompleted = false;

            // Handlers are detached so the dead socket raises nothing more here; the null check
            // covers a close arriving after the field was cleared.
            if (websocketConnection != null)
            {
                websocketConnection.OnClosed -= WebsocketConnection_OnClosed;
                websocketConnection.OnMessage -= WebsocketConnection_OnMessage;
                websocketConnection.OnError -= WebsocketConnection_OnError;
                websocketConnection = null;
            }

            WebserverStatusEventArgs websocketStatusArgs = new WebserverStatusEventArgs(TargetDevice, lastWebserverUrl, IsUserAuthenticationNeededOnWebserver);
            // A close counts as unexpected unless this connection asked for it.
            websocketStatusArgs.IsUnexpected = this.websocketCloseRequested == false;

            if (websocketStatusArgs.IsUnexpected)
            {
                Logger?.Error(string.Format("Attach socket closed UNEXPECTEDLY: {0} - {1}", code, reason));
            }
            else
            {
                Logger?.Info("Attach socket closed!");
            }

            // Cleared so the next socket's close is judged on its own.
            websocketCloseRequested = false;

            // Example: first 1008 close, count 0 < 1, so it refreshes and the count becomes 1; a
            // second 1008 close finds 1 < 1 false, logs the limit, resets to 0 and terminates.
            if (code == BaseIpConnectorResponse.ReturnCodeWebsocketClosedPolicyViolationError && RefreshAuthTokenCallback != null && numberOfRefreshTokenRetries < MAX_NUMBER_OF_REFRESH_TOKEN_RETRIES)
            {
                numberOfRefreshTokenRetries++;
                Logger?.Debug(string.Format("Connection refused. Trying to refresh token. Attempt {0} of {1}", numberOfRefreshTokenRetries, MAX_NUMBER_OF_REFRESH_TOKEN_RETRIES));

                // A failing refresh ends the connection as a null device does.
                VCloudIpConnectorDevice vCloudIpConnectorDevice = null;
                try
                {
                    // The handler is async void, so this await hands control back to the socket's
                    // event caller; callback exceptions are caught and logged, leaving the device
                    // null.
                    vCloudIpConnectorDevice = await RefreshAuthTokenCallback(TargetDevice.DeviceUID);
                }
                catch (Exception e)
                {
                    Logger?.Error(e);
                }
                // Assigned even when null, so a failed refresh also clears the target device.
                TargetDevice = vCloudIpConnectorDevice;
                if (TargetDevice != null)
                {
                    DoOpenConnection();
                }
                else if (WebserverTerminated != null)
                {
                    WebserverTerminated(this, websocketStatusArgs);
                }
            }
            else
            {
                if (code == BaseIpConnectorResponse.ReturnCodeWebsocketClosedPolicyViolationError)
                {
                    Logger?.Error(string.Format("Websocket closed: reached max number of token refresh retries ({0}). Connection aborted.", MAX_NUMBER_OF_REFRESH_TOKEN_RETRIES));
                }
                // Reset so a later connection gets its own refresh attempt.
                numberOfRefreshTokenRetries = 0;
                WebserverTerminated?.Invoke(this, websocketStatusArgs);
            }
        }

        /// <summary>
        /// <see cref="BaseIpConnectorConnection.GetResponseForWebsocketMessage(IWebSocketConnection, string, string)"/> 
        /// </summary>
        protected override BaseIpConnectorResponse GetResponseForWebsocketMessage(IWebSocketConnection websocket, string function, string message)
        {
            // The count is reset before the message is parsed, so an attach response carrying an
            // error code also resets it.
            if (!string.IsNullOrWhiteSpace(function) && function == BaseIpConnectorMessage.FunctionAttach)
            {
                // if a successful response is received for attach function, reset the counter
                this.numberOfRefreshTokenRetries = 0;
            }
            return base.GetResponseForWebsocketMessage(websocket, function, message);
        }

        /// <summary>
        ///<see cref="BaseIpConnectorConnection.BuildWebserverUrl"/>
        /// </summary>
        protected override string BuildWebserverUrl()
        {
            VCloudIpConnectorDevice targetDevice = (VCloudIpConnectorDevice)TargetDevice;
            string protocol = IsEncryptionRequired ? "https" : "http";
            string webserverUrl = string.Format(WebserverUrlTemplate, targetDevice.VCloudServerBaseUrl, TargetDevice.DeviceUID, protocol);
            // A "vgip" model in any letter case gets "/vgip" appended, e.g.
            // .../vimaruser/u/https/vgip.
            if (base.TargetDevice.Model.ToLowerInvariant() == "vgip")
            {
                webserverUrl += "/vgip";
            }
            return webserverUrl;
        }

        /// <summary>
        /// <see cref="BaseIpConnectorConnection.BuildApiUrl"/>
        /// </summary>
        protected override string BuildApiUrl()
        {
            var vCloudIpConnectorDevice = (VCloudIpConnectorDevice)TargetDevice;
            var protocol = IsEncryptionRequired ? "https" : "http";

            return protocol + "://" + vCloudIpConnectorDevice.VCloudServerBaseUrl + "/ngvcloud/proxyvpn/" + TargetDevice.DeviceUID + "/" + protocol;
        }
    }
}
