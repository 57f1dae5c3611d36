/*
 * Hosts the plant-disassociation step in a wizard-styled activity. It hides the close button and
 * passes the plant UID from the intent extra to a PlantRemoveAssociationFragment, which ends the
 * activity with the result PlantMaintainanceFragment reads.
 */
using Android.App;
using Android.Content.PM;
using Android.Views;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    [Activity(WindowSoftInputMode = SoftInput.AdjustResize, Theme = "@style/AppTheme.Wizard")]
    public class PlantRemoveAssociationActivity : BaseWizardActivity
    {
        #region Constants

        public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI." + nameof(PlantRemoveAssociationActivity) + ".Extra.PlantUID";

        #endregion

        #region BaseWizardActivity

        protected override Fragment CreateContainedFragment()
        {
            IsCloseButtonVisible = false;
            // A missing extra gives null, and NewInstance then leaves the key out of the
            // arguments.
            var plantUID = Intent.GetStringExtra(ExtraPlantUID);

            return PlantRemoveAssociationFragment.NewInstance(plantUID);
        }

        #endregion
    }
}
