/*
 * Wizard-themed activity that resizes for the soft keyboard and supplies a
 * PlantDeleteBatchFragment built for the activity's PlantUID as its contained fragment.
 */
using Android.App;
using AndroidX.Fragment.App;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    [Activity(Theme = "@style/AppTheme.Wizard", WindowSoftInputMode = Android.Views.SoftInput.AdjustResize)]
    public class PlantDeleteBatchActivity : BaseBatchActivity
    {
        protected override Fragment CreateContainedFragment()
        {
            return PlantDeleteBatchFragment.NewInstance(PlantUID);
        }
    }
}
