/*
 * Opens the plant sync wizard, passing the plant UID and a date/time flag from the intent extras
 * into PlantSyncStartFragment.
 */
using Android.App;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    [Activity(WindowSoftInputMode = Android.Views.SoftInput.AdjustResize, Theme = "@style/AppTheme.Wizard")]
    public class PlantSyncStartActivity : BaseWizardActivity
    {
        public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI." + nameof(PlantSyncStartActivity) + ".Extra.PlantUID";
        public const string ExtraShouldProceedWithDateTime = "ByMeConfigurator.Droid.UI." + nameof(PlantSyncStartActivity) + ".Extra.ExtraShouldProceedWithDateTime";

        protected override Fragment CreateContainedFragment()
        {
            // A missing boolean extra defaults to false, and a missing UID reaches the fragment as
            // null.
            return PlantSyncStartFragment.NewInstance(Intent.GetStringExtra(ExtraPlantUID), Intent.GetBooleanExtra(ExtraShouldProceedWithDateTime, false));
        }
    }
}
