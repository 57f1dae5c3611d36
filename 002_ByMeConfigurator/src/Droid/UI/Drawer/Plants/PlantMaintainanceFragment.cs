/*
 * Shows the maintenance actions for one plant and routes each button to a confirmation dialog, a
 * helper call or a wizard activity. OnCreate loads the plant and its gateways from the
 * application's repositories. BindSubviews then decides from the plant's state, type and gateways
 * which buttons appear, and the click handlers start sub-activities. Results from the delete and
 * disassociation wizards come back through OnActivityResult, keyed by request code, where the
 * remaining work is done, a plant-repository-updated broadcast is sent and the fragment stack is
 * popped. Before most flows start, the device held by ConnectionController is disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.UI.Common;
using Xamarin.Auth;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class PlantMaintainanceFragment : BaseDrawerFragment, IConnectionInitiator
    {
        /// <summary>
        /// This key is separate from the one used by BaseInstallerOperationFragment. Only
        /// NewInstance writes it and only OnCreate reads it.
        /// </summary>
        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI." + nameof(PlantMaintainanceFragment) + ".Arguments.PlantUID";

        /// <summary>
        /// These codes tell OnActivityResult which wizard has returned, so each must stay distinct
        /// from the others passed to StartActivityForResult here.
        /// </summary>
        private const int RequestCodeDeletePlant                = 19;
        private const int RequestCodeRemovePlantAssociation     = 20;
        private const int RequestCodeDeletePlantWithoutBatch    = 21;

        private Button syncButton;
        private Button removeAssociationButton;
        private Button deleteButton;
        private Button dateTimeButton;
        private Button cloneButton;
        private Button reportButton;
        private Button productRegistrationButton;

        /// <summary>
        /// Created in OnActivityCreated. DoDisassociatePlant, DoRemovePlant and
        /// DateTimeButton_Click rely on it being set by then.
        /// </summary>
        private ByMeHelper bymeHelper;
        /// <summary>
        /// Loaded once in OnCreate and read by most other members. Nothing shown here reloads it
        /// after a flow changes the plant.
        /// </summary>
        private Plant plant;

        /// <summary>
        /// Set from outside through IConnectionInitiator. Every use checks it for null first, and
        /// the handlers disconnect its current device before handing control to another screen.
        /// </summary>
        public IConnectionController ConnectionController { get; set; }

        /// <summary>
        /// Only the UID goes into the arguments; OnCreate loads the plant again from the
        /// repository.
        /// </summary>
        public static PlantMaintainanceFragment NewInstance(Plant plant)
        {
            var fragment = new PlantMaintainanceFragment();
            var arguments = new Bundle();
            arguments.PutString(ArgumentPlantUID, plant.PlantUID);
            fragment.Arguments = arguments;
            return fragment;
        }

        #region Lifecycle Events

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var plantUID = this.Arguments.GetString(ArgumentPlantUID);

            // Finish only schedules the activity's end and does not return, so the method returns
            // before the repository lookups below with a blank UID or no user.
            if(string.IsNullOrWhiteSpace(plantUID) || AuthenticationManager.User == null)
            {
                Activity.Finish();
                return;
            }

            // Both repositories come from the application object. The plant and gateway list read
            // here are reused by BindSubviews and by every click handler.
            var plantRepository = ((ByMeApplication)Activity.Application).PlantRepository;
            plant = plantRepository.GetPlant(AuthenticationManager.User, plantUID);

            var bymeGatewayRepository = ((ByMeApplication)Activity.Application).GatewayRepository;
            // Replaces the empty list the field starts with. On the early return above, the field
            // stays empty.
            gatewaysOfPlant = bymeGatewayRepository.GetGateways(AuthenticationManager.User, plantUID);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // Built from the application context once the activity exists.
            bymeHelper = new ByMeHelper((ByMeApplication)Context.ApplicationContext);
        }

        public override void OnActivityResult(int requestCode, int resultCode, Android.Content.Intent data)
        {
            // Remove plant association: perform disassociation
            if (requestCode == RequestCodeRemovePlantAssociation && resultCode == (int)Android.App.Result.Ok)
            {
                DoDisassociatePlant();
                return;
            }

            // Delete plant:  remove plant
            if (requestCode == RequestCodeDeletePlant && resultCode == (int)Android.App.Result.Ok)
            {
                // Reached only from the batch delete path. The no-batch path removes the plant
                // inside PlantDeleteActivity, which is why it has its own request code below.
                DoRemovePlant();
                return;
            }

            // Delete plant without batch: send broadcast and pop all fragments
            if (requestCode == RequestCodeDeletePlantWithoutBatch && resultCode == (int)Android.App.Result.Ok)
            {
                // No helper call is made here, because PlantDeleteFragment has already removed the
                // plant before returning Ok.
                Service.BroadcastEventManager.SendPlantRepositoryUpdatedBroadcast(Context);
                // Posting defers the pop until after this result callback has returned.
                new Handler().Post(() => { PopAllFragments(); });
                return;
            }
            
            // Any other request code, or any result other than Ok (such as Canceled from a
            // wizard's bottom button), is passed to the base handling with nothing done here.
            base.OnActivityResult(requestCode, resultCode, data);
        }

        #endregion

        #region BaseDrawerFragment

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.PlantMaintainanceFragment;
        }

        protected override void BindSubviews(View view)
        {
            syncButton = view.FindViewById<Button>(Resource.Id.syncButton);
            removeAssociationButton = view.FindViewById<Button>(Resource.Id.removeAssociationButton);
            deleteButton = view.FindViewById<Button>(Resource.Id.deleteButton);
            dateTimeButton = view.FindViewById<Button>(Resource.Id.dateTimeButton);
            cloneButton = view.FindViewById<Button>(Resource.Id.cloneButton);
            reportButton = view.FindViewById<Button>(Resource.Id.reportButton);
            productRegistrationButton = view.FindViewById<Button>(Resource.Id.productRegistrationButton);

            // For a plant that is still being created, the whole removal section is hidden, and
            // the return skips every visibility rule below.
            if (plant.IsStateCreating)
            {
                view.FindViewById<LinearLayout>(Resource.Id.plantRemoveLayout).Visibility = ViewStates.Gone;
                return;
            }

            // For a plant in error, only disassociation and product registration are hidden.
            // Delete, sync and the other buttons keep their layout visibility.
            if (plant.IsStateError) {
                removeAssociationButton.Visibility = ViewStates.Gone;
                productRegistrationButton.Visibility = ViewStates.Gone;
                return;
            }

            // True only when at least one gateway is not Bluetooth. For example, [Bluetooth] gives
            // false and [Bluetooth, Ag] gives true.
            var isPlantGatewayConnectionSupported = (this.gatewaysOfPlant.Count > 0) && (this.gatewaysOfPlant.Any(g => g.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth));

            // Cloning is offered only for plants that are not SMART.
            cloneButton.Visibility = plant.Type == Plant.PlantType.SMART ? ViewStates.Gone : ViewStates.Visible;
            syncButton.Visibility = isPlantGatewayConnectionSupported ? ViewStates.Visible : ViewStates.Gone;
            // Date/time needs a gateway of any class, so a plant with only Bluetooth gateways
            // shows date/time but not sync.
            dateTimeButton.Visibility = gatewaysOfPlant.Count > 0 ? ViewStates.Visible : ViewStates.Gone;
            // IsRegistered is nullable. Null hides the button, false keeps the layout's label, and
            // true switches the label to the completed text in upper case.
            productRegistrationButton.Visibility = plant.IsRegistered != null ? ViewStates.Visible : ViewStates.Gone;
            if (plant.IsRegistered != null)
            {
                if (plant.IsRegistered.Value)
                {
                    productRegistrationButton.Text = GetString(Resource.String.product_registration_completed).ToUpperInvariant();
                }
            }
        }

        protected override string GetTitle()
        {
            return plant.PlantName;
        }

        protected override void AttachEventHandlers()
        {
            // Keep this list and the one in DetachEventHandlers in step, so that each subscription
            // made here is undone there.
            syncButton.Click                            += SyncButton_Click;
            removeAssociationButton.Click               += RemoveAssociationButton_Click;
            deleteButton.Click                          += DeleteButton_Click;
            dateTimeButton.Click                        += DateTimeButton_Click;
            cloneButton.Click                           += CloneButton_Click;
            reportButton.Click                          += ReportButton_Click;
            productRegistrationButton.Click             += ProductRegistrationButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            syncButton.Click                            -= SyncButton_Click;
            removeAssociationButton.Click               -= RemoveAssociationButton_Click;
            deleteButton.Click                          -= DeleteButton_Click;
            dateTimeButton.Click                        -= DateTimeButton_Click;
            cloneButton.Click                           -= CloneButton_Click;
            reportButton.Click                          -= ReportButton_Click;
            productRegistrationButton.Click             -= ProductRegistrationButton_Click;
        }

        #endregion

        #region Event Handlers (UI)

        private void ProductRegistrationButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug("Product registration button pressed");

            // Offline mode blocks registration for every plant type, unlike delete, disassociation
            // and date/time, which block only SMART plants.
            if (VCloudDataService.Instance.OfflineMode)
            {
                showOfflineOperationNotPermittedDialog();
            }
            else
            {
                var productRegistrationIntent = new Android.Content.Intent(Context, typeof(ProductRegistrationActivity));
                productRegistrationIntent.PutExtra(ProductRegistrationActivity.ExtraPlantUID, plant.PlantUID);

                StartActivity(productRegistrationIntent);
            }
        }

        private void SyncButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug(((sender as Button).Text) + " button pressed");

            // A click with no gateways does nothing. BindSubviews already hides the button unless
            // a non-Bluetooth gateway exists.
            if(gatewaysOfPlant.Count > 0) { 
                var alert = new ByMeAlertDialog(Activity, false);

                alert.SetMessage(GetString(Resource.String.sync_disconnected_devices_warning));

                alert.SetPositiveButton(GetString(Resource.String.proceed), (s, evt) =>
                {
                    // The connected device is released before the sync wizard opens for this
                    // plant.
                    if(ConnectionController != null)
                    {
                        ConnectionController.Disconnect(ConnectionController.ConnectedDeviceUID);
                    }
                    var intent = new Android.Content.Intent(Context, typeof(PlantSyncStartActivity));
                    intent.PutExtra(PlantSyncStartActivity.ExtraPlantUID, plant.PlantUID);
                    // Passed explicitly as false, the same value PlantSyncStartActivity uses when
                    // the extra is missing.
                    intent.PutExtra(PlantSyncStartActivity.ExtraShouldProceedWithDateTime, false);
                    StartActivity(intent);
                });

                // The null handler attaches no action to the cancel button.
                alert.SetNeutralButton(GetString(Resource.String.cancel), (EventHandler<Android.Content.DialogClickEventArgs>)null);

                alert.Show();
            }
        }

        private void RemoveAssociationButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug(((sender as Button).Text) + " button pressed");

            // Offline mode blocks disassociation only for SMART plants; other plants go on to the
            // dialog.
            if(VCloudDataService.Instance.OfflineMode && plant.Type == Plant.PlantType.SMART)
            {
                showOfflineOperationNotPermittedDialog();
                return;
            }
            var alert = new ByMeAlertDialog(Activity, true);

            alert.SetMessage(GetString(Resource.String.plant_remove_association_warning));
            
            // The confirming action is on the negative button; the neutral No button has no
            // handler.
            alert.SetNegativeButton(GetString(Resource.String.ok), (s, evt) =>
            {
                if (ConnectionController != null)
                {
                    ConnectionController.Disconnect(ConnectionController.ConnectedDeviceUID);
                }

                // SMART plants go through PlantRemoveAssociationActivity. Other plants are
                // disassociated directly if they have no gateways, and through the batch wizard
                // otherwise. Both wizards use the same request code, so an Ok from either one
                // leads to DoDisassociatePlant.
                if (this.plant.Type == Plant.PlantType.SMART)
                {
                    var intent = new Android.Content.Intent(Context, typeof(PlantRemoveAssociationActivity));
                    intent.PutExtra(PlantRemoveAssociationActivity.ExtraPlantUID, plant.PlantUID);
                    StartActivityForResult(intent, RequestCodeRemovePlantAssociation);
                }
                else
                {
                    if (this.gatewaysOfPlant.Count == 0)
                    {
                        // With no gateways no wizard is needed, so the helper is called at once
                        // and no activity result is involved.
                        DoDisassociatePlant();
                    }
                    else
                    {
                        var intent = new Android.Content.Intent(Context, typeof(Droid.UI.Drawer.Batch.PlantRemoveAssociationBatchActivity));
                        intent.PutExtra(Droid.UI.Drawer.Batch.BaseBatchActivity.ExtraPlantUID, plant.PlantUID);
                        StartActivityForResult(intent, RequestCodeRemovePlantAssociation);
                    }
                }
            });

            alert.SetNeutralButton(GetString(Android.Resource.String.No), (EventHandler<Android.Content.DialogClickEventArgs>) null);
            
            alert.Show();
        }

        /// <summary>
        /// As async void, it returns to the caller at the first await. The broadcast and the pop
        /// run only after the helper's disassociation has completed.
        /// </summary>
        private async void DoDisassociatePlant()
        {
            await bymeHelper.DisassociatePlant(plant);
            Service.BroadcastEventManager.SendPlantRepositoryUpdatedBroadcast(Context);
            // Posted, as in OnActivityResult, so that the pop runs after the current callback.
            new Handler().Post(() => { PopAllFragments(); });
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug(((sender as Button).Text) + " button pressed");

            // Same offline gate as disassociation: only SMART plants are blocked.
            if(VCloudDataService.Instance.OfflineMode && plant.Type == Plant.PlantType.SMART)
            {
                showOfflineOperationNotPermittedDialog();
                return;
            }
            var alert = new ByMeAlertDialog(Activity, true);
            
            alert.SetMessage(GetString(Resource.String.plant_delete_warning));

            alert.SetNegativeButton(GetString(Resource.String.ok), (s, evt) =>
            {
                if (ConnectionController != null)
                {
                    ConnectionController.Disconnect(ConnectionController.ConnectedDeviceUID);
                }

                // The non-batch PlantDeleteActivity is used when there are no gateways or all of
                // them are Bluetooth, for example [Bluetooth, Bluetooth]. Any other gateway, as in
                // [Bluetooth, Ag], sends the plant through the batch delete wizard.
                if(this.gatewaysOfPlant.Count == 0 || !this.gatewaysOfPlant.Any(g => g.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth))
                { 
                    var intent = new Android.Content.Intent(Context, typeof(PlantDeleteActivity));
                    intent.PutExtra(PlantDeleteActivity.ExtraPlantUID, plant.PlantUID);
                    // That wizard deletes the plant itself, so its Ok result under this code only
                    // needs a broadcast and a pop.
                    StartActivityForResult(intent, RequestCodeDeletePlantWithoutBatch);
                }
                else
                {
                    var intent = new Android.Content.Intent(Context, typeof(Droid.UI.Drawer.Batch.PlantDeleteBatchActivity));
                    intent.PutExtra(Droid.UI.Drawer.Batch.BaseBatchActivity.ExtraPlantUID, plant.PlantUID);
                    // An Ok from the batch wizard under this code makes OnActivityResult call
                    // DoRemovePlant, which removes the plant through the helper.
                    StartActivityForResult(intent, RequestCodeDeletePlant);
                }
            });

            alert.SetNeutralButton(GetString(Android.Resource.String.No), (EventHandler<Android.Content.DialogClickEventArgs>) null);
            
            alert.Show();
        }

        /// <summary>
        /// Awaits the helper's removal and then broadcasts and posts the pop, in the same order as
        /// DoDisassociatePlant.
        /// </summary>
        private async void DoRemovePlant()
        {
            await bymeHelper.RemovePlant(plant);
            Service.BroadcastEventManager.SendPlantRepositoryUpdatedBroadcast(Context);
            new Handler().Post(() => { PopAllFragments(); });
        }

        private void DateTimeButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug(((sender as Button).Text) + " button pressed");

            if(VCloudDataService.Instance.OfflineMode && plant.Type == Plant.PlantType.SMART)
            {
                showOfflineOperationNotPermittedDialog();
                return;
            }
            // The helper picks the device used for the date/time edit. A blank result means none
            // was chosen, and the alert below tells the user why.
            string masterDeviceUID = bymeHelper.ChooseMasterDeviceForPlant(plant.PlantUID);
            if(!String.IsNullOrWhiteSpace(masterDeviceUID))
            {
                if (ConnectionController != null)
                {
                    ConnectionController.Disconnect(ConnectionController.ConnectedDeviceUID);
                }
                var editPlantDateTimeIntent = new Android.Content.Intent(Context, typeof(EditPlantDateTimeActivity));
                editPlantDateTimeIntent.PutExtra(EditPlantDateTimeActivity.ExtraMasterDeviceUID, masterDeviceUID);
                editPlantDateTimeIntent.PutExtra(EditPlantDateTimeActivity.ExtraPlantUID, plant.PlantUID);
                StartActivity(editPlantDateTimeIntent);
            }
            else
            {
                var alert = new ByMeAlertDialog(Activity, false);
                // The smart-gateway wording is used only when both the type and
                // UserValidationRules are SMART. Any other combination gets the general no-gateway
                // text.
                if(plant.Type == Plant.PlantType.SMART && plant.UserValidationRules == Plant.PlantType.SMART)
                {
                    alert.SetMessage(GetString(Resource.String.plant_no_smart_gateway_for_sync_warning));
                }
                else
                {
                    alert.SetMessage(GetString(Resource.String.plant_no_gateway_for_sync_warning));
                }
                alert.SetNeutralButton(GetString(Android.Resource.String.Ok), (EventHandler<Android.Content.DialogClickEventArgs>) null);

                alert.Show();
            }
        }

        private void CloneButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug(((sender as Button).Text) + " button pressed");

            // Offline mode shows a clone-specific message instead of the shared offline dialog,
            // and it applies to every plant type.
            if(VCloudDataService.Instance.OfflineMode)
            {
                var alert = new ByMeAlertDialog(Activity, false);
                alert.SetMessage(GetString(Resource.String.plant_no_clone_in_offline));
                alert.SetNeutralButton(GetString(Android.Resource.String.Ok), (EventHandler<Android.Content.DialogClickEventArgs>)null);
                alert.Show();
            }
            else
            {

                if (ConnectionController != null)
                {
                    ConnectionController.Disconnect(ConnectionController.ConnectedDeviceUID);
                }
                var cloneHomeIntent = new Android.Content.Intent(Context, typeof(ClonePlantActivity));
                cloneHomeIntent.PutExtra(ClonePlantActivity.ExtraPlantUID, plant.PlantUID);
                StartActivity(cloneHomeIntent);
            }
        }

        private void ReportButton_Click(object sender, EventArgs e)
        {
            // A fresh lookup into a local that hides the field, so the report uses the
            // repository's current gateways rather than the list read in OnCreate.
            var gatewaysOfPlant = ((ByMeApplication)Context.ApplicationContext).GatewayRepository.GetGateways(AuthenticationManager.User, plant.PlantUID);
            // Find returns the first Ag gateway, or null if there is none.
            var agModule = gatewaysOfPlant.Find(g => g.DeviceClass == BaseByMeGateway.ModelClass.Ag);
            // Disconnects only when a device is connected and an Ag module exists with a different
            // UID. If the connected device is the Ag module itself, or no Ag module exists, the
            // connection is kept.
            if((this.ConnectionController != null) && (!string.IsNullOrWhiteSpace(this.ConnectionController?.ConnectedDeviceUID)) && (agModule != null) && (agModule.DeviceUID != this.ConnectionController?.ConnectedDeviceUID))
            {
                this.ConnectionController.Disconnect(this.ConnectionController.ConnectedDeviceUID);
            }

            var reportIntent = new Android.Content.Intent(Context, typeof(PlantReportActivity));
            reportIntent.PutExtra(PlantReportActivity.ExtraPlantUID, plant.PlantUID);
            // Without an Ag module, the report starts with only the plant UID.
            if(agModule != null) {
                reportIntent.PutExtra(PlantReportActivity.ExtraAgUID, agModule.DeviceUID);
            }
            StartActivity(reportIntent);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Shared by product registration, disassociation, delete and date/time when offline mode
        /// blocks them; clone uses its own message instead.
        /// </summary>
        private void showOfflineOperationNotPermittedDialog()
        {
            var alert = new ByMeAlertDialog(Activity, false);
            alert.SetMessage(GetString(Resource.String.offline_operation_not_permitted));
            alert.SetNeutralButton(GetString(Resource.String.cancel), (EventHandler<Android.Content.DialogClickEventArgs>)null);
            alert.Show();
        }

        #endregion
        
        /// <summary>
        /// Starts empty, so Count and Any work even when OnCreate returned early. OnCreate replaces
        /// it with the plant's gateways.
        /// </summary>
        List<ByMeGateway> gatewaysOfPlant = new List<ByMeGateway>();
    }
}
