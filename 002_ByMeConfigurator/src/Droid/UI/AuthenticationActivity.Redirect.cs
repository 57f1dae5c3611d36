using System;
using Android.App;
using Android.Content;
using ByMeConfigurator.Common.Service;
using Xamarin.Auth;

namespace ByMeConfigurator.Droid.UI
{
    /// <summary>
    /// The other half of the sign-in: restarting it, and the redirect to the app's scheme that
    /// arrives as this activity's Intent.Data.
    /// </summary>
    [IntentFilter(new[] { Intent.ActionView }, DataScheme = AuthenticationManager.RedirectUrlSchema)]
    public partial class AuthenticationActivity
    {
        /// <summary>
        /// The authenticator whose sign-in page is open, waiting for the redirect.
        /// </summary>
        private static OAuth2Authenticator pendingAuthenticator;

        private void RestartAuthenticator()
        {
            RunOnUiThread(() => StartAuthenticator());
        }

        /// <summary>
        /// The pending authenticator exchanges the code and raises Completed or Error; a redirect
        /// that no sign-in waits for starts a new sign-in.
        /// </summary>
        protected override async void OnStart()
        {
            base.OnStart();

            var redirectUri = Intent.Data;
            if (redirectUri == null)
            {
                return;
            }
            if (pendingAuthenticator != null && await pendingAuthenticator.OnPageLoading(new Uri(redirectUri.ToString())))
            {
                pendingAuthenticator = null;
                Finish();
            }
            else
            {
                RestartAuthenticator();
            }
        }
    }
}
