// Stand-in for Xamarin.Auth's Android sign-in page: an activity that plays the browser for the authorize request.
using System;
using System.Net.Http;
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Auth
{
    public partial class OAuth2Authenticator
    {
        internal static OAuth2Authenticator Showing;

        /// <summary>The sign-in page: an activity that sends the authorize request and follows its redirect to the app's scheme.</summary>
        public Intent GetUI(Context context)
        {
            Showing = this;
            return new Intent(context, typeof(WebAuthenticatorActivity));
        }
    }

    [Activity(NoHistory = true)]
    public class WebAuthenticatorActivity : Activity
    {
        static readonly HttpClient httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            OAuth2Authenticator authenticator = OAuth2Authenticator.Showing;
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(await authenticator.GetInitialUrlAsync());
                Uri location = response.Headers.Location ?? throw new AuthException("The sign-in page answered " + (int)response.StatusCode);
                StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(location.AbsoluteUri)));
            }
            catch (Exception e)
            {
                authenticator.OnError(e);
            }
            Finish();
        }
    }
}
