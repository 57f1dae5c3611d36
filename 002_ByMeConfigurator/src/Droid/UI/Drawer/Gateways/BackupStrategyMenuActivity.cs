/*
 * Hosts the backup strategy menu inside the wizard activity and builds that menu from the intent's
 * device UID and a flag that defaults to true when the extra is absent. Closing the wizard does
 * nothing while navigation is locked. Otherwise it disconnects the first persistent
 * gateway-connect fragment it finds and then finishes.
 */
using Android.App;
using AndroidX.Fragment.App;

using ByMeConfigurator.Droid.UI.Common;

using System;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    [Activity(Theme = "@style/AppTheme.Wizard")]
    public class BackupStrategyMenuActivity : BaseWizardActivity
    {
        public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.ImportBackupActivity.Extra.DeviceUID";
        public const string ExtraEtproEnabled = "ByMeConfigurator.Droid.UI.ImportBackupActivity.Extra.EtproEnabled";

        protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
        {
            // A missing EtproEnabled extra reads as true, so the menu keeps its Etpro and
            // plant-backup rows unless the caller passes false.
            return BackupStrategyMenuFragment.NewInstance(
                Intent.GetStringExtra(ExtraDeviceUID),
                Intent.GetBooleanExtra(ExtraEtproEnabled, true));
        }

        protected override void CloseButton_Click(object sender, EventArgs e)
        {
            if (this.NavigationLocked) return;
            var fragmentManager = this.SupportFragmentManager;
            // The search stops at the first matching fragment, so at most one connection is closed
            // before Finish.
            foreach (var f in fragmentManager.Fragments)
            {
                if (f is BasePersistentGatewayConnectFragment fragment)
                {
                    fragment.Disconnect();
                    break;
                }
            }

            Finish();
        }
    }
}
