/*
 * Shows the backup choices for one gateway: import a stored backup, import an Etpro backup file,
 * or clone the plant from a backup. NewInstance stores the device UID and a flag in the fragment
 * arguments, and OnCreate reads them back. The flag then decides the title and whether the Etpro
 * and plant-backup rows stay visible. Each button pushes the matching import fragment with the
 * same device UID.
 */
using Android.OS;
using Android.Views;
using Android.Widget;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public class BackupStrategyMenuFragment : BaseDrawerFragment
    {
        private Button importBackup;
        private Button importBackupEtpro;
        private Button cloneFromBackup;

        /// <summary>
        /// Bundle keys shared by NewInstance and OnCreate; renaming one without the other silently
        /// loses the argument.
        /// </summary>
        private static string DeviceUidKey = "device_uid";
        private static string IsAgKey = "IsAgKey";

        private string deviceUid;
        private bool isAg;

        public static BackupStrategyMenuFragment NewInstance(string deviceUID, bool isAg)
        {
            var fragment = new BackupStrategyMenuFragment();
            var args = new Bundle();
            args.PutString(DeviceUidKey, deviceUID);
            args.PutBoolean(IsAgKey, isAg);
            fragment.Arguments = args;
            return fragment;
        }

        protected override int GetLayoutResourceId() => Resource.Layout.fragment_backup_menu;

        protected override string GetTitle()
        {
            // Relies on isAg having been read from the arguments in OnCreate; until then the field
            // is false and the non-ag title would be used.
            return isAg ? Activity.GetString(Resource.String.action_backup_menu_title_ag) : Activity.GetString(Resource.String.action_backup_menu_title_new);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Arguments must have been set, as NewInstance does. A missing key reads as null for
            // the UID and false for the flag.
            deviceUid = Arguments.GetString(DeviceUidKey);
            isAg = Arguments.GetBoolean(IsAgKey);
        }

        protected override void AttachEventHandlers()
        {
            importBackup.Click += ImportBackup_Click;
            importBackupEtpro.Click += ImportEtproBackup_Click;
            cloneFromBackup.Click += CloneFromBackup_Click;
        }

        private void CloneFromBackup_Click(object sender, System.EventArgs e)
        {
            // Clone and plain import share ImportBackupFragment; the second argument true switches
            // it into clone mode.
            PushFragment(ImportBackupFragment.NewInstance(deviceUid, true));
        }

        private void ImportBackup_Click(object sender, System.EventArgs e)
        {
            PushFragment(ImportBackupFragment.NewInstance(deviceUid, false));
        }

        private void ImportEtproBackup_Click(object sender, System.EventArgs e)
        {
            // The Etpro import takes only the device UID and has no clone variant.
            PushFragment(ImportBackupEtproFragment.NewInstance(deviceUid));
        }

        protected override void DetachEventHandlers()
        {
            importBackup.Click -= ImportBackup_Click;
            importBackupEtpro.Click -= ImportEtproBackup_Click;
            cloneFromBackup.Click -= CloneFromBackup_Click;
        }

        protected override void BindSubviews(View view)
        {
            importBackup = view.FindViewById<Button>(Resource.Id.importBackupButton);
            importBackupEtpro = view.FindViewById<Button>(Resource.Id.importBackupEtproButton);
            cloneFromBackup = view.FindViewById<Button>(Resource.Id.cloneFromBackupButton);
            // When the flag is false, the Etpro and save-plant-backup containers are removed from
            // the layout. The buttons inside them are still bound, and their handlers are still
            // attached.
            if (!isAg)
            {
                view.FindViewById<LinearLayout>(Resource.Id.etpro_layout).Visibility = Android.Views.ViewStates.Gone;
                view.FindViewById<LinearLayout>(Resource.Id.saveplantbackup_layout).Visibility = Android.Views.ViewStates.Gone;
            }
        }
    }
}
