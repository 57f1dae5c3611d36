using System;

namespace LibIpConnector.Model.Events
{
    /// <summary>
    /// Base event arguments for Ip Connector connection events
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public abstract class BaseIpConnectorEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the concerned device.
        /// </summary>
        public BaseIpConnectorDevice Device { get; private set; }

        /// <summary>
        /// Gets the function name.
        /// </summary>
        public string Function { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseIpConnectorEventArgs"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="function">The function.</param>
        internal BaseIpConnectorEventArgs(BaseIpConnectorDevice device, string function)
        {
            // The constructor is internal, so only this library creates these arguments. Device
            // and Function cannot change after construction.
            Device = device;
            Function = function;
        }
    }
}
