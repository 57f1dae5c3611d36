/*
 * Opens the developer options screen inside the wizard shell, which supplies the close button,
 * navigation locking and the drawer container for DeveloperOptionsFragment.
 */
using Android.App;
using Android.Views;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
	[Activity(Theme = "@style/AppTheme.Wizard", WindowSoftInputMode = SoftInput.StateAlwaysHidden)]
	public class DeveloperOptionsActivity : BaseWizardActivity
    {
		protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
		{
			return DeveloperOptionsFragment.NewInstance();
		}
	}
}
