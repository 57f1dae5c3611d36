/*
 * Wizard activity that opens EditPlantFragment for the plant whose UID the caller puts under
 * ExtraPlantUID, always passing the PRO plant type.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    [Activity(Theme = "@style/AppTheme.Wizard", WindowSoftInputMode = SoftInput.StateAlwaysHidden)]
    public class EditPlantActivity : BaseWizardActivity
    {
        public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI.EditPlantActivity.Extra.PlantUID";

        protected override Fragment CreateContainedFragment()
        {
            // If the caller omitted the extra, GetStringExtra yields null and that null is passed
            // as the UID.
            return EditPlantFragment.NewInstance(
                this.Intent.GetStringExtra(EditPlantActivity.ExtraPlantUID),
                Plant.PlantType.PRO
            );
        }
    }
}
