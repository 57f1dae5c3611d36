/*
 * A wizard-styled activity that hosts a SipConfigFragment. It passes the device UID, the plant UID
 * under the batch activities' shared key, and the ExtraShouldProceedWithDateTime flag, which is
 * false when the intent lacks it.
 */
using Android.App;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Batch;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    [Activity(Theme = "@style/AppTheme.Wizard")]
    public class SipConfigActivity : BaseWizardActivity
    {
        public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.SipConfigActivity.Extra.DeviceUID";

        protected override Fragment CreateContainedFragment()
        {
            return SipConfigFragment.NewInstance(Intent.GetStringExtra(ExtraDeviceUID), Intent.GetStringExtra(BaseBatchActivity.ExtraPlantUID), Intent.GetBooleanExtra(PlantSynchronizationBatchActivity.ExtraShouldProceedWithDateTime, false));
        }
    }
}
