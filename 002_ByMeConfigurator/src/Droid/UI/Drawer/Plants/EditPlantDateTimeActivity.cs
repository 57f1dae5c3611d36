/*
 * Wizard activity that opens EditPlantDateTimeFragment with a master device UID and a plant UID,
 * both read from the launching intent's extras under the two keys declared here.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    [Activity(Theme = "@style/AppTheme.Wizard")]
    public class EditPlantDateTimeActivity : BaseWizardActivity
    {
        public const string ExtraMasterDeviceUID = "ByMeConfigurator.Droid.UI.EditPlantDateTimeActivity.Extra.MasterDeviceUID";
        public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI.EditPlantDateTimeActivity.Extra.PlantUID";

        protected override Fragment CreateContainedFragment()
        {
            // The extras are passed in this order, master device first and plant second; either
            // one is null when the caller omitted it.
            return EditPlantDateTimeFragment.NewInstance(
                this.Intent.GetStringExtra(ExtraMasterDeviceUID),
                this.Intent.GetStringExtra(ExtraPlantUID)
            );
        }
    }
}
