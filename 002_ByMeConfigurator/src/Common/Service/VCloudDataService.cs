using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Auth;

namespace ByMeConfigurator.Common.Service
{
    public class VCloudDataService : BaseDataService
    {
        private static string _deviceAUID = null;

        private HttpClient HttpClientInstance { get; set; }

        // Needed to be sent with each request to allow assistance team to understand context
        public static String DeviceAUID
        {
            get
            {
                return _deviceAUID;
            }

            set
            {
                _deviceAUID = value;
            }
        }

        public event EventHandler<Boolean> OfflineModeChanged;
        bool _offlineMode = false;

        public bool OfflineMode
        {
            get { return _offlineMode; }
            set
            {
                _offlineMode = value;
                PCLLogger.Debug("Offline mode is " + (value ? "ENABLED" : "disabled"));
                OfflineModeChanged?.Invoke(this, value);
            }
        }

        public const String DefaultBaseUrl = "prod.melveto.cloud";
        public static readonly String BaseUrl = Environment.GetEnvironmentVariable("BYME_CLOUD_HOST") is string host && host.Length > 0 ? host : DefaultBaseUrl;
        const String BaseUrlTemplate = "https://{0}/ngvcloud/";
        const String InstallerDomainUrl = "inst/";
        const string PushTokenUrl = "inst/pushtoken";
        const String DevicesUrl = "inst/devices";
        const String ThirdPartyClientUrl = "inst/thirdpartyclient";
        const String DeviceUrl = "device";
        const String AssociationsUrl = "inst/associations";
        const String PlantsUrl = "inst/plants";
        const String PlantsAssociationUrl = "inst/plants/association";
        const String NationsUrl = "inst/nations";
        const String ProductsUrl = "inst/plants/registration/products";

        // Singleton object
        static object singletonLock = new object();

        // Singleton instance
        static VCloudDataService _instance;

        TimeSpan SmallTimeoutForOfflineModeCheck = TimeSpan.FromSeconds(10);

        public static VCloudDataService Instance
        {
            get
            {
                lock (singletonLock)
                {
                    if (_instance == null)
                    {
                        _instance = new VCloudDataService();
                    }
                }

                return _instance;
            }
        }

        VCloudDataService()
        {
            var httpClientHandler = new HttpClientHandler();

            HttpClientInstance = new HttpClient(httpClientHandler);
            HttpClientInstance.BaseAddress = new Uri(String.Format(BaseUrlTemplate, BaseUrl));
            HttpClientInstance.Timeout = TimeSpan.FromSeconds(DefaultRemoteRequestTimeoutInSeconds);
            SetAuthorizationHeaders(AuthenticationManager.User);

            if (!String.IsNullOrWhiteSpace(DeviceAUID))
            {
                HttpClientInstance.DefaultRequestHeaders.UserAgent.ParseAdd(DeviceAUID);
            }
        }
        #region AUTHENTICATION

        internal void Login()
        {
            SetAuthorizationHeaders(AuthenticationManager.User);
        }

        internal void Logout()
        {
            SetAuthorizationHeaders((string)null);
        }

        internal void SetAuthorizationHeaders(ApplicationUser user)
        {
            if (user == null)
            {
                HttpClientInstance.DefaultRequestHeaders.Authorization = null;
                return;
            }

            HttpClientInstance.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", user.Token);
        }

        internal void SetAuthorizationHeaders(String authToken)
        {
            if (String.IsNullOrWhiteSpace(authToken))
            {
                HttpClientInstance.DefaultRequestHeaders.Authorization = null;
                return;
            }

            HttpClientInstance.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", authToken);
        }

        internal void SetAuthorizationHeaders(ApplicationUser user, HttpClient client)
        {
            if (client == null)
                return;

            if (user == null)
            {
                client.DefaultRequestHeaders.Authorization = null;
                return;
            }

            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", user.Token);
        }

        public async Task<bool> CheckIfExpiredAndRefreshToken(bool checkExpireTimeBeforeRefresh)
        {
            if (!checkExpireTimeBeforeRefresh || AuthenticationManager.User.IsTokenExpired)
            {
                return await RefreshTokens();
            }
            else
            {
                SetAuthorizationHeaders(AuthenticationManager.User.Token);
                return true;
            }
        }

