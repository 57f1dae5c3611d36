/*
 * Signals a system function or element missing from the discovery cache.
 */
using System;

namespace LibIpConnector.Model
{
    public class UnsupportedSFException : Exception
    {
        public UnsupportedSFException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
