/*
 * Hosts a ClonePlantFragment in a wizard-styled activity, passing on the plant UID from the
 * launching intent.
 */
using AndroidX.Fragment.App;
using Android.App;
using ByMeConfigurator.Droid.UI.Common;
using Android.OS;
using Android.Views;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
	[Activity(WindowSoftInputMode = SoftInput.AdjustResize, Theme = "@style/AppTheme.Wizard")]
	public class ClonePlantActivity : BaseWizardActivity
	{
		public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI.ClonePlantActivity.Extra.PlantUID";

		protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
		{
            // If the extra is absent, plantUID is null and the fragment gets no UID argument.
            var plantUID = this.Intent.GetStringExtra(ExtraPlantUID);
			return ClonePlantFragment.NewInstance(plantUID);
		}
	}
}
