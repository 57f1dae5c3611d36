// Stand-in for Xamarin.Auth's Android sign-in page: an activity that plays the browser showing the sign-in server's form.
using System;
using System.Collections.Generic;
using System.Net.Http;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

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

    /// <summary>The sign-in form: the server's message, user name, keep me signed in, sign in; Back cancels the sign-in.</summary>
    [Activity(NoHistory = true)]
    public class WebAuthenticatorActivity : Activity
    {
        static readonly HttpClient httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        OAuth2Authenticator authenticator;
        TextView message;
        EditText username;
        CheckBox keepLogged;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            authenticator = OAuth2Authenticator.Showing;
            var page = new LinearLayout(this);
            page.AddView(message = new TextView(this) { Id = Android.Resource.Id.Message, Visibility = ViewStates.Gone });
            page.AddView(username = new EditText(this) { Id = Android.Resource.Id.Text1, Hint = "Username or e-mail" });
            page.AddView(keepLogged = new CheckBox(this) { Id = Android.Resource.Id.Checkbox, Text = "Keep me signed in" });
            var signIn = new Button(this) { Id = Android.Resource.Id.Button1, Text = "Sign in" };
            signIn.Click += SignIn;
            page.AddView(signIn);
            SetContentView(page);
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
            authenticator.OnCancelled();
        }

        async void SignIn(object sender, EventArgs args)
        {
            try
            {
                var form = new Dictionary<string, string> { ["username"] = username.Text };
                if (keepLogged.Checked)
                {
                    form["keep_logged"] = "on";
                }
                HttpResponseMessage response = await httpClient.PostAsync(await authenticator.GetInitialUrlAsync(), new FormUrlEncodedContent(form));
                if (response.Headers.Location == null && response.IsSuccessStatusCode)
                {
                    // The server kept the user on its page (an unknown name): show its message for another try.
                    message.Text = await response.Content.ReadAsStringAsync();
                    message.Visibility = ViewStates.Visible;
                    return;
                }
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
