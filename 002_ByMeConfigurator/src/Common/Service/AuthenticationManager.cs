/*
 * Holds the app's OpenID Connect login state. It builds realm endpoint URIs from one host, creates
 * Xamarin.Auth authenticators, keeps the current user in a static property and stores the account
 * in the platform account store. Login sets User and can save the account. UpdateAccount pushes
 * refreshed tokens into User, and into the store only if an account was already saved. Logout ends
 * the server session before clearing User and the stored account. Store errors are logged and
 * swallowed, so callers get null or nothing instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using ByMeConfigurator.Common.Model;

using Xamarin.Auth;

namespace ByMeConfigurator.Common.Service
{
    public class AuthenticationManager
    {
        private const string DefaultBaseUrl = "prod.cloud.example";
        /// <summary>
        /// An unset or empty BYME_CLOUD_HOST falls back to DefaultBaseUrl. The value is read once,
        /// when the type is initialized, so changing the variable later has no effect on any URI
        /// below.
        /// </summary>
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("BYME_CLOUD_HOST") is string host && host.Length > 0 ? host : DefaultBaseUrl;
        public const string RedirectUrlSchema = "com.example.configurator.installer.prod";
        private const string AccountAppName = "com.example.configurator.installer.prod";
        /// <summary>
        /// Account property whose presence asks Login to persist the account.
        /// </summary>
        public const string ACCOUNT_KEEP_LOGGED = "keep_logged";

        public const bool UseNativeUI = false;

        private const string ClientId = "<client-id>";
        private static readonly string ClientSecret = string.Empty;

        private static string Scopes = "openid";
        /// <summary>
        /// This is the realm discovery document. IsPlatformAvailable treats an HTTP 200 from it as
        /// the platform being reachable.
        /// </summary>
        private static readonly Uri AvailabilityCheckUri = new Uri($"https://{BaseUrl}/auth/realms/cloudusers/.well-known/openid-configuration");
        public static readonly Uri AuthorizeUrl = new Uri($"https://{BaseUrl}/auth/realms/cloudusers/protocol/openid-connect/auth");
        private static readonly Uri AccessTokenUrl = new Uri($"https://{BaseUrl}/auth/realms/cloudusers/protocol/openid-connect/token");
        private static readonly Uri RedirectUrl = new Uri($"{RedirectUrlSchema}:/oauth2redirect/keycloak");
        private static readonly Uri EndSessionUrl = new Uri($"https://{BaseUrl}/auth/realms/cloudusers/protocol/openid-connect/logout");

        public static ApplicationUser User { get; private set; }
        /// <summary>
        /// Logout holds this lock while it clears User and removes the stored account.
        /// </summary>
        private static object authenticatorLock = new object();
        public static async Task<bool> IsPlatformAvailable()
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    // A timeout after 10 seconds, a network failure or any status other than 200
                    // gives false. Exceptions are logged, not thrown.
                    httpClient.Timeout = TimeSpan.FromSeconds(10);
                    HttpResponseMessage response = await httpClient.GetAsync(AvailabilityCheckUri);
                    bool result = response.StatusCode == System.Net.HttpStatusCode.OK;
                    if (!result)
                        PCLLogger.Warn($"VCloud platform unavailable");
                    return result;
                }
            }
            catch (Exception e)
            {
                PCLLogger.Error($"VCloud platform unavailable: {e.Message}");
                return false;
            }
        }

        public static OAuth2Authenticator CreateAuthenticator()
        {
            OAuth2Authenticator authenticator = new OAuth2Authenticator(
                ClientId,
                ClientSecret,
                Scopes,
                AuthorizeUrl,
                RedirectUrl,
                AccessTokenUrl);

            // Each login starts without old cookies, and the authenticator does not display its
            // own errors.
            authenticator.ClearCookiesBeforeLogin = true;
            authenticator.ShowErrors = false;

            return authenticator;
        }

        public static void UpdateAccount(Account account)
        {
            if (User != null)
                User.UpdateTokens(account);
            // The stored account is rewritten only if one already exists. A login that was not
            // persisted therefore stays unpersisted through token refreshes.
            if (RetrieveSavedAccount() != null)
                Save(account);
        }

        public static Account RetrieveSavedAccount()
        {
            try
            {
                // Only the first account stored under AccountAppName is used. If none is stored,
                // the result is null.
                Account account = AccountStore.Create().FindAccountsForService(AccountAppName).FirstOrDefault();
                return account;
            }
            catch (Exception ex)
            {
                PCLLogger.Error("Error retrieving saved Account, exception: ");
                PCLLogger.Error(ex);
                return null;
            }
        }

        private static void Save(Account account)
        {
            try
            {
                AccountStore.Create().Save(account, AccountAppName);
            }
            catch (Exception ex)
            {
                PCLLogger.Error("Error saving Account, exception: ");
                PCLLogger.Error(ex);
            }
        }

        private static void RemoveSavedAccount()
        {
            try
            {
                Account savedAccount = RetrieveSavedAccount();
                if (savedAccount != null)
                {
                    AccountStore.Create().Delete(savedAccount, AccountAppName);
                }
            }
            catch (Exception ex)
            {
                PCLLogger.Error("Error removing saved Account, exception: ");
                PCLLogger.Error(ex);
            }
        }

        public static void Login(Account account, bool shouldPersist = false)
        {
            // User is replaced even if saving fails, because Save logs errors instead of throwing.
            User = new ApplicationUser(account);
            if (shouldPersist) Save(account);
        }

        public static async Task Logout()
        {
            // The session must end before User is cleared, because EndSession reads the refresh
            // token from User.
            await EndSession();
            lock (authenticatorLock)
            {
                User = null;
                RemoveSavedAccount();
            }
        }

        private static async Task EndSession()
        {
            try
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters["client_id"] = ClientId;
                // With no user, the token is null. Any failure of the logout request is ignored,
                // so Logout still clears local state.
                parameters["refresh_token"] = User?.RefreshToken;
                using (HttpContent payload = new FormUrlEncodedContent(parameters))
                using (var client = new HttpClient())
                {
                    await client.PostAsync(EndSessionUrl, payload);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
