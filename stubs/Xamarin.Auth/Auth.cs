// Stand-in for the Xamarin.Auth package: accounts kept per service in a file under the data folder, and the OAuth2 code flow over HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Auth
{
    public class Account
    {
        public Account() : this(string.Empty, null) { }

        public Account(string username, IDictionary<string, string> properties)
        {
            Username = username;
            Properties = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
        }

        public string Username { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Gives JSON, unlike Xamarin.Auth, whose Serialize writes a URL-encoded query string, so a
        /// string made by one will not deserialize with the other.
        /// </summary>
        public string Serialize() => JsonSerializer.Serialize(this);

        public static Account Deserialize(string serializedString) => JsonSerializer.Deserialize<Account>(serializedString);
    }

    /// <summary>Accounts of each service live in accounts/{service}.json under PCLStorage's LocalStorage folder.</summary>
    public class AccountStore
    {
        static readonly object fileLock = new object();

        /// <summary>
        /// Accounts go to a plain JSON-lines file, one account per line, where Xamarin.Auth keeps
        /// them in the platform's protected store such as the Keychain or KeyStore.
        /// </summary>
        public static AccountStore Create() => new AccountStore();

        static string FileFor(string serviceId)
        {
            string folder = Path.Combine(PCLStorage.FileSystem.Current.LocalStorage.Path, "accounts");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, string.Concat(serviceId.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".json");
        }

        public IEnumerable<Account> FindAccountsForService(string serviceId)
        {
            lock (fileLock)
            {
                string file = FileFor(serviceId);
                return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Length > 0).Select(Account.Deserialize).ToList() : new List<Account>();
            }
        }

        public void Save(Account account, string serviceId)
        {
            Write(serviceId, FindAccountsForService(serviceId).Where(a => a.Username != account.Username).Append(account));
        }

        public void Delete(Account account, string serviceId)
        {
            Write(serviceId, FindAccountsForService(serviceId).Where(a => a.Username != account.Username));
        }

        static void Write(string serviceId, IEnumerable<Account> accounts)
        {
            lock (fileLock)
            {
                File.WriteAllLines(FileFor(serviceId), accounts.Select(a => a.Serialize()).ToList());
            }
        }
    }

    public class AuthException : Exception
    {
        public AuthException(string message) : base(message) { }
    }

    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        public AuthenticatorCompletedEventArgs(Account account) { Account = account; }

        public bool IsAuthenticated => Account != null;

        public Account Account { get; }
    }

    public class AuthenticatorErrorEventArgs : EventArgs
    {
        public AuthenticatorErrorEventArgs(string message, Exception exception = null)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }

    /// <summary>
    /// The authorization code flow: GetInitialUrlAsync gives the page to show; the UI hands every
    /// URL it navigates to OnPageLoading, which exchanges the code at the token URL once the
    /// redirect URL is reached and raises Completed (or Error).
    /// </summary>
    public partial class OAuth2Authenticator
    {
        static readonly HttpClient httpClient = new HttpClient();
        readonly string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            Scope = scope;
            AuthorizeUrl = authorizeUrl;
            RedirectUrl = redirectUrl;
            AccessTokenUrl = accessTokenUrl;
        }

        public string ClientId { get; }
        public string ClientSecret { get; }
        public string Scope { get; }
        public Uri AuthorizeUrl { get; }
        public Uri RedirectUrl { get; }
        public Uri AccessTokenUrl { get; }
        /// <summary>
        /// Stored only; nothing here clears cookies, though Xamarin.Auth does so before showing the
        /// login page when this is true.
        /// </summary>
        public bool ClearCookiesBeforeLogin { get; set; }
        /// <summary>
        /// Never read here; the package uses it to show errors in its own login UI.
        /// </summary>
        public bool ShowErrors { get; set; } = true;

        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;
        public event EventHandler<AuthenticatorErrorEventArgs> Error;

        public Task<Uri> GetInitialUrlAsync()
        {
            string query = "response_type=code&client_id=" + Uri.EscapeDataString(ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(RedirectUrl.AbsoluteUri)
                + "&scope=" + Uri.EscapeDataString(Scope ?? string.Empty)
                + "&state=" + state;
            return Task.FromResult(new Uri(AuthorizeUrl.AbsoluteUri + (AuthorizeUrl.Query.Length > 0 ? "&" : "?") + query));
        }

        /// <summary>Returns true when the URL was the redirect and the flow ended (Completed or Error raised).</summary>
        public async Task<bool> OnPageLoading(Uri url)
        {
            // Unlike Xamarin.Auth, whose OnPageLoading returns nothing and is driven by its own
            // web view, here the caller awaits the task to learn whether the flow ended.
            if (!url.AbsoluteUri.StartsWith(RedirectUrl.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            Dictionary<string, string> query = (url.Query.Length > 1 ? url.Query.Substring(1) : string.Empty)
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : string.Empty);
            if (query.TryGetValue("error", out string error))
            {
                OnError(query.TryGetValue("error_description", out string description) ? description : error);
            }
            else if (!query.TryGetValue("state", out string returnedState) || returnedState != state)
            {
                OnError("Invalid state from server");
            }
            else if (!query.TryGetValue("code", out string code))
            {
                OnError("No authorization code from server");
            }
            else
            {
                try
                {
                    OnRetrievedAccountProperties(await RequestAccessTokenAsync(code));
                }
                catch (Exception e)
                {
                    OnError(e);
                }
            }
            return true;
        }

        public Task<IDictionary<string, string>> RequestAccessTokenAsync(string code)
        {
            var queryValues = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", RedirectUrl.AbsoluteUri },
                { "client_id", ClientId }
            };
            if (!string.IsNullOrEmpty(ClientSecret))
            {
                queryValues["client_secret"] = ClientSecret;
            }
            return RequestAccessTokenAsync(queryValues);
        }

        /// <summary>Posts the form to the token URL; a non-2xx answer or one without access_token throws AuthException.</summary>
        public async Task<IDictionary<string, string>> RequestAccessTokenAsync(IDictionary<string, string> queryValues)
        {
            HttpResponseMessage response = await httpClient.PostAsync(AccessTokenUrl, new FormUrlEncodedContent(queryValues));
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new AuthException($"Token request failed ({(int)response.StatusCode}): {body}");
            }
            var properties = new Dictionary<string, string>();
            // Only a JSON body is read; Xamarin.Auth also accepts a form-encoded one, and a 2xx
            // body carrying an error field gets the missing access_token message here rather than
            // an error naming that field's value.
            using (JsonDocument document = JsonDocument.Parse(body))
            {
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
                }
            }
            if (!properties.ContainsKey("access_token"))
            {
                throw new AuthException("Expected access_token in access token response, but did not receive one.");
            }
            return properties;
        }

        public void OnRetrievedAccountProperties(IDictionary<string, string> accountProperties)
        {
            Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(new Account(string.Empty, accountProperties)));
        }

        public void OnCancelled()
        {
            Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(null));
        }

        public void OnError(string message)
        {
            Error?.Invoke(this, new AuthenticatorErrorEventArgs(message));
        }

        public void OnError(Exception exception)
        {
            Error?.Invoke(this, new AuthenticatorErrorEventArgs(exception.Message, exception));
        }
    }
}
