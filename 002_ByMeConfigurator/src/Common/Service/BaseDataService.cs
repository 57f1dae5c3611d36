/*
 * Base for service classes that call local and remote endpoints. It supplies shared timeouts, the
 * JSON content type and the custom-text export and import paths under the agx/ prefix.
 * RefreshTokens renews the current user's tokens through AuthenticationManager. It first checks
 * that the platform is reachable, then requests a refresh with the stored refresh token.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Xamarin.Auth;

namespace ByMeConfigurator.Common.Service
{
    public abstract class BaseDataService
    {
        protected const int DefaultLocalRequestTimeoutInSeconds = 15;
        protected const int DefaultRemoteRequestTimeoutInSeconds = 30;
        protected const string ContentTypeJson = "application/json";
        public const string AgxDomainUrl = "agx/";
        public const string CustomTextsExportUrl = AgxDomainUrl + "services/customtexts/export";
        public const string CustomTextsImportUrl = AgxDomainUrl + "services/customtexts/import";

        protected BaseDataService()
        {
        }

        protected virtual async Task<bool> RefreshTokens()
        {
            PCLLogger.Info("BaseDataService.RefreshTokens()");

            bool platformOk = await AuthenticationManager.IsPlatformAvailable();
            if (!platformOk)
            {
                // The tokens are left as they are when the discovery endpoint cannot be reached.
                return false;
            }

            OAuth2Authenticator authenticator = AuthenticationManager.CreateAuthenticator();

            // New tokens reach User, and a saved account, only through this handler. The code
            // below checks only result.IsValid.
            authenticator.Completed += (sender, e) =>
            {
                if (AuthenticationManager.User != null && e.IsAuthenticated)
                    AuthenticationManager.UpdateAccount(e.Account);
            };

            try
            {
                if (AuthenticationManager.User != null)
                {
                    RefreshedTokenInfo result = await authenticator.RequestRefreshTokenAsync(AuthenticationManager.User.RefreshToken);
                    if (result.IsValid)
                    {
                        PCLLogger.Info($"BaseDataService.RefreshTokens response (expires in): {result.ExpireTimeSeconds}");
                        return true;
                    }
                    else
                    {
                        PCLLogger.Error($"Request completed successfully but refreshed token is invalid!");
                    }
                }
                
                // This is reached with no logged-in user or with an invalid refreshed token. The
                // exception is then handled by the catch below like any other failure.
                throw new UnauthorizedException();
            }
            catch (Exception e)
            {
                PCLLogger.Error(e);
                // Only a failure wrapping an AuthException reaches the caller, as an
                // UnauthorizedException. Every other error, including network errors, returns
                // false.
                if (e.InnerException is AuthException)
                {
                    UnauthorizedException authException = new UnauthorizedException();
                    PCLLogger.Error(authException);
                    throw authException;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
