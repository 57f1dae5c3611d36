// Stand-in for Android.Webkit: a web view without renderer or JavaScript engine that fetches the page it loads (calling its client's callbacks), keeps its JavaScript interfaces, and records the scripts run on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Android.Content;
using Android.Net.Http;
using Android.OS;
using Android.Views;

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    public class WebSettings : Java.Lang.Object
    {
        internal WebSettings() { }
        public bool JavaScriptEnabled { get; set; }
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IDownloadListener
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
        bool IsForMainFrame { get; }
    }

    public enum ClientError
    {
        Unknown = -1,
        HostLookup = -2,
        Connect = -6,
        Timeout = -8,
        FailedSslHandshake = -11,
        BadUrl = -12,
    }

    public class WebResourceError : Java.Lang.Object
    {
        internal WebResourceError(ClientError errorCode, string description)
        {
            ErrorCode = errorCode;
            Description = description;
        }

        public ClientError ErrorCode { get; }
        public string Description { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        internal WebResourceResponse(int statusCode, string reasonPhrase)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }

        public int StatusCode { get; }
        public string ReasonPhrase { get; }
    }

    public class HttpAuthHandler : Java.Lang.Object
    {
        internal HttpAuthHandler() { }
    }

    public class ClientCertRequest : Java.Lang.Object
    {
        internal ClientCertRequest() { }
    }

    public class SslErrorHandler : Java.Lang.Object
    {
        readonly TaskCompletionSource<bool> decision = new TaskCompletionSource<bool>();
        internal SslErrorHandler() { }
        internal Task<bool> Decision => decision.Task;
        public void Proceed() => decision.TrySetResult(true);
        public void Cancel() => decision.TrySetResult(false);
    }

    public class JsResult : Java.Lang.Object
    {
        // The page's script waits for this: true for OK, false for cancel.
        internal readonly TaskCompletionSource<bool> Answer = new TaskCompletionSource<bool>();
        internal JsResult() { }
        public void Confirm() => Answer.TrySetResult(true);
        public void Cancel() => Answer.TrySetResult(false);
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView view, string url) { }

        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }

        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            if (request.IsForMainFrame)
            {
                OnReceivedError(view, error.ErrorCode, error.Description, request.Url.ToString());
            }
        }

        public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }

        public virtual void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm) { }

        public virtual void OnReceivedClientCertRequest(WebView view, ClientCertRequest request) { }

        public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error) => handler.Cancel();
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnJsAlert(WebView view, string url, string message, JsResult result) => false;

        public virtual bool OnJsConfirm(WebView view, string url, string message, JsResult result) => false;
    }

    public sealed class CookieManager : Java.Lang.Object
    {
        CookieManager() { }

        public static CookieManager Instance { get; } = new CookieManager();

        internal CookieContainer Cookies { get; private set; } = new CookieContainer();

        public void RemoveAllCookie() => Cookies = new CookieContainer();
    }

    public class WebView : View
    {
        sealed class Request : Java.Lang.Object, IWebResourceRequest
        {
            public Request(string url) { Url = Android.Net.Uri.Parse(url); }
            public Android.Net.Uri Url { get; }
            public bool IsForMainFrame => true;
        }

        WebViewClient client = new WebViewClient();
        int load;

        public WebView(Context context) : base(context) { }

        internal readonly Dictionary<string, Java.Lang.Object> JavascriptInterfaces = new Dictionary<string, Java.Lang.Object>();

        public WebSettings Settings { get; } = new WebSettings();

        public string Url { get; private set; }

        internal int InitialScale { get; private set; }

        internal WebChromeClient ChromeClient { get; private set; }

        internal IDownloadListener DownloadListener { get; private set; }

        public void SetWebChromeClient(WebChromeClient client) => ChromeClient = client;

        public void SetWebViewClient(WebViewClient client) => this.client = client ?? new WebViewClient();

        public void SetDownloadListener(IDownloadListener listener) => DownloadListener = listener;

        public void AddJavascriptInterface(Java.Lang.Object obj, string name) => JavascriptInterfaces[name] = obj;

        public void SetInitialScale(int scaleInPercent) => InitialScale = scaleInPercent;

        /// <summary>
        /// Nothing is cleared in this stub, unlike Android, which clears the view's resource cache,
        /// and its disk files too when the argument is true.
        /// </summary>
        public void ClearCache(bool includeDiskFiles) { }

        /// <summary>
        /// The result callback is never called in this stub, and the script is passed to the device
        /// host instead of being run, unlike Android, which runs the script in the page and gives
        /// its result to the callback.
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback) => Android.App.DeviceHost.EvaluateJavascript(this, script);

        public void LoadUrl(string url) => LoadUrl(url, new Dictionary<string, string>());

        // Fetches the page on a worker thread; the client hears of certificate problems (and decides), HTTP and network errors, and the end of the load, on the UI thread.
        public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders)
        {
            Url = url;
            int current = ++load;
            // For a scheme other than http or https, no content is loaded in this stub and only
            // the page-finished callback runs. Android would load the page for such schemes.
            var scheme = Android.Net.Uri.Parse(url).Scheme;
            if (scheme != "http" && scheme != "https")
            {
                Post(() => client.OnPageFinished(this, url));
                return;
            }
            var headers = additionalHttpHeaders?.ToList() ?? new List<KeyValuePair<string, string>>();
            Task.Run(async () =>
            {
                var handler = new HttpClientHandler { CookieContainer = CookieManager.Instance.Cookies };
                handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => errors == SslPolicyErrors.None || AskAboutCertificate(url, certificate, chain, errors);
                using (var http = new HttpClient(handler))
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    foreach (var header in headers)
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    try
                    {
                        using (var response = await http.SendAsync(request))
                        {
                            if ((int)response.StatusCode >= 400)
                            {
                                OnUiThread(current, () => client.OnReceivedHttpError(this, new Request(url), new WebResourceResponse((int)response.StatusCode, response.ReasonPhrase)));
                            }
                        }
                    }
                    catch (HttpRequestException e)
                    {
                        var code = e.InnerException is System.Security.Authentication.AuthenticationException ? ClientError.FailedSslHandshake : e.InnerException is System.Net.Sockets.SocketException ? ClientError.Connect : ClientError.Unknown;
                        OnUiThread(current, () => client.OnReceivedError(this, new Request(url), new WebResourceError(code, "net::" + e.Message)));
                    }
                    catch (TaskCanceledException)
                    {
                        OnUiThread(current, () => client.OnReceivedError(this, new Request(url), new WebResourceError(ClientError.Timeout, "net::ERR_TIMED_OUT")));
                    }
                }
                OnUiThread(current, () => client.OnPageFinished(this, url));
            });
        }

        bool AskAboutCertificate(string url, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // The primary error is the most severe one: untrusted, then host mismatch, then the dates.
            var now = DateTime.Now;
            bool untrusted = (errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0 && (chain == null || chain.ChainStatus.Any(s => s.Status != X509ChainStatusFlags.NotTimeValid));
            var type = untrusted ? SslErrorType.Untrusted
                : (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 ? SslErrorType.Idmismatch
                : certificate.NotBefore > now ? SslErrorType.Notyetvalid
                : certificate.NotAfter < now ? SslErrorType.Expired
                : SslErrorType.Untrusted;
            var handler = new SslErrorHandler();
            var error = new SslError(type, new SslCertificate(X509CertificateLoader.LoadCertificate(certificate.RawData)), url);
            Post(() => client.OnReceivedSslError(this, handler, error));
            return handler.Decision.Wait(TimeSpan.FromMinutes(1)) && handler.Decision.Result;
        }

        void OnUiThread(int loadNumber, Action action) => Post(() =>
        {
            if (loadNumber == load)
            {
                action();
            }
        });
    }
}
