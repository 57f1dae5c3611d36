using Android.App;
using Android.Views;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    [Activity(WindowSoftInputMode = SoftInput.AdjustResize, Theme = "@style/AppTheme.Wizard")]
    public class PlantReportActivity : BaseWizardActivity
    {
        public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI.PlantReportActivity.Extra.PlantUID";
        public const string ExtraAgUID = "ByMeConfigurator.Droid.UI.PlantReportActivity.Extra.AgUID";

        protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
        {
            // Passes the AG UID first, then the plant UID, matching NewInstance's parameter order.
            return PlantReportFragment.NewInstance(this.Intent.GetStringExtra(ExtraAgUID), this.Intent.GetStringExtra(ExtraPlantUID));
        }
    }
}
