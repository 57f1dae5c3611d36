/*
 * Wizard-themed activity that builds its PlantSynchronizationBatchFragment from the plant UID and
 * two intent extras. The first is a flag for continuing to the date and time step, which defaults
 * to false. The second is a JSON list of SIP associations to enable, passed through unchanged as a
 * string.
 */
using Android.App;
using AndroidX.Fragment.App;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    [Activity(Theme = "@style/AppTheme.Wizard", WindowSoftInputMode = Android.Views.SoftInput.AdjustResize)]
    public class PlantSynchronizationBatchActivity : BaseBatchActivity
    {
        public const string ExtraShouldProceedWithDateTime = "ByMeConfigurator.Droid.UI.PlantSynchronizationBatchActivity.Extra.ExtraShouldProceedWithDateTime";
        public const string ExtraListMtsToEnable = "ByMeConfigurator.Droid.UI.PlantSynchronizationBatchActivity.Extra.ExtraListMtsToEnable";

        protected override Fragment CreateContainedFragment()
        {
            string mtsIdsJson = Intent.GetStringExtra(ExtraListMtsToEnable);
            return PlantSynchronizationBatchFragment.NewInstance(PlantUID, Intent.GetBooleanExtra(ExtraShouldProceedWithDateTime, false), mtsIdsJson);
        }
    }
}
