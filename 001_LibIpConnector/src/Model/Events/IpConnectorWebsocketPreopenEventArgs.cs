using System;

namespace LibIpConnector.Model.Events
{
    /// <summary>
    /// Event arguments for the websockets preopen event
    /// </summary>
    /// <seealso cref="LibIpConnector.Model.Events.BaseIpConnectorEventArgs" />
    public class IpConnectorWebsocketPreopenEventArgs : BaseIpConnectorEventArgs
    {
        /// <summary>
        /// Gets the websocket URL, which may be modified if required.
        /// </summary>
        public string WebsocketAddress { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the connection require encryption.
        /// </summary>
        public bool IsEncryptionRequired { get; private set; }

        /// <summary>
        /// Gets the on event handled action that may be called when the external library has handled the preopening event.
        /// </summary>
        /// <value>
        /// On event handled action.
        /// </value>
        public Action<bool> OnEventHandledAction { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IpConnectorWebsocketPreopenEventArgs"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="function">The function.</param>
        /// <param name="websocketAddress">The websocket address.</param>
        /// <param name="encryptionRequired">if set to <c>true</c> [encryption required].</param>
        /// <param name="onEventHandledAction">The on event handled action.</param>
        internal IpConnectorWebsocketPreopenEventArgs(BaseIpConnectorDevice device, string function, string websocketAddress, bool encryptionRequired, Action<bool> onEventHandledAction) : base(device, function)
        {
            WebsocketAddress = websocketAddress;
            IsEncryptionRequired = encryptionRequired;
            // The session socket opens only when the handler invokes this with true. False raises
            // an "SSL error" IpConnectorError, and never invoking it leaves the connection
            // unopened. Each call with true opens another socket.
            OnEventHandledAction = onEventHandledAction;
        }
    }
}
