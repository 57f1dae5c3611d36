/*
 * Base for import wizard activities that read a device UID string extra; its key text equals the
 * export activity's key, so one extra serves both.
 */
using ByMeConfigurator.Droid.UI.Common;
using static ByMeConfigurator.Droid.UI.Common.BaseWizardActivity;

namespace ByMeConfigurator.Droid.UI.Drawer.Other
{
    public abstract class BaseTextFileImportActivity : BaseWizardActivity
    {
        public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.BaseTextFileExportActivity.Extra.DeviceUID";

        protected string DeviceUID
        {
            // Null when there is no intent or the extra is absent.
            get => Intent?.GetStringExtra(ExtraDeviceUID);
        }
    }
}
