/*
 * Hosts AppSyncFragment in a wizard-styled activity that starts with the soft keyboard hidden and
 * adds no behaviour of its own beyond creating that fragment.
 */
using Android.App;
using Android.Views;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    [Activity(WindowSoftInputMode = SoftInput.StateHidden, Theme = "@style/AppTheme.Wizard")]
    public class AppSyncActivity : BaseWizardActivity
    {
        /// <summary>
        /// Code value 2244 is public for callers; nothing in this class reads it.
        /// </summary>
        public static int APP_SYNC_ACTIVITY_RESULT_CODE = 2244;

        protected override Fragment CreateContainedFragment()
        {
            return AppSyncFragment.NewInstance();
        }
    }
}
