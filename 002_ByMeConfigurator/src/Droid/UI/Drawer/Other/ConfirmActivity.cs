/*
 * Builds a ConfirmFragment from the title and text extras of the launching intent; that fragment
 * sets Ok or Canceled as this activity's result and finishes it.
 */
using Android.App;
using Android.Views;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    [Activity(Theme = "@style/AppTheme.Wizard")]
    public class ConfirmActivity : BaseWizardActivity
    {
        public const string ExtraTitle = "ByMeConfigurator.Droid.UI.ConfirmActivity.Extra.ExtraTitle";
        public const string ExtraText = "ByMeConfigurator.Droid.UI.ConfirmActivity.Extra.ExtraText";

        protected override Fragment CreateContainedFragment()
        {
            // Extras that are missing arrive as null, and the fragment shows empty text for them.
            return ConfirmFragment.NewInstance(this.Intent.GetStringExtra(ExtraTitle), this.Intent.GetStringExtra(ExtraText));
        }
    }
}
