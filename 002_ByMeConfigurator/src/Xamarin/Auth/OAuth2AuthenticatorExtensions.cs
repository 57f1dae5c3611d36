/*
 * Adds an OAuth2 refresh-token request to the Xamarin.Auth authenticator and wraps the returned
 * account properties in a small result object. The request reuses the authenticator's own
 * access-token call, passes the properties back to the authenticator, then reads the new token and
 * its lifetime from them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Auth
{
    public static class OAuth2AuthenticatorExtensions
    {
        public static Task<RefreshedTokenInfo> RequestRefreshTokenAsync(this OAuth2Authenticator authenticator, string refreshToken)
        {
            var refreshTokenRequestBody = new Dictionary<string, string>
            {
                { "refresh_token", refreshToken },
                { "client_id", authenticator.ClientId },
                { "grant_type", "refresh_token" }
            };
            // Mobile clients do not provide a client_secret
            if (!String.IsNullOrEmpty(authenticator.ClientSecret))
                refreshTokenRequestBody["client_secret"] = authenticator.ClientSecret;

            // If the request task faults, reading Result in the continuation rethrows, so the
            // returned task faults too and no RefreshedTokenInfo is built.
            return authenticator.RequestAccessTokenAsync(refreshTokenRequestBody)
                                .ContinueWith(result=>
                                              {
                                                  var accountProperties = result.Result;
                                                  authenticator.OnRetrievedAccountProperties(accountProperties);

                                                  return new RefreshedTokenInfo(accountProperties);
                                              });
        }
    }

    public class RefreshedTokenInfo
    {
        #region Properties

        public string RefreshedToken { get; private set; }
        public int ExpireTimeSeconds { get; private set; }

        public bool IsValid
        {
            get { return ExpireTimeSeconds > 0 && !String.IsNullOrWhiteSpace(RefreshedToken); }
        }

        #endregion
        #region Constructors

        /// <summary>
        /// A null dictionary leaves the defaults, token null and expiry 0, so IsValid is false.
        /// </summary>
        public RefreshedTokenInfo(IDictionary<string, string> accountProperties)
        {
            // Check if it contains the needed key
            if (accountProperties == null)
                return;
            if (accountProperties.ContainsKey("expires_in"))
                ExpireTimeSeconds = Int32.Parse(accountProperties["expires_in"]);
            if (accountProperties.ContainsKey("access_token"))
                RefreshedToken = accountProperties["access_token"];
        }

        #endregion
    }
}