        protected override async Task<bool> RefreshTokens()
        {
            PCLLogger.Info("VCloudDataService.RefreshTokens()");

            bool isPlatformAvailable = await AuthenticationManager.IsPlatformAvailable();
            if (!isPlatformAvailable)
            {
                PCLLogger.Info("VCloudDataService.RefreshTokens: platform unavailable, refresh skipped");
                return false;
            }
            OAuth2Authenticator authenticator = AuthenticationManager.CreateAuthenticator();

            authenticator.Completed += (sender, e) =>
            {
                if (AuthenticationManager.User != null)
                {
                    if (e.IsAuthenticated)
                    {
                        AuthenticationManager.UpdateAccount(e.Account);
                    }
                }
            };

            try
            {
                ApplicationUser user = AuthenticationManager.User;
                if (user != null)
                {
                    String refreshToken = user.RefreshToken;
                    RefreshedTokenInfo refreshedToken = await authenticator.RequestRefreshTokenAsync(refreshToken);
                    if (refreshedToken.IsValid)
                    {
                        PCLLogger.Info("VCloudDataService.RefreshTokens completed, new token expires in " + refreshedToken.ExpireTimeSeconds.ToString() + " sec");
                        SetAuthorizationHeaders(refreshedToken.RefreshedToken);
                        return true;
                    }
                    else
                    {
                        PCLLogger.Error("Request completed successfully but refreshed token is invalid!");
                    }
                }

                var ex = new UnauthorizedException();
                throw ex;
            }
            catch (Exception ex)
            {
                PCLLogger.Error(ex);
                if (ex.InnerException is AuthException)
                {
                    var ex2 = new UnauthorizedException();
                    PCLLogger.Error(ex2);
                    throw ex2;
                }
            }

            return false;
        }

        #endregion

        #region PushAPIs

