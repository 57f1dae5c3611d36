/*
 * Base for export wizard activities that carry a device UID as a string extra on the intent that
 * launched them.
 */
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public abstract class BaseTextFileExportActivity : BaseWizardActivity
    {
        public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.BaseTextFileExportActivity.Extra.DeviceUID";

        protected string DeviceUID
        {
            // Null when the activity has no intent or the extra was never put.
            get => Intent?.GetStringExtra(ExtraDeviceUID);
        }
    }
}
