/*
 * Wraps a failed HTTP call, either as the response itself or as another exception. When the
 * wrapped exception is already a DataServiceException, its response is carried over. The helpers
 * classify failures: a missing response or a server error, and an unauthorized status or inner
 * exception.
 */
using System;
using System.Net.Http;

namespace ByMeConfigurator.Common.Service
{
    public class DataServiceException : Exception
    {
        public HttpResponseMessage Response { get; private set; }

        public DataServiceException(HttpResponseMessage response)
        {
            Response = response;
        }

        public DataServiceException(Exception e) : base("Inner exception", e)
        {
            Response = e is DataServiceException exception ? exception.Response : null;
        }

        public override string Message => Response == null ? InnerException.Message : Response.ReasonPhrase;

        public bool ShouldBeTreatedAsFailure()
        {
            // A status from 500 up to 599 counts as a failure, and so does having no response at
            // all. A 404, for example, does not.
            return Response == null || (Response.StatusCode >= System.Net.HttpStatusCode.InternalServerError && Response.StatusCode < System.Net.HttpStatusCode.InternalServerError + 100);
        }

        public bool IsUnauthorizedException()
        {
            return (Response != null && Response.StatusCode == System.Net.HttpStatusCode.Unauthorized) ||
                (InnerException != null && InnerException as UnauthorizedException != null);
        }
    }
}
