/*
 * Hosts a new CreatePlantMainFragment in the wizard activity base, with the soft keyboard kept
 * hidden when the window opens.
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
    [Activity(Theme = "@style/AppTheme.Wizard", WindowSoftInputMode = SoftInput.StateAlwaysHidden)]
    public class CreatePlantActivity : BaseWizardActivity
    {
        protected override Fragment CreateContainedFragment()
        {
            return new CreatePlantMainFragment();
        }
    }
}
