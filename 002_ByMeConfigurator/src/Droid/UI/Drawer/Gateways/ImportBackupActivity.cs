/*
 * Wizard activity that hosts an ImportBackupFragment for the device UID passed in its intent
 * extra. Unless navigation is locked, its close button disconnects the first BackupMenuFragment
 * found among the support fragments and then finishes the activity.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Gateways;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    [Activity(Theme = "@style/AppTheme.Wizard")]
    public class ImportBackupActivity : BaseWizardActivity
    {

        public const string ExtraDeviceUID = "ByMeConfigurator.Droid.UI.ImportBackupActivity.Extra.DeviceUID";

        protected override AndroidX.Fragment.App.Fragment CreateContainedFragment()
        {
            return ImportBackupFragment.NewInstance(Intent.GetStringExtra(ExtraDeviceUID), false);
        }

        /// <summary>
        /// Does nothing while navigation is locked; otherwise at most one BackupMenuFragment is
        /// disconnected before finishing.
        /// </summary>
        protected override void CloseButton_Click(object sender, EventArgs e)
        {
            if (!NavigationLocked)
            {

            
            var manager = SupportFragmentManager;

            foreach (var fragment in manager.Fragments) 
            {
                if (fragment is BackupMenuFragment)
                {
                    ((BackupMenuFragment)fragment).Disconnect();
                        break;
                }
            }

                Finish();
            }
        }
    }
}
