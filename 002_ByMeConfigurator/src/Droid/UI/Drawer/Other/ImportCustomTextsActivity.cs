/*
 * Opens the custom-texts import screen, passing on the device UID read from the launching intent's
 * extra.
 */
using Android.App;
using Android.Views;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    [Activity(WindowSoftInputMode = SoftInput.StateHidden, Theme = "@style/AppTheme.Wizard")]
    public class ImportCustomTextsActivity : BaseTextFileImportActivity
    {
        protected override Fragment CreateContainedFragment()
        {
            return ImportCustomTextsFragment.NewInstance(DeviceUID);
        }
    }
}
