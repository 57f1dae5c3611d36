/*
 * Exception types for failed service calls. ApiException turns a status code and response body
 * into an error key and debug text: it reads the "error" and "debugError" fields of a JSON body
 * and falls back to the status code or the raw body. EtproImportException only carries a response
 * string.
 */
using System;

using Newtonsoft.Json.Linq;

namespace ByMeConfigurator.Common.Service
{
    public class ApiException : Exception
    {
        public ApiException(string statusCode, string response)
        {
            StatusCode = statusCode;
            try
            {
                JObject detail = JObject.Parse(response);
                if (detail.ContainsKey("error"))
                {
                    ErrorKey = detail["error"].Value<string>();
                }
                else
                {
                    // With status "404" and body "{}", ErrorKey becomes "Error: 404" and
                    // DebugError becomes "{}".
                    ErrorKey = "Error: " + statusCode;
                }
                if (detail.ContainsKey("debugError"))
                {
                    DebugError = detail["debugError"].Value<string>();
                }
                else
                {
                    DebugError = response;
                }
            }
            catch (Exception ex)
            {
                // If the body is not valid JSON, only ErrorKey is set and DebugError stays null.
                // The parse failure is logged rather than thrown.
                ErrorKey = "Error: " + statusCode;
                PCLLogger.Error("Error parsing server error response - " + response);
                PCLLogger.Error(ex);
            }
        }

        public string ErrorKey { get; }
        public string DebugError { get; }
        public String StatusCode { get; }
    }

    public class EtproImportException : Exception
    {
        public string Response { get; private set; }

        public EtproImportException(string response)
        {
            Response = response;
        }
    }
}
