/*
 * Hosts the plant-deletion step in a wizard-styled activity. It reads the plant UID from the
 * intent extra and passes it to a PlantDeleteFragment, which removes the plant and reports the
 * outcome through the activity result.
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
    public class PlantDeleteActivity : BaseWizardActivity
    {
        #region Constants

        public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI." + nameof(PlantDeleteActivity) + ".Extra.PlantUID";

        #endregion

        #region BaseWizardActivity

        protected override Fragment CreateContainedFragment()
        {
            // The close button is hidden before the fragment is built, so the contained fragment
            // is what ends this activity.
            IsCloseButtonVisible = false;
            // A missing extra gives null, and NewInstance then leaves the key out of the
            // arguments.
            var plantUID = Intent.GetStringExtra(ExtraPlantUID);

            return PlantDeleteFragment.NewInstance(plantUID);
        }

        #endregion
    }
}
