/*
 * Shows a debug listing of the files and folders stored for one gateway. The title is built from
 * the device UID and optional index arguments, and once the text view is bound, UpdateInfo looks
 * up the gateway for the current user, walks the folder under its plant UID and model name, and
 * writes each name into the view.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public class BackupDebugFragment : BaseDrawerFragment
    {
        /// <summary>
        /// Both keys are protected, so subclasses can read the same arguments.
        /// </summary>
        protected const string ArgumentDeviceUID = "ByMeConfigurator.Droid.UI.BackupDebugFragment.Arguments.DeviceUID";
        protected const string ArgumentDeviceIndex = "ByMeConfigurator.Droid.UI.BackupDebugFragment.Arguments.DeviceIndex";

        TextView debugTV;

        public static BackupDebugFragment NewInstance(string deviceUID, string deviceIndex)
        {
            var fragment = new BackupDebugFragment();

            var arguments = new Bundle();
            arguments.PutString(ArgumentDeviceUID, deviceUID);
            arguments.PutString(ArgumentDeviceIndex, deviceIndex);
            fragment.Arguments = arguments;

            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }


        protected override void AttachEventHandlers()
        {
        }

        protected override void BindSubviews(View view)
        {
            debugTV = view.FindViewById<TextView>(Resource.Id.tv_debug);

            // Loading starts once debugTV is bound, so the listing always has its view to write to.
            UpdateInfo();
        }

        protected override void DetachEventHandlers()
        {
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_debug;
        }

        protected override string GetTitle()
        {
            // Example: device UID "ab12" with index "c" gives the title "AB12 (C)"; a blank index
            // leaves just "AB12".
            var name = Arguments.GetString(ArgumentDeviceUID).ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(Arguments.GetString(ArgumentDeviceIndex)))
            {
                name += " (" + Arguments.GetString(ArgumentDeviceIndex).ToUpperInvariant() + ")";
            }
            return name;
        }

        async void UpdateInfo()
        {
            var instance = ByMeApplication.GetInstance(Activity);

            var gateway = instance.GatewayRepository.GetGateway(AuthenticationManager.User, Arguments.GetString(ArgumentDeviceUID));
            // The folder is the plant UID followed by the model name, so the same model on
            // different plants gives different paths.
            var path = System.IO.Path.Combine(gateway.PlantUID, gateway.DeviceModelName);

            var files = await FileRepository.GetFilesAndFoldersNamesRecursively(path, 0);

            // With no entries the text view keeps the text from its layout; otherwise it is
            // cleared and filled with one name per line.
            if (files.Count > 0)
            {
                debugTV.Text = "";
                foreach (var f in files)
                {
                    debugTV.Text += f + System.Environment.NewLine;
                }
            }
        }
    }
}
