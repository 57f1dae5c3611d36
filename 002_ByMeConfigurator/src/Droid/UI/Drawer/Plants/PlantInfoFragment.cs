/*
 * Shows the details of one plant, identified by a UID stored in the fragment arguments, with
 * buttons for delivery and maintenance. OnCreate loads the plant from the user's PlantRepository
 * and its gateways from the GatewayRepository. BindSubviews then uses both to set the state label
 * and choose which buttons show. The list comes from PlantInfoListAdapter, whose edit button opens
 * EditPlantActivity for a result; on return the plant, title and list are reloaded and a plant
 * repository broadcast is sent. Delivery and editing first disconnect any active device
 * connection, and both are refused offline for SMART plants.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Droid.UI.Drawer.Plants;
using System;
using System.Collections.Generic;
using System.Linq;
using static ByMeConfigurator.Common.Model.BaseByMeGateway;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class PlantInfoFragment: BaseDrawerListFragment<InfoItem>, IConnectionInitiator
    {
        #region Activity Result Codes

        /// <summary>
        /// Identifies the edit screen's result in OnActivityResult.
        /// </summary>
        private const int RequestCodeEditPlant = 18;

        #endregion

        #region Private fields

        private ByMeHelper bymeHelper;

        #endregion

        #region Private controls

        private Button deliverButton;
        private Button maintainanceButton;
        private TextView plantStateInfoTV;

        #endregion

        #region Private fields

        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.PlantInfoFragment.Arguments.PlantUID";

        private Plant plant;
        List<ByMeGateway> gatewaysOfPlant = new List<ByMeGateway>();
        #endregion

        #region Static instantiation

        /// <summary>
        /// Only the UID goes into the arguments, so the plant is re-read from the repository in
        /// OnCreate and after each edit rather than kept from the caller's object.
        /// </summary>
        public static PlantInfoFragment NewInstance(Plant plant)
        {
            var fragment = new PlantInfoFragment();

            Bundle args = new Bundle();
            args.PutString(ArgumentPlantUID, plant.PlantUID);
            fragment.Arguments = args;

            return fragment;
        }

        #endregion

        /// <summary>
        /// Set from outside and may stay null; both handlers that disconnect check it first.
        /// </summary>
        public IConnectionController ConnectionController { get; set;}

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Fetch plant and gateway UIDs from arguments
            string plantUID = Arguments.GetString(ArgumentPlantUID);
            // Finish() does not stop this method, so it returns before ReloadPlant and the gateway
            // lookup.
            if (string.IsNullOrWhiteSpace(plantUID) || AuthenticationManager.User == null)
            {
                Activity.Finish();
                return;
            }

            // Get plant from repository
            ReloadPlant();

            ByMeGatewayRepository gatewayRepository = ((ByMeApplication)Activity.Application).GatewayRepository;
            // Gateways are loaded only here; OnActivityResult reloads the plant but not this list,
            // which BindSubviews and DeliverButton_Click read.
            this.gatewaysOfPlant = gatewayRepository.GetGateways(AuthenticationManager.User, plantUID);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            bymeHelper = new ByMeHelper((ByMeApplication)Context.ApplicationContext);
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            // The result code is not checked: any return with this request code reloads the plant,
            // then the title and list that read it, and announces the repository change.
            if (requestCode == RequestCodeEditPlant)
            {
                ReloadPlant();
                ReloadTitle();
                ReloadData();
                BroadcastEventManager.SendPlantRepositoryUpdatedBroadcast(Context);
            }
            else
            {
                base.OnActivityResult(requestCode, resultCode, data);
            }
        }

        #region Subviews investiture

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.FragmentPlantInfo;
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            maintainanceButton = view.FindViewById<Button>(Resource.Id.maintainanceButton);
            deliverButton = view.FindViewById<Button>(Resource.Id.deliverButton);
            plantStateInfoTV = view.FindViewById<TextView>(Resource.Id.stateInfoTV);

            // Configure plantStateInfoTV
            if (plant.IsStateReady || string.IsNullOrWhiteSpace(plant.StateInfoCode))
            {
                plantStateInfoTV.Visibility = ViewStates.Gone;
            }
            else
            {
                string stateInfo = plant.StateInfoCode;
                try
                {
                    // StateInfoCode is used as the name of a string resource; if no such resource
                    // exists the lookup throws, the error is logged and the raw code is shown
                    // instead.
                    stateInfo = Resources.GetString(Resources.GetIdentifier(stateInfo, "string", Activity.PackageName));
                }
                catch (Exception)
                {
                    PCLLogger.Error(string.Format("La chiave di errore stateinfocode {0} non è una chiave valida!", stateInfo));
                }

                plantStateInfoTV.Text = stateInfo;
            }

            // The three branches are exclusive: creating hides the options layout, error hides
            // only delivery, and any other state recomputes the label and the delivery button.
            if (plant.IsStateCreating)
            {
                // Hide download button
                view.FindViewById<LinearLayout>(Resource.Id.layoutOptions).Visibility = ViewStates.Gone;

                // Column color must be default
                plantStateInfoTV.SetTextColor(new Color(ContextCompat.GetColor(Activity, Resource.Color.secondary)));
            }
            else if (plant.IsStateError)
            {
                // Column color must be error color
                plantStateInfoTV.SetTextColor(new Color(ContextCompat.GetColor(Activity, Resource.Color.error)));
                deliverButton.Visibility = ViewStates.Gone;
            }
            else
            {
                // Check for plant status
                bool isPlantLockedByInstaller = plant.IsRegistered.HasValue && !plant.IsRegistered.Value;

                // IsRegistered being null counts as not locked; only an explicit false shows the
                // locked text.
                if (isPlantLockedByInstaller)
                {
                    // Column color must be secondary color
                    plantStateInfoTV.SetTextColor(new Color(ContextCompat.GetColor(Activity, Resource.Color.secondary)));
                    plantStateInfoTV.Text = GetString(Resource.String.plant_info_state_locked_by_installer);
                }

                // This replaces the visibility set above, so in this branch a state info code
                // stays hidden unless the plant is locked.
                plantStateInfoTV.Visibility = isPlantLockedByInstaller ? ViewStates.Visible : ViewStates.Gone;

                // Check if there's any gateway that can read data over VPN
                var canDeliverPlant = gatewaysOfPlant.Count > 0 && gatewaysOfPlant.Any(g => g.DeviceClass != ModelClass.Bluetooth);

                // Example: a plant whose gateways are all Bluetooth, or that has none, gets no
                // delivery button.
                deliverButton.Visibility = canDeliverPlant ? ViewStates.Visible : ViewStates.Gone;
            }            

            ReloadData();
        }

        protected override string GetTitle()
        {
            return plant.PlantName;
        }

        #endregion

        #region Event handlers

        protected override void AttachEventHandlers()
        {
            base.AttachEventHandlers();

            // Mirrored in DetachEventHandlers, so repeated attach and detach cycles do not stack
            // subscriptions.
            deliverButton.Click += DeliverButton_Click;
            maintainanceButton.Click += MaintainanceButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            base.DetachEventHandlers();

            deliverButton.Click -= DeliverButton_Click;
            maintainanceButton.Click -= MaintainanceButton_Click;
        }

        #endregion        

        /// <summary>
        /// Row taps do nothing; editing comes through the adapter's EditButtonClick instead.
        /// </summary>
        protected override void OpenItemAtIndex(int position)
        {}

        private void ReloadPlant()
        {
            string plantUID = Arguments.GetString(ArgumentPlantUID);
            PlantRepository plantRepository = ((ByMeApplication)Activity.Application).PlantRepository;
            plant = plantRepository.GetPlant(AuthenticationManager.User, plantUID);
        }

        private void ReloadData()
        {
            // The old adapter's handler is removed before the replacement so the discarded adapter
            // does not stay subscribed to this fragment.
            if (ListView.Adapter is PlantInfoListAdapter)
            {
                ((PlantInfoListAdapter)ListView.Adapter).EditButtonClick -= Adapter_EditButtonClick;
            }
            // CreateListAdapter ignores its list argument, so null is passed and the rows come
            // from plant.
            ListView.Adapter = CreateListAdapter(null);
        }

        protected override IListAdapter CreateListAdapter(IList<InfoItem> objects)
        {
            var adapter = new PlantInfoListAdapter(this.Context, plant);
            adapter.EditButtonClick += Adapter_EditButtonClick;
            return adapter;
        }

        private void DeliverButton_Click (object sender, EventArgs e)
        {
            PCLLogger.Debug(((sender as Button).Text) + " button pressed");
            // With no gateways the click does nothing; when the gateways are all Bluetooth the
            // button is already hidden by BindSubviews.
            if (gatewaysOfPlant.Count > 0)
            {
                if (VCloudDataService.Instance.OfflineMode && plant.Type == Plant.PlantType.SMART)
                {
                    showOfflineOperationNotPermittedDialog();
                    return;
                }

                // Disconnect if any
                if (ConnectionController != null)
                {
                    // Any open device connection is closed before the delivery activity starts.
                    ConnectionController.Disconnect (ConnectionController.ConnectedDeviceUID);
                }

                // Push plant delivery activity
                Intent intent = new Intent(Context, typeof(PlantDeliveryActivity));
                intent.PutExtra(PlantDeliveryActivity.ExtraPlantUID, plant.PlantUID);
                StartActivity(intent);
            }
        }

        private void MaintainanceButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug(((sender as Button).Text) + " button pressed");
            PlantMaintainanceFragment pmf = PlantMaintainanceFragment.NewInstance(this.plant);
            PushFragment(pmf);
        }

        private void Adapter_EditButtonClick(object sender, InfoItemCellEventArgs e)
        {
            PCLLogger.Debug("Edit plant name button pressed");
            // Only items in the General section open the editor; the edit button of any other
            // section does nothing.
            if (e.InfoItem.Section == InfoItem.InfoSection.General)
            {
                if (VCloudDataService.Instance.OfflineMode && plant.Type == Plant.PlantType.SMART)
                {
                    showOfflineOperationNotPermittedDialog();
                    return;
                }

                // Disconnect if any
                if (ConnectionController != null)
                {
                    ConnectionController.Disconnect (ConnectionController.ConnectedDeviceUID);
                }

                // Push edit plant activity
                Intent intent = new Intent(Context, typeof(EditPlantActivity));
                intent.PutExtra(EditPlantActivity.ExtraPlantUID, plant.PlantUID);
                // Started for a result so OnActivityResult can reload the edited plant.
                StartActivityForResult(intent, RequestCodeEditPlant);
            }
        }

        private void showOfflineOperationNotPermittedDialog()
        {
            ByMeAlertDialog alertDialog = new ByMeAlertDialog(this.Activity);
            alertDialog.SetMessage(GetString(Resource.String.error_offline_action_not_permitted));
            // The dialog has a single button with no handler attached.
            alertDialog.SetNeutralButton(GetString(Resource.String.alert_ok), (EventHandler<Android.Content.DialogClickEventArgs>)null);
            alertDialog.Show();
        }
    }
}
