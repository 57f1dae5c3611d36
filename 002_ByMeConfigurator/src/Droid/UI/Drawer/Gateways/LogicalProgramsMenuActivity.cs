/*
 * Hosts the logical programs menu wizard for one gateway and disconnects its gateway connection
 * when the user closes it.
 */
using Android.App;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    [Activity(Theme = "@style/AppTheme.Wizard")]
    public class LogicalProgramsMenuActivity : BaseWizardActivity
    {
        public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.LogicalProgramsMenuActivity.Extra.DeviceUID";

        protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
        {
            // The device UID comes from the intent extra ExtraDeviceUID that starts this activity.
            return LogicalProgramsMenuFragment.NewInstance(Intent.GetStringExtra(ExtraDeviceUID));
        }

        protected override void CloseButton_Click(object sender, System.EventArgs e)
        {
            // While navigation is locked the close button does nothing.
            if (!NavigationLocked)
            {
                var manager = SupportFragmentManager;
                // Only the first BasePersistentGatewayConnectFragment found is disconnected before
                // the activity finishes.
                foreach (var f in manager.Fragments)
                {
                    var pFragment = f as BasePersistentGatewayConnectFragment;
                    if (pFragment != null)
                    {
                        pFragment.Disconnect();
                        break;
                    }
                }

                this.Finish();
            }
        }
    }
}
