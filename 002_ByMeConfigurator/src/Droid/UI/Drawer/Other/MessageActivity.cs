/*
 * Shows a single-button message built from title, text and optional button-label extras, using
 * MessageFragment.
 */
using Android.App;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    [Activity(Theme = "@style/AppTheme.Wizard")]
    public class MessageActivity : BaseWizardActivity
    {
        public const string ExtraTitle = "ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraTitle";
        public const string ExtraText = "ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraText";
        public const string ExtraButtonLabel = "ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraButtonLabel";

        protected override Fragment CreateContainedFragment()
        {
            // A missing label extra arrives as null, and the fragment then keeps the layout's own
            // button text.
            return MessageFragment.NewInstance(this.Intent.GetStringExtra(ExtraTitle), this.Intent.GetStringExtra(ExtraText), this.Intent.GetStringExtra(ExtraButtonLabel));
        }

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set after base.OnCreate, so the base's setup runs first.
            this.IsCloseButtonVisible = false;
        }
    }
}
