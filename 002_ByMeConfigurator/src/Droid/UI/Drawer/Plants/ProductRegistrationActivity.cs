/*
 * Hosts the product registration wizard for one plant. It reads the plant UID from the launching
 * intent's ExtraPlantUID and hands it to the intro fragment that the wizard base shows first.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    [Activity(Theme = "@style/AppTheme.Wizard", WindowSoftInputMode = SoftInput.AdjustPan)]
    public class ProductRegistrationActivity : BaseWizardActivity
    {
        public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI.ProductRegistrationActivity.Extra.PlantUID";

        protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
        {
            return ProductRegistrationIntroFragment.NewInstance(Intent.GetStringExtra(ExtraPlantUID));
        }
    }
}
