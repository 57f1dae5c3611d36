/*
 * Declares logging at five severities, each message flagged as private or not, plus exception
 * overloads for error and fatal and a query for whether private logging is enabled.
 */
using System;

namespace LibIpConnector.Model
{
    /// <summary>
    /// The Logger.
    /// </summary>
    public interface ILogger
    {
        bool IsPrivateLoggingEnabled();

        void Debug(string message, bool isPrivate = false);

        void Info(String message, bool isPrivate = false);

        void Warn(String message, bool isPrivate = false);

        void Error(string message, bool isPrivate = false);

        void Error(Exception e, bool isPrivate = false);

        void Fatal(string message, bool isPrivate = false);

        void Fatal(Exception e, bool isPrivate = false);
    }
}
