/*
 * Shows maintenance actions for one gateway, identified by the UID in the fragment arguments, and
 * sends each button to the activity that carries it out. OnCreate finds the gateway in the
 * association and gateway repositories or, failing that, through local IP discovery. OnStart then
 * shows or hides buttons depending on whether this gateway is the connected one, is associated, or
 * is Bluetooth. Deleting runs as a chain: a model-specific confirmation, then
 * DeleteGatewayActivity started for a result, then OnActivityResult, an optional forced removal,
 * an optional plant sync prompt, and finally broadcasts and popping the fragment stack.
 * ConnectionController is assigned from outside and may be null, so each use checks it first.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Common;
using System;
using System.Threading.Tasks;
using LibIpConnector.Model;
using ByMeConfigurator.Droid.UI.Drawer.Plants;
using System.Collections.Generic;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public class GatewayMaintainanceFragment : BaseDrawerFragment, IConnectionInitiator
    {

        /// <summary>
        /// Bundle key under which NewInstance stores the gateway UID that ReloadDevice reads back;
        /// keeping it in the arguments lets the UID survive fragment re-creation.
        /// </summary>
        private const string ArgumentDeviceUID = "ByMeConfigurator.Droid.UI.GatewayMaintainanceFragment.Arguments.DeviceUID";

        protected Button updateButton, thirdPartyButton, deleteButton, backupButton, logicalProgramsButton;
        private LinearLayout buttonsLL;

        private ByMeHelper bymeHelper;

        /// <summary>
        /// Gateway shown by this screen; stays null when ReloadDevice finds it neither in the
        /// repository nor in local discovery, and UpdateButtonsStateBasedOnConnection then hides
        /// the whole button container.
        /// </summary>
        private BaseByMeGateway device;
        private bool isAssociated;

        /// <summary>
        /// Passed with DeleteGatewayActivity so OnActivityResult can tell its result apart from
        /// others, which go to the base implementation.
        /// </summary>
        private const int RequestCodeDeleteGateway = 21;

        /// <summary>
        /// Filled by DoRemoveGateway with the plant's remaining non-Bluetooth gateways after a
        /// removal.
        /// </summary>
        private List<ByMeGateway> gatewaysInPlant = new List<ByMeGateway>();


        /// <summary>
        /// Stores only the gateway's UID, not the object; the gateway is looked up again in
        /// OnCreate through ReloadDevice.
        /// </summary>
        public static GatewayMaintainanceFragment NewInstance(BaseByMeGateway gateway)
        {
            var fragment = new GatewayMaintainanceFragment();
            Bundle arguments = new Bundle();
            arguments.PutString(ArgumentDeviceUID, gateway.DeviceUID);
            fragment.Arguments = arguments;
            return fragment;
        }

        /// <summary>
        /// Set by whoever hosts this fragment; when null, disconnect steps are skipped and button
        /// visibility follows association state only.
        /// </summary>
        public IConnectionController ConnectionController
        {
            get;set;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            // Runs before the view exists, so device is already resolved when the title and
            // OnStart's button update need it.
            ReloadDevice();
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // bymeHelper is used only by the delete flow in OnActivityResult and DoRemoveGateway,
            // which run after this point.
            bymeHelper = new ByMeHelper((ByMeApplication)Context.ApplicationContext);
        }

        public override void OnStart()
        {
            base.OnStart();

            // Re-evaluated on every start, so returning from a child activity refreshes which
            // buttons show.
            UpdateButtonsStateBasedOnConnection();
        }

        /// <summary>
        /// Handles DeleteGatewayActivity's outcome: Ok removes the gateway normally, a failure
        /// carrying the permission-denied extra ends silently, and any other failure offers a
        /// forced removal.
        /// </summary>
        public override async void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            if (requestCode == RequestCodeDeleteGateway)
            {  
                if (resultCode == (int)Result.Ok)
                {
                    await DoRemoveGateway();
                }
                else
                {
                    // A null data intent counts as a plain failure and reaches the continue-anyway
                    // dialog below.
                    if(data != null && data.GetBooleanExtra(BaseGatewayConnectFragment.PermissionDeniedExtra, false))
                    {
                        return;
                    }

                    var dialog = new ByMeAlertDialog(Activity, false);
                    dialog.SetMessage(GetString(Resource.String.deleteGateway_fail));
                    dialog.SetNegativeButton(GetString(Resource.String.button_continueAnyway), async (s, evt) =>
                    {
                        dialog.Hide();
                        // In offline mode the repositories are not refreshed and success is
                        // assumed; online, a failed refresh leads straight to the no-access
                        // message.
                        bool success = VCloudDataService.Instance.OfflineMode || await bymeHelper.UpdateRepositories(false);

                        // Forced removal needs the plant to grant installer access; for example,
                        // offline mode with IsInstallerAccessAllowed false still ends in the
                        // no-access dialog.
                        if(success && ((ByMeApplication)Context.ApplicationContext).PlantRepository.GetPlant(AuthenticationManager.User, device.PlantUID).IsInstallerAccessAllowed)
                        {
                            await DoRemoveGateway(true);
                        }
                        else
                        {
                            var unauthorizedDialog = new ByMeAlertDialog(Activity, false);
                            unauthorizedDialog.SetMessage(GetString(Resource.String.deleteGateway_cloudNoAccess));
                            unauthorizedDialog.SetNeutralButton(GetString(global::Android.Resource.String.No), (s1, evt1) => {
                                unauthorizedDialog.Hide();
                            });
                            unauthorizedDialog.Show();
                        }
                        
                    });
                    // The No button has no handler, so dismissing leaves the gateway in the plant.
                    dialog.SetNeutralButton(GetString(global::Android.Resource.String.No), null);
                    dialog.Show();
                }
            }
            else
            {
                base.OnActivityResult(requestCode, resultCode, data);
            }
        }

        protected override void BindSubviews(View view)
        {
            logicalProgramsButton = view.FindViewById<Button>(Resource.Id.logicalprograms_button);
            deleteButton = view.FindViewById<Button>(Resource.Id.delete_button);
            backupButton = view.FindViewById<Button>(Resource.Id.backup_button);
            thirdPartyButton = view.FindViewById<Button>(Resource.Id.thirdparty_button);
            updateButton = view.FindViewById<Button>(Resource.Id.update_button);
            buttonsLL = view.FindViewById<LinearLayout>(Resource.Id.ll_buttons);
        }

        /// <summary>
        /// Falls back to the generic gateway menu title when reading DisplayName throws, such as
        /// when ReloadDevice left device null.
        /// </summary>
        protected override string GetTitle()
        {
            try
            {
                return device.DisplayName;
            }
            catch
            {
                return Activity.GetString(Resource.String.gatewayMenu_title);
            }

        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_gatewaymaintainance;

        }

        /// <summary>
        /// Each handler added here is removed in DetachEventHandlers; a new button needs both
        /// lines.
        /// </summary>
        protected override void AttachEventHandlers()
        {
            deleteButton.Click += DeleteButton_Click;
            backupButton.Click += BackupButton_Click;
            logicalProgramsButton.Click += LogicalProgramsButton_Click;
            thirdPartyButton.Click += ThirdPartyButton_Click;
            updateButton.Click += UpdateButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            deleteButton.Click -= DeleteButton_Click;
            backupButton.Click -= BackupButton_Click;
            logicalProgramsButton.Click -= LogicalProgramsButton_Click;
            thirdPartyButton.Click -= ThirdPartyButton_Click;
            updateButton.Click -= UpdateButton_Click;
        }

        void DeleteButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug((sender as Button).Text + " button pressed", false);

            // Default text for models not in the switch; model strings must match exactly, so "AG+
            // Full Mount" shares the AG+ message while any other spelling gets this default.
            string deleteConfirmMessage = GetString(Resource.String.deleteGateway_mts_adhocConfirm);
            switch (device.Model)
            {
                case "MTS10":
                    deleteConfirmMessage = GetString(Resource.String.deleteGateway_mts10_confirm);
                    break;
                case "MTS7":
                    deleteConfirmMessage = GetString(Resource.String.deleteGateway_mts7_confirm);
                    break;
                case "MTS4":
                    deleteConfirmMessage = GetString(Resource.String.deleteGateway_mts4_confirm);
                    break;
                case "AG":
                    deleteConfirmMessage = GetString(Resource.String.deleteGateway_ag_confirm);
                    break;
                case "AG+":
                case "AG+ Full Mount":
                    deleteConfirmMessage = GetString(Resource.String.deleteGateway_agplus_confirm);
                    break;
                case "SAIG":
                    deleteConfirmMessage = GetString(Resource.String.deleteGateway_saig_confirm);
                    break;
                case "VG2F+":
                    deleteConfirmMessage = GetString(Resource.String.deleteGateway_vg2fplus_confirm);
                    break;
                case "VGIP":
                    deleteConfirmMessage = GetString(Resource.String.deleteGateway_vgip_confirm);
                    break;
            }

            var dialog = new ByMeAlertDialog(Activity, true);
            dialog.SetMessage(deleteConfirmMessage);
            // Disconnects this gateway and refreshes the buttons before starting
            // DeleteGatewayActivity; its result comes back to OnActivityResult under
            // RequestCodeDeleteGateway.
            dialog.SetNegativeButton(GetString(Resource.String.button_continueAnyway), delegate
            {
                // disconnect if we are connected to this device
                if (ConnectionController != null)
                {
                    ConnectionController.Disconnect(device);
                    UpdateButtonsStateBasedOnConnection();
                }

                var intent = new Intent(this.Context, typeof(DeleteGatewayActivity));
                intent.PutExtra(DeleteGatewayActivity.ExtraDeviceUID, device.DeviceUID);
                StartActivityForResult(intent, RequestCodeDeleteGateway);

            });
            dialog.SetNeutralButton(GetString(global::Android.Resource.String.No), null);
            dialog.Show();
        }

        /// <summary>
        /// Removes the gateway through ByMeHelper, forced after the user chose to continue past a
        /// failed delete. It then picks the follow-up from the plant's remaining gateways: any
        /// non-Bluetooth gateway left brings up the sync prompt, and none goes straight to
        /// completion. For example, a plant left with only one Bluetooth gateway gives Count 0 and
        /// completes at once.
        /// </summary>
        private async Task DoRemoveGateway(bool forced = false)
        {

            bool removeResult = await bymeHelper.RemoveDeviceFromPlant(device, forced);

            var gatewayRepository = ((ByMeApplication)Context.ApplicationContext).GatewayRepository;

            gatewaysInPlant = gatewayRepository.GetGateways(AuthenticationManager.User, device.PlantUID).FindAll(d => d.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth);

            if (gatewaysInPlant.Count > 0)
            {
                ShowSyncDialog();
            }
            else
            {
                DeviceRemoveCompleted();
            }

            return;
        }

        /// <summary>
        /// Both buttons end in DeviceRemoveCompleted, so the fragment stack is popped whatever the
        /// user picks. Sync now also disconnects whichever gateway is connected and starts a plant
        /// sync with the flag to proceed with date and time.
        /// </summary>
        private void ShowSyncDialog()
        {
            var dialog = new ByMeAlertDialog(Activity, false);
            dialog.SetMessage(GetString(Resource.String.deleteGateway_askSyncPlantDate));
            dialog.SetPositiveButton(GetString(Resource.String.syncNow_title), (s, evt) =>
            {
                dialog.Hide();
                if (ConnectionController != null)
                {
                    ConnectionController.Disconnect(ConnectionController.ConnectedDeviceUID);
                }
                var intent = new Intent(Activity, typeof(PlantSyncStartActivity));
                intent.PutExtra(PlantSyncStartActivity.ExtraPlantUID, device.PlantUID);
                intent.PutExtra(PlantSyncStartActivity.ExtraShouldProceedWithDateTime, true);
                StartActivity(intent);

                DeviceRemoveCompleted();

            });
            dialog.SetNeutralButton(GetString(Resource.String.understand), (s, evt) =>
            {
                dialog.Hide();
                DeviceRemoveCompleted();
            });
            dialog.Show();
        }

        /// <summary>
        /// The two broadcasts make gateway lists and connection status views reload after the
        /// removal.
        /// </summary>
        private void DeviceRemoveCompleted()
        {
            //notify gateway list to reload
            BroadcastEventManager.SendGatewayRepositoryUpdatedBroadcast(Activity);
            BroadcastEventManager.SendConnectionStatusUpdatedBroadcast(Activity);
            // Posting defers popping to a later message-loop turn, after the dialog click handler
            // that calls this has returned.
            new Handler().Post(() => PopAllFragments());
        }

        private void LogicalProgramsButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug("Logical programs button pressed", false);

            var intent = new Intent(this.Context, typeof(LogicalProgramsMenuActivity));
            intent.PutExtra(LogicalProgramsMenuActivity.ExtraDeviceUID, device.DeviceUID);

            StartActivity(intent);
        }

        private void ThirdPartyButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug((sender as Button).Text + " button pressed", false);

            //trigger Disconnect if connected
            if (!String.IsNullOrWhiteSpace(ConnectionController?.ConnectedDeviceUID))
                ConnectionController.Disconnect(ConnectionController.ConnectedDeviceUID);

            var intent = new Intent(this.Context, typeof(ThirdPartyClientsActivity));
            intent.PutExtra(ThirdPartyClientsActivity.ExtraDeviceUID, device.DeviceUID);
            StartActivity(intent);
        }

        /// <summary>
        /// A firmware update needs a route to the gateway. An MTS must be discovered on the local
        /// network; any gateway must be associated and either discovered or online through the
        /// cloud. For example, an associated AG that is not discovered, with IsOnline true and
        /// offline mode off, proceeds; the same gateway in offline mode gets the explanation
        /// dialog.
        /// </summary>
        private void UpdateButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug("Update firmware button pressed", false);

            var gatewayAssociationRepository = ((ByMeApplication)Context.ApplicationContext).AssociationRepository;
            // Cloud reachability counts only when the association reports online and the app is
            // not in offline mode.
            bool isOnline = gatewayAssociationRepository.GetAssociation(AuthenticationManager.User, device.DeviceUID).IsOnline && !VCloudDataService.Instance.OfflineMode;
            bool isDiscovered = IpConnectorManager.Instance.IsDiscovered(device.DeviceUID);

            if ((device.DeviceClass == BaseByMeGateway.ModelClass.Mts && !isDiscovered)
                || !device.Associated
                || !isDiscovered && !isOnline)
            {
                var dialog = new ByMeAlertDialog(Activity, false);
                // MTS gateways get their own explanation, since for them local discovery is
                // required even when online.
                if(device.DeviceClass == BaseByMeGateway.ModelClass.Mts)
                {
                    dialog.SetMessage(GetString(Resource.String.FWUpdate_mts_message));
                }
                else
                {
                    dialog.SetMessage(GetString(Resource.String.FWUpdate_message));
                }
                dialog.SetNeutralButton(GetString(Resource.String.understand), null);
                dialog.Show();
                return;
            }

            var intent = new Intent(this.Context, typeof(FirmwareUpdateMenuActivity));
            intent.PutExtra(FirmwareUpdateMenuActivity.ExtraDeviceUID, device.DeviceUID);
            intent.PutExtra(FirmwareUpdateMenuActivity.ExtraIsAnMtsAppUpdate, false);

            StartActivity(intent);
        }

        private void BackupButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug((sender as Button).Text + " button pressed", false);

            var intent = new Intent(this.Context, typeof(BackupMenuActivity));
            intent.PutExtra(BackupMenuActivity.ExtraDeviceUID, device.DeviceUID);
            StartActivity(intent);
        }

        /// <summary>
        /// Being connected to this gateway or merely associated gives the same visibility. Delete
        /// is always shown, logical programs and third-party clients only for MTS, and backup for
        /// MTS or SAIG. When the gateway is neither connected nor associated, all four are hidden.
        /// The update button is never hidden here, only through the container.
        /// </summary>
        private void UpdateButtonsStateBasedOnConnection()
        {
            // We should be able to do everything locally from the menu
            // If not connected, we need to be associated, or else we can't do anything.
            // A gateway that could not be loaded offers no button.
            if (device == null)
            {
                buttonsLL.Visibility = ViewStates.Gone;
                return;
            }
            if (ConnectionController != null && ConnectionController.ConnectedDeviceUID == device.DeviceUID)
            {
                deleteButton.Visibility = ViewStates.Visible;
                logicalProgramsButton.Visibility = device.DeviceClass == BaseByMeGateway.ModelClass.Mts ? ViewStates.Visible : ViewStates.Gone;
                thirdPartyButton.Visibility = device.DeviceClass == BaseByMeGateway.ModelClass.Mts ? ViewStates.Visible : ViewStates.Gone;
                backupButton.Visibility = device.DeviceClass == BaseByMeGateway.ModelClass.Mts || device.DeviceClass == BaseByMeGateway.ModelClass.Saig ? ViewStates.Visible : ViewStates.Gone;
            }
            else
            {
                var gatewayAssociationRepository = ((ByMeApplication)Context.ApplicationContext).AssociationRepository;
                if (gatewayAssociationRepository.IsAssociated(AuthenticationManager.User, device.DeviceUID))
                {
                    logicalProgramsButton.Visibility = device.DeviceClass == BaseByMeGateway.ModelClass.Mts ? ViewStates.Visible : ViewStates.Gone;
                    thirdPartyButton.Visibility = device.DeviceClass == BaseByMeGateway.ModelClass.Mts ? ViewStates.Visible : ViewStates.Gone;
                    deleteButton.Visibility = ViewStates.Visible;
                    backupButton.Visibility = device.DeviceClass == BaseByMeGateway.ModelClass.Mts || device.DeviceClass == BaseByMeGateway.ModelClass.Saig ? ViewStates.Visible : ViewStates.Gone;
                }
                else
                {
                    logicalProgramsButton.Visibility = ViewStates.Gone;
                    deleteButton.Visibility = ViewStates.Gone;
                    backupButton.Visibility = ViewStates.Gone;
                    thirdPartyButton.Visibility = ViewStates.Gone;
                }
            }

            // Bluetooth gateways hide the entire button container, overriding the per-button
            // visibility set above.
            if (device.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth)
            {
                buttonsLL.Visibility = ViewStates.Gone;
            }

            // For MTS only the label of the update button changes; its click handler stays the
            // same.
            if (device.DeviceClass == BaseByMeGateway.ModelClass.Mts)
            {
                updateButton.Text = GetString(Resource.String.changeUpdateBundle_title);
            }

        }

        /// <summary>
        /// Resolves device in order: the repository entry for an associated gateway, otherwise a
        /// ByMeGateway built from local discovery. An unassociated, undiscovered UID leaves device
        /// null.
        /// </summary>
        private void ReloadDevice()
        {
            string deviceUID = Arguments.GetString(ArgumentDeviceUID);

            var gatewayAssociationRepository = ((ByMeApplication)Context.ApplicationContext).AssociationRepository;
            isAssociated = gatewayAssociationRepository.IsAssociated(AuthenticationManager.User, deviceUID);

            bool isDiscovered = IpConnectorManager.Instance.IsDiscovered(deviceUID);

            if (isAssociated)
            {
                var gatewayRepository = ((ByMeApplication)Context.ApplicationContext).GatewayRepository;
                try
                {
                    device = gatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
                }
                catch (Exception)
                {
                    // Associated, but we really don't know what it is...

                    LocalIpConnectorDevice discoveredDevice = IpConnectorManager.Instance.GetDiscoveredDevice(deviceUID);
                    if(discoveredDevice != null)
                    {
                        device = new ByMeGateway(discoveredDevice);
                    }
                }
                // Runs after either lookup path, so even a repository gateway takes its IP and MAC
                // addresses from discovery when discovered.
                if(isDiscovered && device != null)
                {
                    LocalIpConnectorDevice discoveredDevice = IpConnectorManager.Instance.GetDiscoveredDevice(deviceUID);
                    device.IpAddress = discoveredDevice.IpAddress;
                    device.MacAddress = discoveredDevice.MacAddress;
                }

            }
            else
            {
                // We have no clue what this thing is.
                if (isDiscovered)
                {
                    LocalIpConnectorDevice localDevice = IpConnectorManager.Instance.GetDiscoveredDevice(deviceUID);
                    if (localDevice == null)
                        return;

                    device = new ByMeGateway(localDevice);
                }
            }

            ReloadTitle();
        }
    }
}