        public Task SendPushToken(BaseApplicationInfo application) {

            return _SendPushToken(application);
        }
        private async Task _SendPushToken(BaseApplicationInfo application, bool isAfterTokenRefreshRetry = false) {

            // We can't contact the server while in offline mode
            if (OfflineMode) {
                throw new DataServiceException(new OfflineModeException());
            }

            String serializedApplicationInfo = JsonConvert.SerializeObject(application);

            PCLLogger.Info(String.Format("POST {0} {1}", PushTokenUrl, serializedApplicationInfo));

            HttpContent content = new StringContent(serializedApplicationInfo, Encoding.UTF8, ContentTypeJson);

            try {

                HttpResponseMessage response = await HttpClientInstance.PostAsync(PushTokenUrl, content);

                PCLLogger.Info("POST inst/pushtoken response: " + response.ToString());

                if (!response.IsSuccessStatusCode) {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false) {
                        await RefreshTokens();
                        await _SendPushToken(application, true);
                        return;
                    }
                    else {
                        var ex = new DataServiceException(response);
                        PCLLogger.Error(ex);
                        throw ex;
                    }
                }
            }
            catch (Exception ex) {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task RemovePushToken(BaseApplicationInfo application) {

            return _RemovePushToken(application);
        }
        private async Task _RemovePushToken(BaseApplicationInfo application, bool isAfterTokenRefreshRetry = false) {

            // We can't contact the server while in offline mode
            if (OfflineMode) {
                throw new DataServiceException(new OfflineModeException());
            }

            String url = String.Format("{0}/{1}", PushTokenUrl, application.DeviceUID);

            PCLLogger.Info(String.Format("DELETE {0}", url));

            try {

                HttpResponseMessage response = await HttpClientInstance.DeleteAsync(url);

                PCLLogger.Info("DELETE " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode) {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false) {
                        await RefreshTokens();
                        await _RemovePushToken(application, true);
                        return;
                    }
                    else {
                        var ex = new DataServiceException(response);
                        PCLLogger.Error(ex);
                        throw ex;
                    }
                }
            }
            catch (Exception ex) {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        #endregion

        #region DevicesAPIs
        public Task<List<ByMeGateway>> GetConfiguredGateways(Boolean useSmallTimeout = false)
        {
            return _GetConfiguredGateways(useSmallTimeout);
        }
        private async Task<List<ByMeGateway>> _GetConfiguredGateways(Boolean useSmallTimeout = false, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode (unless useSmallTimeout is true to test server connectivity)
            if (!useSmallTimeout && OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            try
            {
                PCLLogger.Info(String.Format("GET {0}", DevicesUrl));

                HttpResponseMessage response = null;
                if (useSmallTimeout && isAfterTokenRefreshRetry == false)
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.BaseAddress = new Uri(String.Format(BaseUrlTemplate, BaseUrl));
                        SetAuthorizationHeaders(AuthenticationManager.User, httpClient);
                        if (!String.IsNullOrWhiteSpace(DeviceAUID))
                        {
                            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(DeviceAUID);
                        }

                        httpClient.Timeout = SmallTimeoutForOfflineModeCheck;
                        response = await httpClient.GetAsync(DevicesUrl);
                    }
                }
                else
                {
                    response = await HttpClientInstance.GetAsync(DevicesUrl);
                }


                PCLLogger.Info("GET inst/devices response: " + response.ToString());

                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    PCLLogger.Info(responseString, true);
                    return JsonConvert.DeserializeObject<List<ByMeGateway>>(responseString);
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        return await _GetConfiguredGateways(useSmallTimeout, true);
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        PCLLogger.Error(ex);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task ConfigureGateway(ByMeGateway gateway)
        {
            return _ConfigureGateway(gateway);
        }
        private async Task _ConfigureGateway(ByMeGateway gateway, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            String url = String.Format("{0}/{1}", DevicesUrl, gateway.DeviceUID);

            String serializedGateway = JsonConvert.SerializeObject(gateway);

            HttpContent content = new StringContent(serializedGateway, Encoding.UTF8, ContentTypeJson);

            PCLLogger.Info(String.Format("PUT {0} {1}", url, serializedGateway), true);

            try
            {
                HttpResponseMessage response = await HttpClientInstance.PutAsync(url, content);

                PCLLogger.Info("PUT " + url + " response: " + response.ToString());

                if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                {
                    await RefreshTokens();
                    await _ConfigureGateway(gateway, true);
                    return;
                }

                if (!response.IsSuccessStatusCode)
                {
                    var dse = new DataServiceException(response);
                    throw dse;
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }
        #endregion

        #region AssociationsAPIs
        public Task<List<GatewayAssociation>> GetAssociations(Boolean useSmallTimeout = false)
        {
            return _GetAssociations(useSmallTimeout);
        }
        private async Task<List<GatewayAssociation>> _GetAssociations(Boolean useSmallTimeout = false, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode (unless useSmallTimeout is true to test server connectivity)
            if (!useSmallTimeout && OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            try
            {
                PCLLogger.Info(String.Format("GET {0}", AssociationsUrl));

                HttpResponseMessage response = null;
                if (useSmallTimeout && isAfterTokenRefreshRetry == false)
                {
                    PCLLogger.Info("Updating associations using small timeout");
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.BaseAddress = new Uri(String.Format(BaseUrlTemplate, BaseUrl));
                        SetAuthorizationHeaders(AuthenticationManager.User, httpClient);
                        if (!String.IsNullOrWhiteSpace(DeviceAUID))
                        {
                            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(DeviceAUID);
                        }

                        httpClient.Timeout = SmallTimeoutForOfflineModeCheck;
                        response = await httpClient.GetAsync(AssociationsUrl);
                    }
                }
                else
                {
                    response = await HttpClientInstance.GetAsync(AssociationsUrl);
                }

                PCLLogger.Info("GET inst/associations response: " + response.ToString());

                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    PCLLogger.Info(responseString, true);
                    return JsonConvert.DeserializeObject<List<GatewayAssociation>>(responseString);
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        return await _GetAssociations(useSmallTimeout, true);
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task AssociateGateway(GatewayAssociation association)
        {
            var request = new GatewayAssociationRequest()
            {
                DeviceUID = association.DeviceUID,
                Password = association.Password
            };

            return _AssociateGateway(request);
        }

        public Task AssociateGateway(GatewayAssociationRequest associationRequest)
        {
            return _AssociateGateway(associationRequest);
        }

        private async Task _AssociateGateway(GatewayAssociationRequest associationRequest, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            String serializedGatewayAssociation = JsonConvert.SerializeObject(associationRequest);

            HttpContent content = new StringContent(serializedGatewayAssociation, Encoding.UTF8, ContentTypeJson);

            PCLLogger.Info(String.Format("POST {0} {1}", AssociationsUrl, serializedGatewayAssociation), true);

            try
            {
                HttpResponseMessage response = await HttpClientInstance.PostAsync(AssociationsUrl, content);

                PCLLogger.Info("POST inst/associations response: " + response.ToString(), true);

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _AssociateGateway(associationRequest, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task RemoveDeviceFromPlant(String deviceUID, String plantUID, bool forced = false)
        {
            return _RemoveDeviceFromPlant(deviceUID, plantUID, false, forced);
        }

        private async Task _RemoveDeviceFromPlant(String deviceUID, String plantUID, bool isAfterTokenRefreshRetry = false, bool forced = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            var url = PlantsUrl + "/" + plantUID + "/" + DeviceUrl
                  + "/" + deviceUID;

            if (forced)
            {
                url += "?forced=true";
            }
            try
            {
                PCLLogger.Info(String.Format("DELETE {0}", url));

                HttpResponseMessage response = await HttpClientInstance.DeleteAsync(url);

                PCLLogger.Info("DELETE " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _RemoveDeviceFromPlant(deviceUID, plantUID, true, forced);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task RemoveAssociation(String deviceUID, bool forced = false)
        {
            return _RemoveAssociation(deviceUID, false, forced);
        }

        private async Task _RemoveAssociation(String deviceUID, bool isAfterTokenRefreshRetry = false, bool forced = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            var url = AssociationsUrl + "/" + deviceUID;
            if (forced)
            {
                url += "?forced=true";
            }
            try
            {
                PCLLogger.Info(String.Format("DELETE {0}", url));

                HttpResponseMessage response = await HttpClientInstance.DeleteAsync(url);

                PCLLogger.Info("DELETE " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _RemoveAssociation(deviceUID, true, forced);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }
        #endregion

        #region PlantsAPIs
        public Task<List<Plant>> GetPlants(Boolean useSmallTimeout = false)
        {
            return _GetPlants(useSmallTimeout);
        }
        private async Task<List<Plant>> _GetPlants(Boolean useSmallTimeout = false, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode (unless useSmallTimeout is true to test server connectivity)
            if (!useSmallTimeout && OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            try
            {
                var url = PlantsUrl + "?showall=true";

                url += "&filterByplantType=ALL";
                PCLLogger.Info(String.Format("GET {0}", url));

                HttpResponseMessage response = null;
                if (useSmallTimeout && isAfterTokenRefreshRetry == false)
                {
                    PCLLogger.Info("Updating plants using small timeout");
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.BaseAddress = new Uri(String.Format(BaseUrlTemplate, BaseUrl));
                        SetAuthorizationHeaders(AuthenticationManager.User, httpClient);
                        if (!String.IsNullOrWhiteSpace(DeviceAUID))
                        {
                            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(DeviceAUID);
                        }

                        httpClient.Timeout = SmallTimeoutForOfflineModeCheck;
                        response = await httpClient.GetAsync(url);
                    }
                }
                else
                {
                    response = await HttpClientInstance.GetAsync(url);
                }

                PCLLogger.Info("GET " + url + " response: " + response.ToString());

                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    PCLLogger.Info(responseString, true);
                    return JsonConvert.DeserializeObject<List<Plant>>(responseString);
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        return await _GetPlants(useSmallTimeout, true);
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }

            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task<ClonePlantResponse> ClonePlant(Plant plant)
        {
            return _ClonePlant(plant);
        }
        private async Task<ClonePlantResponse> _ClonePlant(Plant plant, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            var serializedPlant = JsonConvert.SerializeObject(plant);
        
            HttpContent content = new StringContent(serializedPlant, Encoding.UTF8, ContentTypeJson);

            try
            {
                PCLLogger.Info(String.Format("POST {0} {1}", PlantsUrl, serializedPlant), true);

                HttpResponseMessage response = await HttpClientInstance.PostAsync(PlantsUrl, content);

                PCLLogger.Info("POST inst/plants response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        return await _ClonePlant(plant, true);
                    }
                    else if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        var dse = new DataServiceException(new Exception("OriginalPlantToCloneNotFound"));
                        throw dse;
                    }
                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        var dse = new DataServiceException(new Exception("ClonePlantGenericError"));
                        throw dse;
                    }
                    else
                    {
                        var dse = new DataServiceException(response);
                        string responseString = await response.Content.ReadAsStringAsync();
                        if (!String.IsNullOrWhiteSpace(responseString))
                        {
                            dse = new DataServiceException(new Exception(responseString));
                        }
                        throw dse;
                    }
                }
                else
                {
                    string outputJson = await response.Content.ReadAsStringAsync();
                    PCLLogger.Info(outputJson);
                    return JsonConvert.DeserializeObject<ClonePlantResponse>(outputJson);
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task CreatePlant(Plant plant)
        {
            return _CreatePlant(plant);
        }
        private async Task _CreatePlant(Plant plant, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            var serializedPlant = JsonConvert.SerializeObject(plant);

            HttpContent content = new StringContent(serializedPlant, Encoding.UTF8, ContentTypeJson);

            try
            {
                PCLLogger.Info(String.Format("POST {0} {1}", PlantsUrl, serializedPlant), true);

                HttpResponseMessage response = await HttpClientInstance.PostAsync(PlantsUrl, content);

                PCLLogger.Info("POST inst/plants response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _CreatePlant(plant, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task AssociatePlant(Plant plant)
        {

            return _AssociatePlant(plant);
        }
        private async Task _AssociatePlant(Plant plant, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            String url = String.Format("{0}/{1}", PlantsAssociationUrl, plant.PlantUID);

            try
            {
                PCLLogger.Info(String.Format("PUT {0}", url));

                HttpResponseMessage response = await HttpClientInstance.PutAsync(url, null);

                PCLLogger.Info("PUT " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _AssociatePlant(plant, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task UpdatePlant(Plant plant)
        {
            return _UpdatePlant(plant);
        }
        private async Task _UpdatePlant(Plant plant, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            String url = String.Format("{0}/{1}", PlantsUrl, plant.PlantUID);

            var serializedPlant = JsonConvert.SerializeObject(plant);

            HttpContent content = new StringContent(serializedPlant, Encoding.UTF8, ContentTypeJson);

            try
            {
                PCLLogger.Info(String.Format("PUT {0} {1}", url, serializedPlant), true);

                HttpResponseMessage response = await HttpClientInstance.PutAsync(url, content);

                PCLLogger.Info("PUT " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _UpdatePlant(plant, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task DisassociatePlant(String plantUID)
        {

            return _DisassociatePlant(plantUID);
        }
        private async Task _DisassociatePlant(String plantUID, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            String url = String.Format("{0}/{1}", PlantsAssociationUrl, plantUID);

            try
            {
                PCLLogger.Info(String.Format("DELETE {0}", url));

                HttpResponseMessage response = await HttpClientInstance.DeleteAsync(url);

                PCLLogger.Info("DELETE " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _DisassociatePlant(plantUID, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task RemovePlant(String plantUID)
        {
            return _RemovePlant(plantUID);
        }
        private async Task _RemovePlant(String plantUID, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            var url = PlantsUrl + "/" + plantUID;

            try
            {
                PCLLogger.Info(String.Format("DELETE {0}", url));

                HttpResponseMessage response = await HttpClientInstance.DeleteAsync(url);

                PCLLogger.Info("DELETE " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _RemovePlant(plantUID, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }
        #endregion

        #region LmeAPIs
        public Task PutLmeDesc(String puid, String agid, String content)
        {
            return _PutLmeDesc(puid, agid, content);
        }
        private async Task _PutLmeDesc(String puid, String agid, String content, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            String url = "inst/lme/" + puid + "/" + agid + "/desc";

            HttpContent httpContent = new StringContent(content, Encoding.UTF8, ContentTypeJson);

            PCLLogger.Info(String.Format("PUT {0} {1}", url, content));

            try
            {
                HttpResponseMessage response = await HttpClientInstance.PutAsync(url, httpContent);

                PCLLogger.Info("PUT " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _PutLmeDesc(puid, agid, content, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task PutLmeDptx(String puid, String agid, String content)
        {
            return _PutLmeDptx(puid, agid, content);
        }
        private async Task _PutLmeDptx(String puid, String agid, String content, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            String url = "inst/lme/" + puid + "/" + agid + "/dptx";

            HttpContent httpContent = new StringContent(content, Encoding.UTF8, ContentTypeJson);

            PCLLogger.Info(String.Format("PUT {0} {1}", url, content));

            try
            {
                HttpResponseMessage response = await HttpClientInstance.PutAsync(url, httpContent);

                PCLLogger.Info("PUT " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _PutLmeDptx(puid, agid, content, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task<byte[]> GetAutomationGatewayProgram(String puid, String agid) {
            return _GetAutomationGatewayProgram(puid, agid);
        }
        private async Task<byte[]> _GetAutomationGatewayProgram(String puid, String agid, bool isAfterTokenRefreshRetry = false) {

            // We can't contact the server while in offline mode
            if (OfflineMode) {
                throw new DataServiceException(new OfflineModeException());
            }

            String url = "inst/lme/" + puid + "/" + agid + "/program";

            PCLLogger.Info(String.Format("GET {0}", url));

            HttpResponseMessage response = await HttpClientInstance.GetAsync(url);

            PCLLogger.Info("GET inst/associations response: " + response.ToString());

            if (response.IsSuccessStatusCode) {
                var responseBytes = await response.Content.ReadAsByteArrayAsync();
                return responseBytes;
            }
            else {
                if (response.StatusCode == HttpStatusCode.NotFound) {
                    throw new ApiException(response.StatusCode.ToString(), "{ \"error\":\"ERROR_LOGICS_PACKAGE_NOT_FOUND\" }");
                }
                if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false) {
                    await RefreshTokens();
                    return await _GetAutomationGatewayProgram(puid, agid, true);
                }
                else {
                    var ex = new DataServiceException(response);
                    throw ex;
                }
            }
        }

        public Task<byte[]> GetLogicUnitProgram(String puid, String agid, String ulid, bool isAfterTokenRefreshRetry = false)
        {
            return _GetLogicUnitProgram(puid, agid, ulid);
        }
        private async Task<byte[]> _GetLogicUnitProgram(String puid, String agid, String ulid, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            try
            {
                String url = "inst/lme/" + puid + "/" + agid + "/" + ulid + "/program";

                PCLLogger.Info(String.Format("GET {0}", url));

                HttpResponseMessage response = await HttpClientInstance.GetAsync(url);

                PCLLogger.Info("GET " + url + " response: " + response.ToString());

                if (response.IsSuccessStatusCode)
                {
                    var responseBytes = await response.Content.ReadAsByteArrayAsync();
                    return responseBytes;
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        return await _GetLogicUnitProgram(puid, agid, ulid, true);
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }
        #endregion
        #region BackupAPIs
        public Task PutBackup(String puid, String dmodel, String customid, String filename, byte[] content)
        {
            return _PutBackup(puid, dmodel, customid, filename, content);
        }
        private async Task _PutBackup(String puid, String dmodel, String customid, String filename, byte[] content, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }
            String url = "inst/bck/" + puid + "/" + dmodel + "/" + customid;
            
            HttpContent httpContent = new ByteArrayContent(content);

            PCLLogger.Info(String.Format("PUT {0} {1}", url, content));

#if DEBUG
            PCLLogger.Debug("Uploaded backup file size: " + content.Length.ToString() + " bytes");
#endif

            try
            {

                // The file name goes with this request only, not on the shared client.
                HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, url) { Content = httpContent };
                httpRequestMessage.Headers.Add("FileName", filename);
                HttpResponseMessage response = await HttpClientInstance.SendAsync(httpRequestMessage);

                PCLLogger.Info("PUT " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _PutBackup(puid, dmodel, customid, filename, content, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }
        public Task<String> HeadBackup(String puid, String dmodel, String customid)
        {
            return _HeadBackup(puid, dmodel, customid);
        }
        public async Task<String> _HeadBackup(String puid, String dmodel, String customid, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            try
            {
                String url = "inst/bck/" + puid + "/" + dmodel + "/" + customid;

                PCLLogger.Info(String.Format("HEAD {0}", url));

                HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Head, url);


                HttpResponseMessage response = await HttpClientInstance.SendAsync(httpRequestMessage);

                PCLLogger.Info("HEAD " + url + " response: " + response.ToString());

                if (response.IsSuccessStatusCode)
                {
                    IEnumerable<String> values;
                    response.Headers.TryGetValues("FileName", out values);
                    String filename = String.IsNullOrEmpty(values?.FirstOrDefault()) ? String.Format("CustomBackup_{0:dd-MM-yyyy}.tar.gz", DateTime.Now) : values.FirstOrDefault();
                    return filename;
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        return await _HeadBackup(puid, dmodel, customid, true);
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                PCLLogger.Error(ex);
                if (ex is DataServiceException)
                {
                    throw ex;
                }
                else
                {
                    var ex2 = new DataServiceException(ex);
                    throw ex2;
                }
            }
        }
        public Task<(String filename,byte[] backup)> GetBackup(String puid, String dmodel, String customid)
        {
            return _GetBackup(puid, dmodel, customid);
        }
        private async Task<(String filename, byte[] backup)> _GetBackup(String puid, String dmodel, String customid, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            try
            {
                String url = "inst/bck/" + puid + "/" + dmodel + "/" + customid;

                PCLLogger.Info(String.Format("GET {0}", url));

                HttpResponseMessage response = await HttpClientInstance.GetAsync(url);

                PCLLogger.Info("GET " + url + " response: " + response.ToString());

                if (response.IsSuccessStatusCode)
                {
                    IEnumerable<String> values;
                    response.Headers.TryGetValues("FileName", out values);
                    var backup = await response.Content.ReadAsByteArrayAsync();
                    var filename = String.IsNullOrEmpty(values?.FirstOrDefault()) ? String.Format("CustomBackup_{0:dd-MM-yyyy}.tar.gz", DateTime.Now) : values.FirstOrDefault();
#if DEBUG
                    PCLLogger.Debug("Downloaded backup file size: " + backup.Length.ToString() + " bytes");
#endif
                    return (filename,backup);
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        return await _GetBackup(puid, dmodel, customid, true);
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }
        public Task<IEnumerable<String>> GetCustomIds(String puid, String model)
        {
            return _GetCustomIds(puid, model);
        }
        private async Task<IEnumerable<String>> _GetCustomIds(String puid, String model, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            try
            {
                String url = "inst/bck/" + puid + "/" + model;

                PCLLogger.Info(String.Format("GET {0}", url));

                HttpResponseMessage response = await HttpClientInstance.GetAsync(url);

                PCLLogger.Info("GET " + url + " response: " + response.ToString());

                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    var listResp = new List<String>();
                    if (!String.IsNullOrWhiteSpace(responseString))
                    {
                        PCLLogger.Info(responseString);
                        listResp = JsonConvert.DeserializeObject<IEnumerable<String>>(responseString).ToList();
                    }
                    return listResp;
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        return await _GetCustomIds(puid, model, true);
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }
        #endregion

        #region ThirdPartyClientsAPIs
        public Task PutThirdPartyClientAnalytics(String duid, ThirdPartyClientsSettings clientSettings)
        {
            return _PutThirdPartyClientAnalytics(duid, clientSettings);
        }
        private async Task _PutThirdPartyClientAnalytics(String duid, ThirdPartyClientsSettings clientSettings, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            String url = String.Format("{0}/{1}", ThirdPartyClientUrl, duid);

            String serializedClientAnalytics = clientSettings.GetClientAnalytics();

            HttpContent content = new StringContent(serializedClientAnalytics, Encoding.UTF8, ContentTypeJson);

            PCLLogger.Info(String.Format("PUT {0} {1}", url, serializedClientAnalytics), true);

            try
            {
                HttpResponseMessage response = await HttpClientInstance.PutAsync(url, content);

                PCLLogger.Info("PUT " + url + " response: " + response.ToString());
                
                if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                {
                    await RefreshTokens();
                    await _PutThirdPartyClientAnalytics(duid, clientSettings, true);
                    return;
                }

                if (!response.IsSuccessStatusCode)
                {
                    var dse = new DataServiceException(response);
                    throw dse;
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }
        #endregion
        #region NationsAPIs

        public Task<List<Country>> GetCountries(String langCode)
        {
            return _GetCountries(langCode);
        }

        private async Task<List<Country>> _GetCountries(String langCode, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            try
            {
                String url = NationsUrl + "?langcode=" + langCode.ToUpperInvariant();

                PCLLogger.Info(String.Format("GET {0}", url));
                HttpResponseMessage response = await HttpClientInstance.GetAsync(url);

                PCLLogger.Info("GET " + url + " response: " + response.ToString());

                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    PCLLogger.Info(responseString);
                    var countries = JsonConvert.DeserializeObject<List<Country>>(responseString);
                    countries.Sort();
                    return countries;
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        return await _GetCountries(langCode, true);
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        #endregion
        #region ProductsAPIs

        public Task<ProductRegistration> GetProductRegistration(String plantUID)
        {
            return _GetProductRegistration(plantUID);
        }

        private async Task<ProductRegistration> _GetProductRegistration(String plantUID, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            try
            {
                String url = ProductsUrl + "/" + plantUID;

                PCLLogger.Info(String.Format("GET {0}", url));

                HttpResponseMessage response = await HttpClientInstance.GetAsync(url);

                PCLLogger.Info("GET " + url + " response: " + response.ToString());

                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    PCLLogger.Info(responseString);
                    var registration = JsonConvert.DeserializeObject<ProductRegistration>(responseString);
                    return registration;
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        return await _GetProductRegistration(plantUID, true);
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }
        public Task EditRegisteredProduct(ProductRegistration registration)
        {
            return _EditRegisteredProduct(registration);
        }

        private async Task _EditRegisteredProduct(ProductRegistration registration, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            var serializedRegistrations = JsonConvert.SerializeObject(registration);

            HttpContent content = new StringContent(serializedRegistrations, Encoding.UTF8, ContentTypeJson);

            try
            {
                string url = ProductsUrl + "/" + registration.PlantUID;

                PCLLogger.Info(String.Format("PUT {0} {1}", url, serializedRegistrations), true);

                HttpResponseMessage response = await HttpClientInstance.PutAsync(url, content);

                PCLLogger.Info("PUT " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _EditRegisteredProduct(registration, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        public Task RegisterProduct(ProductRegistration registration)
        {
            return _RegisterProduct(registration);
        }

        private async Task _RegisterProduct(ProductRegistration registration, bool isAfterTokenRefreshRetry = false)
        {
            // We can't contact the server while in offline mode
            if (OfflineMode)
            {
                throw new DataServiceException(new OfflineModeException());
            }

            var serializedRegistration = JsonConvert.SerializeObject(registration);

            HttpContent content = new StringContent(serializedRegistration, Encoding.UTF8, ContentTypeJson);

            try
            {
                string url = ProductsUrl + "/" + registration.PlantUID;

                PCLLogger.Info(String.Format("POST {0} {1}", url, serializedRegistration), true);

                HttpResponseMessage response = await HttpClientInstance.PostAsync(url, content);

                PCLLogger.Info("POST " + url + " response: " + response.ToString());

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized && isAfterTokenRefreshRetry == false)
                    {
                        await RefreshTokens();
                        await _RegisterProduct(registration, true);
                        return;
                    }
                    else
                    {
                        var ex = new DataServiceException(response);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                var ex2 = new DataServiceException(ex);
                PCLLogger.Error(ex2);
                throw ex2;
            }
        }

        #endregion
    }
}
