/*
 * Hosts the backup menu wizard step for one device and passes the device UID from the launching
 * intent to the fragment it creates. Closing the wizard, when navigation isn't locked, first tells
 * the hosted backup fragment to disconnect and then finishes the activity.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidX.Fragment.App;
using AndroidX.LocalBroadcastManager.Content;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.UI.Common;
using Fragment = AndroidX.Fragment.App.Fragment;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    [Activity(Theme = "@style/AppTheme.Wizard")]
    public class BackupMenuActivity : BaseWizardActivity
    {


        public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.BackupMenuActivity.Extra.DeviceUID";

        protected override Fragment CreateContainedFragment()
        {
            return BackupMenuFragment.NewInstance(Intent.GetStringExtra(ExtraDeviceUID));
        }

        protected override void CloseButton_Click(object sender, EventArgs e)
        {
            // While NavigationLocked is set the click is ignored entirely: the fragment is not
            // disconnected and the activity stays open.
            if (!NavigationLocked)
            {
                FragmentManager fragMan = SupportFragmentManager;
                foreach (Fragment frag in fragMan.Fragments)
                {
                    // Only the first BackupMenuFragment found is disconnected, because the loop
                    // stops there.
                    if (frag is BackupMenuFragment)
                    {
                        ((BackupMenuFragment)frag).Disconnect(null);
                        break;
                    }
                }
             
                Finish();
            }
        }
    }
}
