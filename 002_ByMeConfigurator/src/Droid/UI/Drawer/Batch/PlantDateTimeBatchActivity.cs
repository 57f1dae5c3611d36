/*
 * Wizard activity that reads the plant, master device and serialized date/time settings strings
 * from its launching intent and hands them to the date/time batch fragment it hosts.
 */
using Android.App;
using AndroidX.Fragment.App;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    [Activity(Theme = "@style/AppTheme.Wizard", WindowSoftInputMode = Android.Views.SoftInput.StateAlwaysHidden)]
    public class PlantDateTimeBatchActivity : BaseBatchActivity
    {
        public const string ExtraMasterDeviceUID = "ByMeConfigurator.Droid.UI.PlantDateTimeBatchActivity.Extra.ExtraMasterDeviceUID";
        public const string ExtraDateTimeSettings = "ByMeConfigurator.Droid.UI.PlantDateTimeBatchActivity.Extra.ExtraDateTimeSettings";

        protected string MasterDeviceUID
        {
            get { return Intent?.GetStringExtra(ExtraMasterDeviceUID); }
        }

        protected string DateTimeSettingsString
        {
            get { return Intent?.GetStringExtra(ExtraDateTimeSettings); }
        }

        /// <summary>
        /// Each extra is passed through as read, so a missing one arrives as null; the settings
        /// string is only parsed later, in the fragment's OnCreate.
        /// </summary>
        protected override Fragment CreateContainedFragment()
        {
            return PlantDateTimeBatchFragment.NewInstance(PlantUID, MasterDeviceUID, DateTimeSettingsString);
        }
    }
}
