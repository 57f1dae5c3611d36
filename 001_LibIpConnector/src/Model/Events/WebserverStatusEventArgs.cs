using System;

namespace LibIpConnector.Model.Events
{
    /// <summary>
    /// Event arguments about webserver status events
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class WebserverStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the webserver URL.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Gets the targeted device.
        /// </summary>
        public BaseIpConnectorDevice Device { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this webserver request requires an user authentication.
        /// </summary>
        public bool NeedsUserAuthentication { get; private set; }

        /// <summary>
        /// Gets the attach token.
        /// </summary>
        public string AttachToken { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the attach socket of the IP Connector has closed unexpectedly.
        /// </summary>
        public bool IsUnexpected { get; internal set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="WebserverStatusEventArgs"/> class.
        /// </summary>
        /// <param name="device">The targeted device.</param>
        /// <param name="url">The webserver URL.</param>
        /// <param name="needsUserAuthentication">if set to <c>true</c> [needs user authentication].</param>
        internal WebserverStatusEventArgs(BaseIpConnectorDevice device, string url, bool needsUserAuthentication = false)
        {
            // AttachToken and IsUnexpected are not constructor arguments. The code raising the
            // event fills them in afterwards through their internal setters.
            Device = device;
            Url = url;
            // Local connections pass false and VCloud connections pass true, through
            // IsUserAuthenticationNeededOnWebserver.
            NeedsUserAuthentication = needsUserAuthentication;
        }
    }
}
