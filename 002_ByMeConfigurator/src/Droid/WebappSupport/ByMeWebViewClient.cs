/*
 * Reports WebView page loads and errors to subscribers through the LoadFinished and Error events,
 * logging each one, and decides TLS errors itself. For untrusted, host-mismatched and other
 * unlisted SSL errors, CertificateManager checks the server certificate against the application's
 * certificate provider and the load proceeds if it passes. Expired and not-yet-valid certificates
 * are always refused.
 */
using Android.Net.Http;
using Android.Webkit;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.Service;
using Javax.Net.Ssl;

namespace ByMeConfigurator.Droid.WebappSupport
{
    public class ByMeWebViewClient : WebViewClient
    {
        /// <summary>
        /// The message carries the URL for LoadFinished, and an error code, HTTP status or SSL
        /// error text for Error.
        /// </summary>
        public delegate void WebViewClientEventHandler(WebView sender, string message);

        public event WebViewClientEventHandler LoadFinished;
        public event WebViewClientEventHandler Error;

        public override void OnReceivedClientCertRequest(WebView view, ClientCertRequest request)
        {
            PCLLogger.Debug("Webview: OnReceivedClientCertRequest");
        }

        public override void OnPageFinished(WebView view, string url)
        {
            PCLLogger.Debug("Webview: OnPageFinished");
            LoadFinished?.Invoke(view, url);
        }

        /// <summary>
        /// Error receives the ClientError name as its message.
        /// </summary>
        public override void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl)
        {
            PCLLogger.Error($"Webview: OnReceivedError {errorCode} loading {failingUrl}: {description}");
            Error?.Invoke(view, errorCode.ToString());
        }

        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            //eg. ERR_CACHE_MISS seems harmless so not treating as an error.also other requests might not lead to an error when cache is missed.
            if (error.Description.Contains("ERR_CACHE_MISS")) return;
            PCLLogger.Error($"Webview: OnReceivedError loading {request.Url}: {error.Description}");
            Error?.Invoke(view, error.ErrorCode.ToString());
        }

        /// <summary>
        /// HTTP error statuses from any resource, not only the main page, raise Error with the
        /// status code as text, so a 404 gives "404".
        /// </summary>
        public override void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
        {
            PCLLogger.Error($"Webview: OnReceivedHttpError loading {request.Url}: {errorResponse.StatusCode} {errorResponse.ReasonPhrase}");
            Error?.Invoke(view, errorResponse.StatusCode.ToString());
        }

        public override void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm)
        {
            PCLLogger.Debug("Webview: OnReceivedHttpAuthRequest");
        }

        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error)
        {
            PCLLogger.Debug("Webview: OnReceivedSslError");

            string errorResult = "SSL Certificate error.";

            // Each branch either calls Proceed and returns, or falls through to the shared Cancel
            // below. A failed manual check for Untrusted still logs its "Trying to proceed" text,
            // then cancels.
            switch (error.PrimaryError)
            {
                case SslErrorType.Untrusted:
                    errorResult = "The certificate authority is not trusted. Trying to proceed with manual validation";
                    if (CertificateManager.VerifyCertificate(CustomServerCertificateTrustManager.ConvertFromSslCertificate(error.Certificate), ByMeApplication.GetInstance(view.Context)))
                    {
                        PCLLogger.Debug(errorResult);
                        handler.Proceed();
                        return;
                    }
                    else
                        break;
                case SslErrorType.Idmismatch:
                    errorResult = "The certificate Hostname mismatch. Trying to proceed with manual validation";
                    if (CertificateManager.VerifyCertificate(CustomServerCertificateTrustManager.ConvertFromSslCertificate(error.Certificate), ByMeApplication.GetInstance(view.Context)))
                    {
                        PCLLogger.Debug(errorResult);
                        handler.Proceed();
                        return;
                    }
                    else
                        break;
                // No manual check here: expired or not-yet-valid certificates cancel whatever the
                // certificate provider holds.
                case SslErrorType.Expired:
                    errorResult = "The certificate has expired.";
                    break;
                case SslErrorType.Notyetvalid:
                    errorResult = "The certificate is not yet valid.";
                    break;
                default:
                    if (CertificateManager.VerifyCertificate(CustomServerCertificateTrustManager.ConvertFromSslCertificate(error.Certificate), ByMeApplication.GetInstance(view.Context)))
                    {
                        PCLLogger.Debug("The certificate seems valid, proceed!");
                        handler.Proceed();
                        return;
                    }
                    break;
            }
            // Cancel stops the load, and Error receives the SslError's ToString text.
            PCLLogger.Debug(errorResult);
            handler.Cancel();
            Error?.Invoke(view, error.ToString());
        }
    }
}
