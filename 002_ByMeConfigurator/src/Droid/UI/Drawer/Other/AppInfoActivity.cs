/*
 * Wizard-themed activity, resizing for the soft keyboard, whose contained fragment is a new
 * AppInfoFragment with no arguments.
 */
using Android.App;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    [Activity(Theme = "@style/AppTheme.Wizard", WindowSoftInputMode = Android.Views.SoftInput.AdjustResize)]
    public class AppInfoActivity : BaseWizardActivity
    {
        protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
        {
            return AppInfoFragment.NewInstance();
        }
    }
}
