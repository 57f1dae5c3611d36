/*
 * Android implementation of the connection availability check. It polls a URL over
 * HttpsURLConnection until the server answers 200 or 401, the retry count from the base class runs
 * out, or the token is cancelled. Each attempt builds the URL through
 * PrepareAuthenticatedUrlIfNeeded, sends the user's bearer token and the given attach token as
 * request headers, and closes the connection in a finally block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;

using Android.Webkit;
using Javax.Net.Ssl;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using ByMeConfigurator.Common.Model;
using Java.Interop;

using Java.Security;
using Java.Security.Cert;
using ByMeConfigurator.Common;
using System.Net;

namespace  ByMeConfigurator.Common.Service
{
    public class ByMeHelper : BaseByMeHelper
    {
        public ByMeHelper(IRepositorySource repositorySource) : base(repositorySource)
        {
        }

        /// <summary>
        /// Host name verifier that returns true for every host and session; a new instance is set
        /// on each connection the polling loop opens.
        /// </summary>
        internal class BypassHostnameVerifier : Java.Lang.Object, IHostnameVerifier
        {
            #region IHostnameVerifier impl
            public bool Verify(string hostname, ISSLSession session)
            {
                return true;
            }
            #endregion
        }

        public async override Task<bool> TryConnectionAvailability(string url, bool userAuthenticationNeeded, string attachToken, CancellationToken cancellationToken, Func<X509Certificate2, bool> verifyCertificateMethod)
        {
            int retry = 0;
            while (retry < MaxConnectionRetries)
            {
                // The cancellation checks and the delay sit outside the try, so an
                // OperationCanceledException leaves the loop instead of being logged as a failed
                // attempt.
                cancellationToken.ThrowIfCancellationRequested();

                PCLLogger.Debug("Waiting delay... " + (retry + 1) + "/" + MaxConnectionRetries);

                // The delay comes before every attempt, including the first. With, say, 5 retries
                // and a 2-second interval, the last attempt starts about 10 seconds after the
                // call.
                await Task.Delay(IntervalBetweenConnectionRetries, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                PCLLogger.Debug("Trying connection availability: " + (retry + 1) + "/" + MaxConnectionRetries);
                Javax.Net.Ssl.HttpsURLConnection connection = null;
                try
                {
                    var finalUrl = await PrepareAuthenticatedUrlIfNeeded(url, userAuthenticationNeeded);
                    PCLLogger.Debug(" * " + finalUrl);

                    Java.Net.URL u = new Java.Net.URL(finalUrl);
                    connection = (Javax.Net.Ssl.HttpsURLConnection)u.OpenConnection(); 
                    connection.InstanceFollowRedirects = true;
                    connection.RequestMethod = "GET"; // default
                    connection.HostnameVerifier = new BypassHostnameVerifier();
                    connection.AllowUserInteraction = false;
                    connection.AddRequestProperty("Authorization", "Bearer " + AuthenticationManager.User.Token);
                    connection.AddRequestProperty("Token", attachToken);

                    connection.Connect();
                    // Only 401 stops polling early with false. Any other non-200 code is logged
                    // together with the response body and falls through to the next attempt.
                    if ((int)connection.ResponseCode == 200)
                    {
                        PCLLogger.Debug("OK, now proceed!");
                        return true;
                    }
                    else if ((int)connection.ResponseCode == 401)
                    {
                        PCLLogger.Debug("Unauthorized");
                        return false;
                    }
                    else
                    {
                        var responseMessage = connection.ResponseCode.ToString();
                        if (connection.InputStream != null)
                            using (var sr = new StreamReader(connection.InputStream))
                            {
                                responseMessage += " " + sr.ReadToEnd();
                            }
                        PCLLogger.Debug("Not available (yet): " + responseMessage);
                    }
                }
                catch (Exception e)
                {
                    // An error while building the URL, connecting or reading the response uses up
                    // one attempt instead of ending the loop.
                    PCLLogger.Debug("Not available (yet): " + e.Message);
                }
                finally
                {
                    connection?.Disconnect();
                }
                connection = null;
                retry++;
            }
            // Reached only after MaxConnectionRetries attempts that returned neither 200 nor 401.
            return false;
        }
    }
}
