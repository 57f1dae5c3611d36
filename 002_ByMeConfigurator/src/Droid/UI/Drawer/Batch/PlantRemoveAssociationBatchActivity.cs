/*
 * Wizard-themed activity, resizing for the soft keyboard, that supplies a
 * PlantRemoveAssociationBatchFragment built from the activity's PlantUID as its contained
 * fragment.
 */
using Android.App;
using AndroidX.Fragment.App;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    [Activity(Theme = "@style/AppTheme.Wizard", WindowSoftInputMode = Android.Views.SoftInput.AdjustResize)]
    public class PlantRemoveAssociationBatchActivity : BaseBatchActivity
    {
        protected override Fragment CreateContainedFragment()
        {
            return PlantRemoveAssociationBatchFragment.NewInstance(PlantUID);
        }
    }
}
