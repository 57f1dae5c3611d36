/*
 * Abstract base for the plant batch wizard screens; PlantUID is the intent's string extra under
 * ExtraPlantUID, or null when absent.
 */
using Android.App;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    public abstract class BaseBatchActivity : BaseWizardActivity
    {
        public const string ExtraPlantUID = "ByMeConfigurator.Droid.UI.BaseBatchActivity.Extra.PlantUID";

        protected string PlantUID
        {
            get { return Intent?.GetStringExtra(ExtraPlantUID); }
        }
    }
}
