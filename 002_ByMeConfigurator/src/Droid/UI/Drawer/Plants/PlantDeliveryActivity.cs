/*
 * A wizard-styled activity that hosts a PlantDeliveryFragment for the plant whose UID arrives in
 * the intent, with the soft keyboard kept hidden.
 */
using Android.App;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    [Activity(Theme = "@style/AppTheme.Wizard", WindowSoftInputMode = Android.Views.SoftInput.StateAlwaysHidden)]
    public class PlantDeliveryActivity : BaseWizardActivity
    {
        /// <summary>
        /// If the extra is missing, GetStringExtra returns null and the fragment receives null.
        /// </summary>
        public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI.PlantDeliveryActivity.Extra.PlantUID";

        protected override Fragment CreateContainedFragment()
        {
            return PlantDeliveryFragment.NewInstance(Intent.GetStringExtra(ExtraPlantUID));
        }
    }
}
