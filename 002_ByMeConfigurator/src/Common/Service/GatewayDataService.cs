/*
 * Sends the configurator's HTTPS requests to a gateway's REST API under /api/v1/. Each request
 * builds its own short-lived client that carries the caller's token as a "token" cookie and the
 * signed-in user's token as a Bearer header. For hosts other than one fixed production host,
 * certificates are checked through the injected certificate provider. Most calls react to a first
 * 401 by refreshing tokens and calling themselves once more with a retry flag set; other failures
 * become an ApiException holding the status name and the response body. Two polling helpers repeat
 * the firmware-status and plant-report reads at 3-second intervals while the device is
 * unavailable.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using LibIpConnector.Model;
using ByMeConfigurator.Common.Model;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http.Handlers;
using ByMeConfigurator.Common;
using System.Threading;

namespace ByMeConfigurator.Common.Service
{
    public class GatewayDataService : BaseDataService
    {
        /// <summary>
        /// Format string whose {0} takes the gateway host name; the result ends with a slash, so
        /// paths are appended directly.
        /// </summary>
        public const string BaseUrlTemplate = "https://{0}/api/v1/";

        /// <summary>
        /// Pause between firmware-status attempts; with the attempt limit of 10,
        /// TryGetFirmwareStatus waits 10 × 3 = 30 seconds in delays before it gives up.
        /// </summary>
        protected static readonly TimeSpan IntervalBetweenConnectionRetriesForFirmwareGetStatus = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Pause between plant-report attempts; the same 10 × 3 = 30 seconds of delay applies to
        /// TryGetPlantReport when every attempt returns BadRequest.
        /// </summary>
        protected static readonly TimeSpan IntervalBetweenConnectionRetriesForGetPlantReport = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Number of GetStatus attempts TryGetFirmwareStatus makes before it rethrows the last
        /// caught exception.
        /// </summary>
        protected const int MaxConnectionRetriesForFirmwareGetStatus = 10;

        /// <summary>
        /// Number of GetPlantReport attempts TryGetPlantReport makes before it gives up with a
        /// TimeoutException.
        /// </summary>
        protected const int MaxConnectionRetriesForGetPlantReport = 10;


        /// <summary>
        /// Provider handed to CertificateManager for every server certificate check made by this
        /// instance; it is fixed when the singleton is built.
        /// </summary>
        ICertificateProvider certificateProvider;
        /// <summary>
        /// Single shared instance. It is created by the first Instance call and then reused by
        /// every later call.
        /// </summary>
        private static GatewayDataService _instance;
        private static readonly object singletonLock = new object();

        /// <summary>
        /// Lazily creates the singleton under a lock, so two threads that arrive at the same time
        /// still get one object. Only the provider from the first call is kept; providers passed on
        /// later calls are ignored.
        /// </summary>
        public static GatewayDataService Instance(ICertificateProvider certProvider)
        {
            lock (singletonLock)
            {
                if (_instance == null)
                {
                    _instance = new GatewayDataService(certProvider);
                }
            }
            return _instance;
        }

        /// <summary>
        /// Private constructor, so instances can only come from Instance.
        /// </summary>
        GatewayDataService(ICertificateProvider certificateProvider)
        {
            this.certificateProvider = certificateProvider;
        }


        /// <summary>
        /// Builds a new client for one request; callers wrap it in using, and disposing the client
        /// also disposes the handler built here. The token argument is sent only as a cookie. The
        /// Authorization header always comes from AuthenticationManager.User.Token, so it picks up
        /// a refreshed token each time a new client is built. A null timeout falls back to the
        /// local default.
        /// </summary>
        HttpClient GetClient(string baseUrl, string token, int? timeoutSeconds = DefaultLocalRequestTimeoutInSeconds)
        {
            // The cookie is scoped to baseUrl. An invalid baseUrl therefore throws
            // UriFormatException here, before any request is sent.
            var cookieContainer = new CookieContainer();
            cookieContainer.Add(new Uri(baseUrl), new Cookie("token", token));
            // With automatic redirects off, a 3xx reply reaches the caller as a response. It
            // counts as non-success, so most callers turn it into an ApiException.
            var httpClientHandler = new HttpClientHandler
            {
                UseCookies = true,
                CookieContainer = cookieContainer,
                AllowAutoRedirect = false,
            };

            // Only hosts whose URL does not contain the fixed production host name get the custom
            // check. For that host, the default platform validation is applied.
            if (!baseUrl.Contains("prod.melveto.cloud")) {
                httpClientHandler.ServerCertificateCustomValidationCallback = VerifyCertificate;
            }

            // Example: a timeoutSeconds of 30 gives a 30-second request timeout, and null gives
            // DefaultLocalRequestTimeoutInSeconds.
            var client = new HttpClient(httpClientHandler)
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds ?? DefaultLocalRequestTimeoutInSeconds)
            };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AuthenticationManager.User.Token);
            return client;
        }

        /// <summary>
        /// Matches the handler's callback signature. The result depends only on the certificate and
        /// the stored provider; the chain and the policy errors are not consulted.
        /// </summary>
        public bool VerifyCertificate(HttpRequestMessage message, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return CertificateManager.VerifyCertificate(cert, certificateProvider);
        }

        /// <summary>
        /// PUTs a JSON custom-texts document with a fixed 30-second timeout. On the first 401 it
        /// refreshes tokens and sends the whole request again with the retry flag set. A second 401
        /// fails like any other error status.
        /// </summary>
        public async Task SetCustomTexts(BaseIpConnectorConnection connection, string customTexts, bool isAfterTokenRefreshRetry = false)
        {

            // The content is built before the try block and is sent once by this call. A retry
            // after token refresh builds its own content in the recursive call.
            HttpContent content = new StringContent(customTexts, Encoding.UTF8, ContentTypeJson);
            PCLLogger.Info($"PUT {CustomTextsImportUrl} {customTexts}");
            try
            {
                HttpResponseMessage response = null;
                // The URL comes from the connection's RootApiUrl rather than the base-class import
                // URL constant; that constant is only used in the log line above.
                using (var client = GetClient(connection.RootApiUrl, connection.CurrentToken, 30))
                {
                    var url = new Uri($"{connection.RootApiUrl}/api/v1/agx/services/customtexts/import");
                    response = await client.PutAsync(url, content);
                }
                PCLLogger.Info($"PUT agx/services/customtexts/import response: {response}");


                // The retry flag stops the recursion after one refresh. A second 401 falls through
                // to the else branch and throws ApiException("Unauthorized", body).
                if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
                {
                    await RefreshTokens();
                    await SetCustomTexts(connection, customTexts, true);
                }
                else
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                        PCLLogger.Error(exception);
                        throw exception;
                    }
                }
            }
            catch (Exception exception)
            {
                // ApiException passes through unchanged so callers can still read its status. Any
                // other failure, such as a timeout or a connection error, is wrapped in
                // DataServiceException and logged before it is thrown.
                if (exception is ApiException)
                {
                    throw exception;
                }
                else
                {
                    var e = new DataServiceException(exception);
                    PCLLogger.Error(e);
                    throw e;
                }

            }
        }

        /// <summary>
        /// GETs the gateway's custom texts as raw JSON and logs the full text. It uses the same
        /// one-time 401 refresh-and-retry scheme and the same exception wrapping as SetCustomTexts.
        /// </summary>
        public async Task<string> GetCustomTexts(BaseIpConnectorConnection connection, bool isAfterTokenRefreshRetry = false)
        {
            try{
                PCLLogger.Info($"GET {CustomTextsExportUrl}");
                HttpResponseMessage response = null;
                // The timeout depends on the connection: the local default for a local connection
                // and the remote default otherwise.
                using (var client = GetClient(connection.RootApiUrl, connection.CurrentToken, connection.IsLocal ? DefaultLocalRequestTimeoutInSeconds : DefaultRemoteRequestTimeoutInSeconds))
                {
                    var url = new Uri($"{connection.RootApiUrl}/api/v1/agx/services/customtexts/export");
                    response = await client.GetAsync(url);
                }
                PCLLogger.Info($"GET agx/services/customtexts/export response: {response}");

                if (response.IsSuccessStatusCode)
                {
                    var customTexts = await response.Content.ReadAsStringAsync();
                    PCLLogger.Info(customTexts);
                    return customTexts;
                }
                else
                {
                    // Only a 401 on the first attempt is retried. Any other non-success status, or
                    // a 401 on the retry, becomes an ApiException that carries the body text.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
                    {
                        await RefreshTokens();
                        return await GetCustomTexts(connection, true);
                    } else {
                        var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                        PCLLogger.Error(exception);
                        throw exception;
                    }
                }
            }
            catch (Exception exception)
            {
                if (exception is ApiException)
                {
                    throw exception;
                }
                else
                {
                    var e = new DataServiceException(exception);
                    PCLLogger.Error(e);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Downloads a plant database export and returns the file name and its bytes. It uses
        /// HttpWebRequest so that it can handle one redirect by hand. The name is null unless the
        /// server redirected, because it is taken from the Location header.
        /// </summary>
        internal async Task<(string,byte[])> GetBackup(string modelName, string baseAddress, string token, bool isAfterTokenRefreshRetry = false)
        {
            PCLLogger.Debug($"GatewayDataService.GetBackup({modelName})");
            PCLLogger.Info($"GET {modelName}/services/plantdb/export");
            string filename = null;

            // Reads and writes are unbuffered and redirects are off, so a 3xx reply is returned
            // here instead of being followed.
            var webRequest = (HttpWebRequest)WebRequest.Create(new Uri($"{baseAddress}/api/v1/{modelName}/services/plantdb/export"));
            webRequest.ProtocolVersion = HttpVersion.Version11;
            webRequest.Method = "GET";
            // Same credentials as GetClient: the caller's token as a cookie and the user's token
            // as Bearer.
            webRequest.Headers["Cookie"] = "token=" + token;
            webRequest.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {AuthenticationManager.User.Token}");
            webRequest.KeepAlive = true;
            webRequest.AllowReadStreamBuffering = false;
            webRequest.AllowWriteStreamBuffering = false;
            webRequest.AllowAutoRedirect = false;
            HttpWebResponse webResponse = null;

            try {
                webResponse = (HttpWebResponse)await webRequest.GetResponseAsync();
                PCLLogger.Info($"GET {modelName}/services/plantdb/export response: {webResponse}");
                // Any 3xx is followed exactly once. If the second reply is itself a redirect or
                // another non-200 status, the method returns an empty array further down.
                if ((int)webResponse.StatusCode >= 300 && (int)webResponse.StatusCode <= 399) {
                    var location = webResponse.Headers["Location"];
                    // The name is the last path segment of Location. Example:
                    // "/files/plant.tar.gz" gives "plant.tar.gz".
                    filename = System.IO.Path.GetFileName(location);
                    // A relative Location is resolved against the original request URI. The
                    // comparison covers scheme, host and port, ignoring case.
                    var redirectUri = new Uri(webRequest.RequestUri, location);
                    var isSameServer = Uri.Compare(redirectUri, webRequest.RequestUri, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
                    webRequest = (HttpWebRequest)WebRequest.Create(redirectUri);
                    webRequest.ProtocolVersion = HttpVersion.Version11;
                    webRequest.Method = "GET";
                    // Cookie and Bearer credentials are sent again only when the redirect stays on
                    // the same scheme, host and port. A target on another host is fetched without
                    // them.
                    if (isSameServer) {
                        webRequest.Headers["Cookie"] = "token=" + token;
                        webRequest.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {AuthenticationManager.User.Token}");
                    }
                    webRequest.KeepAlive = true;
                    webRequest.AllowReadStreamBuffering = false;
                    webRequest.AllowWriteStreamBuffering = false;
                    webRequest.AllowAutoRedirect = false;
                    // The first response is released before the second request so its connection
                    // can be reused.
                    webResponse.Dispose();
                    webResponse = (HttpWebResponse)await webRequest.GetResponseAsync();
                }
                else if (webResponse.StatusCode != HttpStatusCode.OK) {
                    var responseContent = string.Empty;
                    using (var responseStream = webResponse.GetResponseStream())
                    using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                    {
                        responseContent = reader.ReadToEnd();
                    }
                    throw new ApiException(webResponse.StatusCode.ToString(), responseContent);
                }

                // The whole body is copied into memory, so the returned array holds the complete
                // file. The 16384-byte buffer above is not used by the copy.
                if (webResponse.StatusCode == HttpStatusCode.OK) {
                    byte[] buffer = new byte[16384];
                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            await stream.CopyToAsync(ms);
                            byte[] fileContents =  ms.ToArray();
                            PCLLogger.Debug($"Downloaded backup file size: {fileContents.Length} bytes");
                            return (filename, fileContents);
                        }
                    }
                } else {
                    // Reached only after a redirect whose follow-up reply was not 200; the name
                    // from Location is still returned.
                    return (filename, new byte[0]);
                }
            }  catch (WebException ex) {
                // HttpWebRequest reports error statuses as WebException. A first 401 refreshes
                // tokens and repeats the whole download, including any redirect, with the retry
                // flag set.
                if (ex.Response is HttpWebResponse && (ex.Response as HttpWebResponse).StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry) {
                    PCLLogger.Error(ex);
                    await RefreshTokens();
                    return await GetBackup(modelName, baseAddress, token, true);
                } else if (ex.Response is HttpWebResponse) {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    var responseContent = string.Empty;
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        responseContent = reader.ReadToEnd();
                    }
                    if (!string.IsNullOrWhiteSpace(responseContent)) {
                        throw new ApiException(response.StatusCode.ToString(), responseContent);
                    } else {
                        throw ex;
                    }
                } else {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// POSTs a backup archive to the clone endpoint as a multipart form with the local default
        /// timeout. A first 401 refreshes tokens and re-sends the same bytes once.
        /// </summary>
        public async Task ClonePlantFromBackup(string baseAddress, string model, byte[] data, string token, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.ClonePlantFromBackup({baseAddress},{model},{data})");
            PCLLogger.Info($"POST /api/v1/{model}/services/plantdb/clone");
            PCLLogger.Debug($"Uploaded backup file size: {data.Length} bytes");

            HttpResponseMessage response = null;
            // Both the form and the part are disposed after the POST. The response is still
            // readable afterwards because it is owned separately.
            using (var form = new MultipartFormDataContent())
            using (HttpContent content = new ByteArrayContent(data, 0, data.Length))
            {
                content.Headers.Add("Content-Type", "application/gzip");
                // The server receives one form part named "Backup" with file name "Backup.tar.gz"
                // and a gzip content type, whatever the real source name was.
                form.Add(content, "Backup", "Backup.tar.gz");

                using (var client = GetClient(baseAddress, token, DefaultLocalRequestTimeoutInSeconds))
                {
                    response = await client.PostAsync(new Uri($"{baseAddress}/api/v1/{model}/services/plantdb/clone"), form);
                }
            }

            PCLLogger.Info($"POST /api/v1/{model}/services/plantdb/clone response: {response}");

            // Only the first 401 is retried. Any other failure status throws ApiException with the
            // response body, and so does a 401 on the retry.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();
                await ClonePlantFromBackup(baseAddress, model, data, token, true);  
            } else {
                if (!response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    throw new ApiException(response.StatusCode.ToString(), responseContent);
                }
                PCLLogger.Debug($"Uploaded backup file size: {data.Length} bytes");
            }
        }


        /// <summary>
        /// Same upload shape as ClonePlantFromBackup, but it POSTs to the model's plantdb/export
        /// path. A first 401 refreshes tokens and repeats the upload once.
        /// </summary>
        public async Task ImportBackup(string baseAddress, string model, byte[] data, string token, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.ImportBackup({baseAddress},{model},{data})");
            PCLLogger.Info($"POST /api/v1/{model}/services/plantdb/export");
            PCLLogger.Debug($"Uploaded backup file size: {data.Length} bytes");


            HttpResponseMessage response = null;
            using (var form = new MultipartFormDataContent())
            using (HttpContent content = new ByteArrayContent(data, 0, data.Length))
            {
                content.Headers.Add("Content-Type", "application/gzip");
                form.Add(content, "Backup", "Backup.tar.gz");

                using (var client = GetClient(baseAddress, token, DefaultLocalRequestTimeoutInSeconds))
                {
                    response = await client.PostAsync(new Uri($"{baseAddress}/api/v1/{model}/services/plantdb/export"), form);
                }
            }

            PCLLogger.Info($"POST /api/v1/{model}/services/plantdb/export response: {response}");

            // The retry flag limits the recursion to a single refresh; any other non-success
            // status throws ApiException with the body.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                await ImportBackup(baseAddress, model, data, token, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    throw new ApiException(response.StatusCode.ToString(), responseContent);
                }
                PCLLogger.Debug($"Uploaded backup file size: {data.Length} bytes");
            }

        }

        /// <summary>
        /// Uploads a file to the agx etprodb service with a 2000-second (about 33 minutes) timeout
        /// and an X-Language header. It returns a wrapper string built from the status code, the
        /// server body and the file name. A 422 becomes EtproImportException carrying that wrapper,
        /// and other errors become ApiException.
        /// </summary>
        public async Task<string> ImportEtproBackup(string baseAddress, string filename, byte[] data, string token, string languageCode, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.ImportBackup({baseAddress},{filename},{data})");
            PCLLogger.Info("POST /api/v1/agx/services/plantdb/export");
            PCLLogger.Debug($"Uploaded backup file size: {data.Length} bytes");

            HttpResponseMessage response = null;
            using (var form = new MultipartFormDataContent())
            using (HttpContent content = new ByteArrayContent(data, 0, data.Length))
            {
                content.Headers.Add("Content-Type", "application/octet-stream");
                // The header is set by hand rather than through ContentDispositionHeaderValue. The
                // loop below turns each UTF-8 byte of it into one char, so "é" in a file name
                // becomes the two chars U+00C3 U+00A9.
                string contentDisposition = $"form-data; name=\"file\"; filename=\"{filename}\"";
                var utf8EncodedContentDisposition = Encoding.UTF8.GetBytes(contentDisposition);
                contentDisposition = "";
                foreach (var caracter in utf8EncodedContentDisposition) {
                    contentDisposition += $"{(char)caracter}";
                }
                content.Headers.Add("Content-Disposition", contentDisposition );
                // Added without a part name because the Content-Disposition header set on the part
                // already names it "file".
                form.Add(content);

                using (var client = GetClient(baseAddress, token, 2000))
                {
                    // The language header is added to this client's defaults; the client is per
                    // call, so it never reaches other requests.
                    client.DefaultRequestHeaders.Add("X-Language", languageCode);
                    response = await client.PostAsync(new Uri($"{baseAddress}/api/v1/agx/services/etprodb"), form);
                }
            }

            PCLLogger.Info($"POST /api/v1/agx/services/plantdb/export response: {response}");

            string responseContent = null;
            // The body is decoded as UTF-8 and embedded unchanged. Example: status 200 with body
            // [] and file name a.db gives {detail: {"statusCode":200,"statuses":[], "id":"a.db"}}.
            if(response.Content != null)
            {
                var responseBytes = await response.Content.ReadAsByteArrayAsync();
                responseContent = System.Text.Encoding.UTF8.GetString(responseBytes, 0, responseBytes.Length);
                responseContent = "{detail: {\"statusCode\":" +  (int)response.StatusCode + ",\"statuses\":" +  responseContent + ", \"id\":\"" + filename + "\"}}";
            }

            if (!String.IsNullOrWhiteSpace(responseContent)) {
                PCLLogger.Info(responseContent);
            }

            // The body is read and wrapped before the 401 check, so a retried call logs two
            // wrappers. The value returned is the retry's.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                return await ImportEtproBackup(baseAddress, filename, data, token, languageCode, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    // 422 is the only status that turns the wrapped text into
                    // EtproImportException. Other errors read the raw body again for the
                    // ApiException.
                    if (response.StatusCode == HttpStatusCode.UnprocessableEntity) {
                        throw new EtproImportException(responseContent);
                    } else {
                        throw new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    }
                }
                PCLLogger.Debug($"Uploaded backup file size: {data.Length} bytes");
            }
            return responseContent;
        }

        /// <summary>
        /// Same setup as GetClient, but the handler chain passes through a ProgressMessageHandler
        /// that reports upload progress. The percentage is logged and, when given, passed to
        /// trackingCallBack.
        /// </summary>
        protected HttpClient GetProgressTrackingEnabledClient(string baseUrl, string token, double fileSize, int? timeoutSeconds = DefaultLocalRequestTimeoutInSeconds, Action<double> trackingCallBack = null)
        {
            var cookieContainer = new CookieContainer();
            cookieContainer.Add(new Uri(baseUrl), new Cookie("token", token));
            var httpClientHandler = new HttpClientHandler
            {
                UseCookies = true,
                CookieContainer = cookieContainer,
                AllowAutoRedirect = false
            };
            if (!baseUrl.Contains("prod.melveto.cloud")) {
                httpClientHandler.ServerCertificateCustomValidationCallback = VerifyCertificate;
            }
            // The progress handler wraps the HTTP handler, so send events cover the bytes actually
            // written to the connection.
            var progressHandler = new ProgressMessageHandler(httpClientHandler);

            progressHandler.HttpSendProgress += (sender, e) =>
            {
                // fileSize is only the fallback denominator. When the request reports a total
                // length, that total, which includes multipart headers and boundaries, is used
                // instead.
                double size = fileSize;
                double percentage;
                if (e.TotalBytes.HasValue)
                {
                    size = (double)e.TotalBytes;
                }
                // Example: 5,000,000 bytes sent out of a 20,000,000-byte total gives 25.
                percentage = (double)e.BytesTransferred / (double)size * 100;

                PCLLogger.Debug($"Uploaded {percentage:0.#} %");

                if (trackingCallBack != null)
                {
                    trackingCallBack.Invoke(percentage);
                }
            };
            
            // Disposing the client disposes the progress handler and the handler it wraps.
            var client = new HttpClient(progressHandler)
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds ?? DefaultLocalRequestTimeoutInSeconds)
            };

            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AuthenticationManager.User.Token);

            return client;
        }
     
        /// <summary>
        /// Uploads a firmware stream through HttpClient with progress events and a 2000-second
        /// timeout. Tokens are refreshed before the first attempt. A 401 triggers one inline retry
        /// with a fresh Bearer header, and every other failure status throws ApiException with the
        /// body.
        /// </summary>
        public async Task UploadFirmware(string baseAddress, string fileName, long size, string model, Stream data, string token, string type, bool isAnMtsAppUpdate, bool useChunked = false, Action<double> trackingCallBack = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            PCLLogger.Debug($"GatewayDataService.UploadFirmware({baseAddress},{fileName},{model},{data},{type},{isAnMtsAppUpdate}, {useChunked})");

            //must refresh token in case user has worked long offline and has reconnected just before this method is called
            await RefreshTokens();

            HttpResponseMessage response = null;

            // The path is "upgrade" when isAnMtsAppUpdate is set or the model starts with "mts" in
            // any case, and "update" otherwise. Example: model "agx" gives
            // /api/v1/agx/services/update/offline.
            string postMethod = $"/api/v1/{model}/services/" + ((isAnMtsAppUpdate || model.StartsWith("mts",StringComparison.CurrentCultureIgnoreCase)) ? "upgrade" : "update") + "/offline";
            var postUri = new Uri( $"{baseAddress}{postMethod}" );

            PCLLogger.Info($"POST {postMethod}");

            // The stream is wrapped, not copied. The part and form are disposed with the using
            // block, which also ends the use of data here.
            using (var form = new MultipartFormDataContent())
            using (HttpContent content = new StreamContent(data))
            using (var client = GetProgressTrackingEnabledClient(baseAddress, token, size, 2000, trackingCallBack))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/" + type);
                // The part is named "file" and carries the caller's file name; its media type is
                // "application/" plus type, for example application/zip.
                content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { FileName = fileName, Name = "file" };
                form.Add(content);
                // Chunked transfer is switched on only around each POST and reset to false
                // afterwards.
                client.DefaultRequestHeaders.TransferEncodingChunked = useChunked;
                response = await client.PostAsync(postUri, form, cancellationToken);
                client.DefaultRequestHeaders.TransferEncodingChunked = false;
                PCLLogger.Info($"POST {postMethod} response: {response}");
                // The cancellation checks around the refresh stop the retry if the caller
                // cancelled while the first POST was answered with 401.
                if (response.StatusCode == HttpStatusCode.Unauthorized )
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await RefreshTokens();
                    cancellationToken.ThrowIfCancellationRequested();
                    //retry
                    PCLLogger.Info($"POST {postMethod}");
                    // The default header was set from the token in effect when the client was
                    // built, so it is replaced with the refreshed token before the second POST.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AuthenticationManager.User.Token);
                    client.DefaultRequestHeaders.TransferEncodingChunked = useChunked;
                    response = await client.PostAsync(postUri, form,  cancellationToken);
                    client.DefaultRequestHeaders.TransferEncodingChunked = false;
                    PCLLogger.Info($"POST {postMethod} response: {response}");
                    if (!response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        throw new ApiException(response.StatusCode.ToString(), responseContent);
                    }
                }
                else if (!response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    throw new ApiException(response.StatusCode.ToString(), responseContent);
                }
            }
        }

        /// <summary>
        /// Sends the same firmware upload as UploadFirmware but writes the multipart body by hand
        /// through HttpWebRequest in 200,000-byte blocks. This gives exact control of length,
        /// chunking and progress. There is no token-refresh retry; every failure ends as
        /// ApiException("400", message).
        /// </summary>
        public async Task UploadFirmwareAsync(string baseAddress, string filename, long size, string model, Stream data, string token, string type, bool isAnMtsAppUpdate, bool useChunked = false, Action<double> trackingCallBack = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            PCLLogger.Debug($"GatewayDataService.UploadFirmwareAsync({baseAddress},{filename},{size},{model},{data},{type},{isAnMtsAppUpdate}, {useChunked})");

            //must refresh token in case user has worked long offline and has reconnected just before this method is called
            await RefreshTokens();

            string postMethod = $"/api/v1/{model}/services/" + ((isAnMtsAppUpdate || model.StartsWith("mts",StringComparison.CurrentCultureIgnoreCase)) ? "upgrade" : "update") + "/offline";
            var postUri = new Uri( $"{baseAddress}{postMethod}" );
            PCLLogger.Info($"POST {postMethod}");

            // Create the File Parameter
            var boundary = $"---------------------------{DateTime.Now.Ticks.ToString("x")}";
            // The boundary is 27 dashes followed by the current tick count in hex, so two uploads
            // in different ticks use different boundaries. Each delimiter is written with a
            // leading CRLF.
            var boundarybytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
            var trailer = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            var headertemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
            var header = string.Format(headertemplate, "file", filename, "application/"+type);
            var headerbytes = Encoding.UTF8.GetBytes(header);
            
            cancellationToken.ThrowIfCancellationRequested();
            
            try 
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(postUri);
                // HTTP/1.0 is requested, and the request stream is not buffered, so the body goes
                // straight to the connection as it is written.
                webRequest.ProtocolVersion = HttpVersion.Version10;
                webRequest.ContentType = "multipart/form-data; boundary=" + boundary;
                webRequest.Method = "POST";
                webRequest.Headers["Cookie"] = "token=" + token;
                webRequest.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {AuthenticationManager.User.Token}");
                webRequest.KeepAlive = true;
                webRequest.AllowReadStreamBuffering = false;
                webRequest.AllowWriteStreamBuffering = false;

                // The declared length adds the opening delimiter, the part header, the file size
                // and the closing delimiter. If size differs from the bytes the stream actually
                // yields, the request length no longer matches.
                var length = boundarybytes.Length + size + headerbytes.Length + trailer.Length;

                // In chunked mode no Content-Length is set. Otherwise the computed length is
                // declared before the request stream is opened.
                if (useChunked) {
                    webRequest.SendChunked = true;
                    webRequest.Expect = "Continue=100";
                } else {
                    webRequest.ContentLength = length;
                }

                cancellationToken.ThrowIfCancellationRequested();
                
                var requerstStream = await webRequest.GetRequestStreamAsync();
                await requerstStream.WriteAsync(boundarybytes, 0, boundarybytes.Length, cancellationToken);
                await requerstStream.WriteAsync(headerbytes, 0, headerbytes.Length, cancellationToken);

                // Each read moves at most 200,000 bytes, and each block written raises one
                // progress report.
                byte[] buffer = new byte[200000];
                int currentIndex = 0;
              
                int read;
                while((read = await data.ReadAsync(buffer,0, buffer.Length, cancellationToken)) > 0)
                {
                    await requerstStream.WriteAsync(buffer, 0, read, cancellationToken);
                    currentIndex += read;
                    // The percentage counts only file bytes against the full body length, so it
                    // stays just below 100. Example: size 1,000,000 with 300 bytes of framing ends
                    // the loop at about 99.97, and 100 is reported after the trailer.
                    double percentage = (double)currentIndex / (double)length * 100;
                    PCLLogger.Debug($"Uploaded {percentage:0.#} %");
                    if (trackingCallBack != null)
                    {
                        trackingCallBack.Invoke(percentage);
                    }
                }
                // The closing delimiter ends with two dashes, which marks the end of the multipart
                // body.
                await requerstStream.WriteAsync(trailer, 0, trailer.Length, cancellationToken);
                await requerstStream.FlushAsync();
                // Closing the stream ends the request body before the response is awaited.
                requerstStream.Close();
                
                cancellationToken.ThrowIfCancellationRequested();
                // The final 100 is sent only after the whole body has been written and flushed.
                if (trackingCallBack != null)
                {
                    trackingCallBack.Invoke(100);
                }

                // The response and reader are disposed once read. A non-2xx status arrives as a
                // WebException and ends up as ApiException("400").
                using var response = await webRequest.GetResponseAsync();
                var httpResponse = response as HttpWebResponse;
                using var reader = new System.IO.StreamReader(httpResponse.GetResponseStream());
                var content = reader.ReadToEnd();
                PCLLogger.Info($"POST {postMethod} response: {(!String.IsNullOrWhiteSpace(content) ? content : httpResponse.StatusDescription)}");
            }
            catch (Exception ex)
            {
                // Every exception in the try, including the OperationCanceledException from the
                // cancellation checks, is replaced by an ApiException with status text "400" and
                // the original message.
                throw new ApiException("400", ex.Message);
            }
        }

        /// <summary>
        /// Polls the firmware status while the gateway restarts. An ApiException, a network error or
        /// a timeout triggers a retry; other errors propagate at once. After 10 failures the last
        /// of them is rethrown.
        /// </summary>
        public static async Task<FirmwareUpdateStatus> TryGetFirmwareStatus(string apiAddress, string model, string token, ICertificateProvider certificateProvider)
        {
            // Holds the most recent retryable failure. It is always set by the time the loop ends,
            // because each pass either returns or records an exception.
            Exception exception = null;
            int retry = 0;
            // The delay runs after every failed attempt, including the tenth, so a device that
            // never answers costs ten requests plus 30 seconds of waiting.
            while (retry < MaxConnectionRetriesForFirmwareGetStatus)
            {
                try
                {
                    // Uses the singleton; the provider argument only matters if no instance exists
                    // yet.
                    var result = await Instance(certificateProvider).GetStatus(apiAddress, model, token);
                    return result;
                }
                catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is TaskCanceledException)
                {
                    exception = ex;
                    PCLLogger.Debug($"TryGetFirmwareStatus: device not available (yet): {exception.Message}");
                }

                PCLLogger.Debug($"TryGetFirmwareStatus: waiting delay... {retry+1}/{MaxConnectionRetriesForFirmwareGetStatus}");
                await Task.Delay(IntervalBetweenConnectionRetriesForFirmwareGetStatus);
                PCLLogger.Debug($"TryGetFirmwareStatus: trying device availability: {retry+1}/{MaxConnectionRetriesForFirmwareGetStatus}");
                retry++;
            }

            throw exception;
        }

        /// <summary>
        /// Reads the model's update state. A first 401 refreshes tokens and repeats the read once;
        /// any other failure status throws ApiException, which the polling loop treats as
        /// retryable.
        /// </summary>
        async Task<FirmwareUpdateStatus> GetStatus(string baseAddress, string model, string token, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.GetStatus({baseAddress})");
            PCLLogger.Info($"GET {model}/services/update");

            HttpResponseMessage response = null;
            // Uses the local default timeout, since no timeout is passed to GetClient.
            using (var client = GetClient(baseAddress, token))
            {
                response = await client.GetAsync(new Uri($"{baseAddress}/api/v1/{model}/services/update"));
            }
            PCLLogger.Info($"GET {model}/services/update response: {response}");

            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                return await GetStatus(baseAddress, model, token, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }

                var content = await response.Content.ReadAsStringAsync();

                // The body must be a JSON object with a string field named "state".
                var result = JObject.Parse(content);

                FirmwareUpdateStatus status;
                // The parse is case-sensitive and its result is ignored. A state name the enum
                // does not contain yields the enum's default value instead of an error.
                Enum.TryParse(result["state"].Value<string>(), out status);
                return status;
            }
        }

        /// <summary>
        /// Tells the gateway to confirm a pending firmware update by PUTting {"update":"confirm"}
        /// to the model's update service. A first 401 is retried once after a token refresh.
        /// </summary>
        internal async Task ConfirmPendingFirmwareUpdate(string baseAddress, string model, string token, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.ConfirmPendingFirmwareUpdate({baseAddress})");
            PCLLogger.Info($"PUT /{model}/services/update");

            HttpResponseMessage response = null;
            using (var client = GetClient(baseAddress, token))
            {
                // The explicit content type replaces the StringContent default of text/plain with
                // the JSON type.
                var content = new StringContent(JsonConvert.SerializeObject( new { update = "confirm"} ) );
                content.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeJson);
                response = await client.PutAsync(new Uri($"{baseAddress}/api/v1/{model}/services/update"), content);
            }
            PCLLogger.Info($"PUT /{model}/services/update response: {response}");

            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                await ConfirmPendingFirmwareUpdate(baseAddress, model, token, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }
            }
        }

        /// <summary>
        /// Same request as ConfirmPendingFirmwareUpdate, but the body {"update":"update"} asks the
        /// gateway to apply the pending update instead.
        /// </summary>
        internal async Task ApplyPendingFirmwareUpdate(string baseAddress, string model, string token, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.ApplyPendingFirmwareUpdate({baseAddress})");
            PCLLogger.Info($"PUT /{model}/services/update");

            HttpResponseMessage response = null;
            using (var client = GetClient(baseAddress, token))
            {
                var content = new StringContent(JsonConvert.SerializeObject( new { update = "update"} ) );
                content.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeJson);
                response = await client.PutAsync(new Uri($"{baseAddress}/api/v1/{model}/services/update"), content);
            }
            PCLLogger.Info($"PUT /{model}/services/update response: {response}");

            // Only the first 401 leads to a refresh and a retry; other failures throw ApiException
            // with the body.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                await ApplyPendingFirmwareUpdate(baseAddress, model, token, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }
            }
        }

        /// <summary>
        /// Fetches the agx logic module description in the given language and returns the raw body
        /// without parsing it. A first 401 is retried once.
        /// </summary>
        public async Task<string> GetDesc(string baseAddress, string token, string languageCode, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.GetDesc({baseAddress})");
            PCLLogger.Info("GET agx/services/logicmodule/desc");

            HttpResponseMessage response = null;
            using (var client = GetClient(baseAddress, token))
            {   
                var url = new Uri($"{baseAddress}/api/v1/agx/services/logicmodule/desc");
                // The header goes on this per-call client, so the language applies only to this
                // request.
                client.DefaultRequestHeaders.Add("X-Language", languageCode);
                response = await client.GetAsync(url);
            }
            PCLLogger.Info($"GET agx/services/logicmodule/desc response: {response}");

            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                return await GetDesc(baseAddress, token, languageCode, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }

                var content = await response.Content.ReadAsStringAsync();
                
                return content;
            }
        }

        /// <summary>
        /// Same pattern as GetDesc for the logic module dptx resource; the body is returned as
        /// text.
        /// </summary>
        public async Task<string> GetDptx(string baseAddress, string token, string languageCode, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.GetDptx({baseAddress})");
            PCLLogger.Info("GET agx/services/logicmodule/dptx");

            HttpResponseMessage response = null;
            using (var client = GetClient(baseAddress, token))
            {   
                var url = new Uri($"{baseAddress}/api/v1/agx/services/logicmodule/dptx");
                client.DefaultRequestHeaders.Add("X-Language", languageCode);
                response = await client.GetAsync(url);
            }
            PCLLogger.Info($"GET agx/services/logicmodule/dptx response: {response}");

            // A 401 on the first attempt refreshes tokens and repeats the call with the retry flag
            // set; later failures throw ApiException.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                return await GetDptx(baseAddress, token, languageCode, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }

                var content = await response.Content.ReadAsStringAsync();
                
                return content;
            }
        }

        /// <summary>
        /// Reads the agx application list in the given language and deserializes it from JSON. A
        /// first 401 is retried once after a token refresh.
        /// </summary>
        public async Task<IEnumerable<AgApplication>> GetApplications(string baseAddress, string token, string languageCode, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.GetApplications({baseAddress})");
            PCLLogger.Info("GET /api/v1/agx/applications");

            HttpResponseMessage response = null;
            using (var client = GetClient(baseAddress, token))
            {   
                var url = new Uri($"{baseAddress}/api/v1/agx/applications");
                client.DefaultRequestHeaders.Add("X-Language", languageCode);
                response = await client.GetAsync(url);
            }
            PCLLogger.Info($"GET agx/services/logicmodule/desc response: {response}");

            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                return await GetApplications(baseAddress, token, languageCode, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }

                var strApplications = await response.Content.ReadAsStringAsync();
                
                // Expects a JSON array. A body of null yields a null result, and malformed JSON
                // throws from the deserializer rather than as ApiException.
                return JsonConvert.DeserializeObject<IEnumerable<AgApplication>>(strApplications);
            }
        }

        /// <summary>
        /// Reads the list of logical programs in the given language and deserializes it. Failures
        /// and the 401 retry behave as in GetApplications.
        /// </summary>
        public async Task<IEnumerable<LogicalProgram>> GetLogicalProgramsList(string baseAddress, string token, string languageCode, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.GetLogicalProgramsList({baseAddress})");
            PCLLogger.Info("GET /api/v1/agx/services/logicalprograms/getlpplist");

            HttpResponseMessage response = null;
            using (var client = GetClient(baseAddress, token))
            {   
                // This request URL has a trailing slash that the logged path does not show.
                var url = new Uri($"{baseAddress}/api/v1/agx/services/logicalprograms/getlpplist/");
                client.DefaultRequestHeaders.Add("X-Language", languageCode);
                response = await client.GetAsync(url);
            }
            PCLLogger.Info($"GET agx/services/logicmodule/desc response: {response}");

            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                return await GetLogicalProgramsList(baseAddress, token, languageCode, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }

                var strLogicalPrograms = await response.Content.ReadAsStringAsync();
                
                // The result is deserialized as a whole, so a body that is not a JSON array of
                // programs throws here.
                return JsonConvert.DeserializeObject<IEnumerable<LogicalProgram>>(strLogicalPrograms);
            }
        }

        /// <summary>
        /// Deletes the logical program identified by source and id. It returns nothing on success,
        /// retries once after a first 401, and throws ApiException for any other failure.
        /// </summary>
        public async Task DeleteConfiguration(string baseAddress, string source, int id, string token, bool isAfterTokenRefreshRetry = false)
        {
            PCLLogger.Debug($"GatewayDataService.DeleteConfiguration({baseAddress},{source},{id})");
            PCLLogger.Info($"DELETE /api/v1/agx/services/logicalprograms/getlpp/{source}/{id}");

            HttpResponseMessage response = null;
            using (var client = GetClient(baseAddress, token))
            {
                response = await client.DeleteAsync(new Uri($"{baseAddress}/api/v1/agx/services/logicalprograms/getlpp/{source}/{id}"));
            }
            PCLLogger.Info($"DELETE /api/v1/agx/services/logicalprograms/getlpp/{source}/{id} response: " + response);

            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();
                await DeleteConfiguration(baseAddress, source, id, token, true);
            } else {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }
            }
        }

        /// <summary>
        /// Uploads a gzip configuration archive as the multipart part "LUMconfiguration" to the
        /// logical-programs import endpoint. A first 401 refreshes tokens and repeats the upload
        /// once.
        /// </summary>
        public async Task ImportConfiguration(string baseAddress, byte[] data, string token, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.ImportConfiguration()");
            PCLLogger.Info($"POST /api/v1/agx/services/logicalprograms/import");

            HttpResponseMessage response = null;
            using (var client = GetClient(baseAddress, token))
            {   
                // Program source and id are fixed at "LME" and "1" on every import, whatever the
                // archive contains.
                client.DefaultRequestHeaders.Add("X-LogicalProgramSource", "LME");
                client.DefaultRequestHeaders.Add("X-LogicalProgramId", "1");

                using (var form = new MultipartFormDataContent())
                using (HttpContent content = new ByteArrayContent(data, 0, data.Length))
                {
                    content.Headers.Add("Content-Type", "application/gzip");
                    // The part's file name is always "LUMconfiguration.tar.gz", with the gzip
                    // content type set on the part above.
                    form.Add(content, "LUMconfiguration", "LUMconfiguration.tar.gz");
                    response = await client.PostAsync(new Uri($"{baseAddress}/api/v1/agx/services/logicalprograms/import"), form);
                    PCLLogger.Info($"POST /api/v1/agx/services/logicalprograms/import response: {response}");
                }
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                await ImportConfiguration(baseAddress, data, token, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }
            }

        }

        /// <summary>
        /// Marks the logical program named by the path segment and id as active by PUTting
        /// {"status":"ACTIVE"}. A first 401 is retried once.
        /// </summary>
        internal async Task SetLogicalProgramStatus(string baseAddress, string logicalProgram, int id, string token, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.SetLogicalProgramStatus({baseAddress}{logicalProgram},{id})");
            PCLLogger.Info($"PUT /agx/services/logicalprograms/getlpp/{logicalProgram}/{id}");

            HttpResponseMessage response = null;
            using (var client = GetClient(baseAddress, token))
            {
                // No content type is set, so the StringContent default of text/plain is sent with
                // the JSON text.
                var content = new StringContent(JsonConvert.SerializeObject( new { status = "ACTIVE" } ));
                response = await client.PutAsync(new Uri($"{baseAddress}/api/v1/agx/services/logicalprograms/getlpp/{logicalProgram}/{id}"), content);
                PCLLogger.Info($"PUT /agx/services/logicalprograms/getlpp/{logicalProgram}/{id} response: " + response);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                await SetLogicalProgramStatus(baseAddress, logicalProgram, id, token, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }
            }
        }


        /// <summary>
        /// Downloads a text resource from a full URL, stores it under filename in the temp folder
        /// and returns that file's path. Any failure, including a non-success status, is logged and
        /// returns null instead of throwing.
        /// </summary>
        public async Task<string> DownloadToFile(string url, string token, string filename)
        {
            PCLLogger.Debug($"GatewayDataService.DownloadToFile({url})");
            PCLLogger.Info($"GET {url}");

            CookieContainer cookies = new CookieContainer();
            cookies.Add(new Uri(url), new Cookie("token", token));
            HttpClientHandler handler = new HttpClientHandler { UseCookies = true, CookieContainer = cookies, AllowAutoRedirect = false };
            // The full URL serves as the base URL, so the cookie scope and the certificate check
            // both follow the URL's own host.
            using (var client = GetClient(url, token))
            {
                try
                {
                    // GetStringAsync throws on a non-success status, so errors land in the catch
                    // below.
                    var content = await client.GetStringAsync(url);
                    
                    // Only the first 30 characters are logged. Example: a 10-character body is
                    // logged whole, followed by "...".
                    PCLLogger.Info($"GET {url} response: " + content.Substring(0, Math.Min(30, content.Length)) + "...");

                    // Existing temp files are cleared before the new one is saved into the default
                    // temp folder.
                    await FileRepository.Instance.DeleteTempFilesAsync();
                    await FileRepository.Instance.SaveAsync(FileRepository.DefaultTempFilesFolderName, filename, content);

                    var filepath = await FileRepository.GetFilePath(filename,FileRepository.DefaultTempFilesFolderName);
                    return filepath;
                }
                catch (Exception exception)
                {
                    PCLLogger.Error($"Error trying to download log at url {url} with exception:");
                    PCLLogger.Error(exception);
                    return null;
                }
            }

        }

        /// <summary>
        /// Polls the plant report. BadRequest is treated as "device not ready" and retried after 3
        /// seconds, up to 10 times. Any other ApiException is rethrown at once, and exceptions of
        /// other types are never caught here.
        /// </summary>
        public async Task<AgInfo> TryGetPlantReport(string baseAddress, string token, string language)
        {
            ApiException exception = null;
            int retry = 0;
            // Every pass either returns, rethrows, or records a BadRequest and waits, so the loop
            // ends only after 10 BadRequest replies.
            while (retry < MaxConnectionRetriesForGetPlantReport)
            {
                try
                {
                    var result = await Instance(certificateProvider).GetPlantReport(baseAddress, token, language);
                    return result; 
                }
                catch (ApiException ex)
                {
                    exception = ex;
                    PCLLogger.Debug($"TryGetPlantReport: device not available (yet): {exception.Message}");
                }

                // The check runs only after a caught ApiException, because a successful pass has
                // already returned.
                if (exception != null) {
                    // ApiException holds the status name as text, so BadRequest is compared as the
                    // string "BadRequest".
                    if (exception.StatusCode != HttpStatusCode.BadRequest.ToString()) {
                        throw exception;
                    }
                }

                PCLLogger.Debug($"TryGetPlantReport: waiting delay... {retry+1}/{MaxConnectionRetriesForGetPlantReport}");
                await Task.Delay(IntervalBetweenConnectionRetriesForGetPlantReport);
                PCLLogger.Debug($"TryGetPlantReport: trying device availability: {retry+1}/{MaxConnectionRetriesForGetPlantReport}");
                retry++;
            }

            // After 10 BadRequest replies, the last server message is raised as a
            // TimeoutException.
            throw new TimeoutException(exception.Message);
        }

        /// <summary>
        /// Fetches the plant report in the given language and deserializes it into AgInfo. A first
        /// 401 is retried once after a token refresh; any other failure throws ApiException, which
        /// TryGetPlantReport inspects for BadRequest.
        /// </summary>
        private async Task<AgInfo> GetPlantReport(string baseAddress, string token, string language, bool isAfterTokenRefreshRetry=false)
        {
            PCLLogger.Debug($"GatewayDataService.GetPlantReport({baseAddress})");
            PCLLogger.Info("GET agx/services/plantreport");

            HttpResponseMessage response = null;
            
            using (var client = GetClient(baseAddress, token))
            {   
                // The language header is added to this per-call client, so it applies to this
                // request only.
                client.DefaultRequestHeaders.Add("X-Language", language);
                response = await client.GetAsync(new Uri($"{baseAddress}/api/v1/agx/services/plantreport"));
            }
            PCLLogger.Info($"GET agx/services/plantreport response: {response}");

            if (response.StatusCode == HttpStatusCode.Unauthorized && !isAfterTokenRefreshRetry)
            {
                await RefreshTokens();   
                return await GetPlantReport(baseAddress, token, language, true);
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    var exception = new ApiException(response.StatusCode.ToString(), await response.Content.ReadAsStringAsync());
                    throw exception;
                }

                var content = await response.Content.ReadAsStringAsync();
                // The whole report body is logged before it is parsed.
                PCLLogger.Info($"{content}");

                // A body that does not match AgInfo throws from the deserializer instead of as
                // ApiException, so TryGetPlantReport does not retry it.
                var agInfo = JsonConvert.DeserializeObject<AgInfo>(content);

                return agInfo;
            }
        }

    }
}
