/*
 * Shows the application name and full version, taken from the application's info object, plus an
 * underlined privacy policy label. Tapping the label opens the policy URL in a viewer app.
 * BindSubviews fills the text views, and the click handler is attached and detached in the
 * matching handler hooks.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Droid.Model;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public class AppInfoFragment : BaseDrawerFragment
    {
        private TextView appVersionTV;
        private TextView appNameTV;
        private TextView privacyTV;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_app_info;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.byme_app_info_title);
        }

        public static AppInfoFragment NewInstance()
        {
            AppInfoFragment fragment = new AppInfoFragment();
            return fragment;
        }

        protected override void BindSubviews(View view)
        {
            this.appVersionTV = view.FindViewById<TextView>(Resource.Id.app_versions_tv);
            this.appNameTV = view.FindViewById<TextView>(Resource.Id.app_name_tv);
            this.privacyTV = view.FindViewById<TextView>(Resource.Id.privacy_tv);

            AndroidApplicationInfo infos = (Activity?.Application as ByMeApplication).ViewProApplicationInfo;
            this.appVersionTV.Text = infos.FullApplicationVersion;
            this.appNameTV.Text = infos.ApplicationName;

            this.privacyTV.Text = Activity.GetString(Resource.String.byme_privacy_policy);

            // The span covers the whole text, from 0 to its length, so the full label is
            // underlined; it uses span flags of 0.
            var spannableString = new SpannableString(this.privacyTV.Text);
            spannableString.SetSpan(new UnderlineSpan(), 0, this.privacyTV.Text.Length, (SpanTypes)0);
            // TextFormatted replaces the plain Text set above with the underlined copy.
            this.privacyTV.TextFormatted = spannableString;
        }

        protected override void AttachEventHandlers()
        {
            this.privacyTV.Click += PrivacyTV_Click;
        }

        protected override void DetachEventHandlers()
        {
            this.privacyTV.Click -= PrivacyTV_Click;
        }

        private void PrivacyTV_Click(object sender, EventArgs e)
        {
            // ACTION_VIEW with the URL from resources lets the system pick an app, usually a
            // browser, to show the policy.
            Intent browserIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(GetString(Resource.String.byme_privacy_policy_url)));

            StartActivity(browserIntent);
        }
    }
}
