/*
 * Shows one gateway's details as a list, with connect, disconnect and maintenance buttons below
 * it. NewInstance stores only the gateway UID and a discovery-only flag in the fragment arguments.
 * OnCreate reads them, and ReloadDevice resolves the gateway either from the user's gateway
 * repository, with the discovered IP and MAC copied over, or from the IP connector's discovery
 * results. The resolved device and the association flag feed the list adapter built in ReloadData
 * and the button rules in UpdateConnectButton. Connecting and disconnecting go through the
 * ConnectionController set from outside. Name editing goes through EditGatewayActivity, and its OK
 * result reloads everything and sends a repository-updated broadcast.
 */
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using LibIpConnector.Model;
using System;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    /// <summary>
    /// IConnectionInitiator is met only through the settable ConnectionController property; while
    /// it is null, the connect and disconnect clicks do nothing.
    /// </summary>
    public class GatewayInfoFragment : BaseDrawerListFragment<InfoItem>, IConnectionInitiator
    {
        /// <summary>
        /// Keys for the Arguments bundle; NewInstance writes them, and OnCreate and ReloadDevice
        /// read them back.
        /// </summary>
        private const string ArgumentDeviceUID = "ByMeConfigurator.Droid.UI.GatewayInfoFragment.Arguments.DeviceUID";
        private const string ArgumentDiscoveryInfoOnly = "ByMeConfigurator.Droid.UI.GatewayInfoFragment.Arguments.DiscoveryInfoOnly";

        /// <summary>
        /// Passed to StartActivityForResult when EditGatewayActivity is opened. OnActivityResult
        /// handles only this code with an OK result and hands every other result to the base class.
        /// </summary>
        private const int RequestCodeEditGateway = 20;

        protected Button connectButton;
        protected Button disconnectButton;
        protected Button maintainanceButton;
        private LinearLayout buttonsLL;

        private ByMeHelper bymeHelper;

        private BaseByMeGateway device;
        private bool showOnlyDiscoveryInfo;
        /// <summary>
        /// Set by ReloadDevice and passed to the list adapter; UpdateConnectButton queries the
        /// association repository again instead of reading this field.
        /// </summary>
        private bool isAssociated;

        /// <summary>
        /// Only the UID goes into the arguments, not the gateway object, so a recreated fragment
        /// looks the gateway up again from the repository or the discovery results.
        /// showOnlyDiscoveryInfo defaults to false.
        /// </summary>
        public static GatewayInfoFragment NewInstance(BaseByMeGateway gateway, bool showOnlyDiscoveryInfo = false)
        {
            GatewayInfoFragment fragment = new GatewayInfoFragment();

            Bundle args = new Bundle();
            args.PutString(ArgumentDeviceUID, gateway.DeviceUID);
            args.PutBoolean(ArgumentDiscoveryInfoOnly, showOnlyDiscoveryInfo);
            fragment.Arguments = args;
            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            showOnlyDiscoveryInfo = Arguments.GetBoolean(ArgumentDiscoveryInfoOnly);
            // The gateway is resolved here, before the views are bound, so that ReloadData in
            // BindSubviews can build the adapter from it.
            ReloadDevice();
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            this.bymeHelper = new ByMeHelper(Context.ApplicationContext as ByMeApplication);
        }

        public override void OnStart()
        {
            base.OnStart();
            // Button visibility is recomputed on every start, so it matches the controller's
            // current connection whenever the screen becomes visible.
            UpdateConnectButton();
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            if (requestCode == RequestCodeEditGateway && resultCode == (int)Android.App.Result.Ok)
            {
                // retrieve modified data from repository
                ReloadDevice();
                // Title and list are rebuilt only after the device is reloaded, because both read
                // the device field. The broadcast comes last, once this screen already shows the
                // edited data.
                ReloadTitle();
                ReloadData();

                BroadcastEventManager.SendGatewayRepositoryUpdatedBroadcast(this.Context);
            }
            else
            {
                base.OnActivityResult(requestCode, resultCode, data);
            }
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_device_info;
        }

        protected override string GetTitle()
        {
            // If reading DisplayName throws, for instance because no gateway could be resolved and
            // device is null, the generic info title is returned instead.
            try
            {
                return device.DisplayName;
            }
            catch
            {
                return Activity.GetString(Resource.String.alert_title_info);
            }
        }

        protected override void AttachEventHandlers()
        {
            base.AttachEventHandlers();

            // DetachEventHandlers removes these same three handlers, so the two methods must be
            // kept in step.
            connectButton.Click += ConnectButton_Click;
            disconnectButton.Click += DisconnectButton_Click;
            maintainanceButton.Click += MaintainanceButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            base.DetachEventHandlers();

            connectButton.Click -= ConnectButton_Click;
            disconnectButton.Click -= DisconnectButton_Click;
            maintainanceButton.Click -= MaintainanceButton_Click;
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            connectButton = view.FindViewById<Button>(Resource.Id.connectButton);
            disconnectButton = view.FindViewById<Button>(Resource.Id.disconnectButton);
            maintainanceButton = view.FindViewById<Button>(Resource.Id.maintainanceButton);
            buttonsLL = view.FindViewById<LinearLayout>(Resource.Id.buttonsLL);

            // The list is filled as soon as the views are bound, using the device resolved in
            // OnCreate.
            ReloadData();
        }

        public IConnectionController ConnectionController { get; set; }

        /// <summary>
        /// With discovery-only off and the gateway associated with the current user, the repository
        /// copy is used. If that lookup throws, a gateway built from the discovery result is used
        /// instead, and in both cases IP and MAC are then taken from discovery when it is
        /// available. Otherwise only a discovered gateway can be shown. device is not cleared
        /// first, so when no branch assigns it, it keeps its previous value, which is null on the
        /// first call.
        /// </summary>
        private void ReloadDevice()
        {
            string deviceUID = Arguments.GetString(ArgumentDeviceUID);
            GatewayAssociationRepository associationRepository = (Context.ApplicationContext as ByMeApplication).AssociationRepository;
            isAssociated = associationRepository.IsAssociated(AuthenticationManager.User, deviceUID);

            bool isDiscovered = IpConnectorManager.Instance.IsDiscovered(deviceUID);

            // if  ShowOnlyDiscoveryInfo == false, device has to be retrieved from the local repository
            // and IP Address value is taken from the IpConnectorManager
            if (!showOnlyDiscoveryInfo && isAssociated)
            {
                ByMeGatewayRepository gatewayRepo = (Context.ApplicationContext as ByMeApplication).GatewayRepository;
                try
                {
                    device = gatewayRepo.GetGateway(AuthenticationManager.User, deviceUID);
                }
                catch (Exception ex)
                {
                    // The exception is discarded and discovery becomes the only source; if the
                    // gateway is not discovered either, device keeps its earlier value.
                    LocalIpConnectorDevice discoveredDevice = IpConnectorManager.Instance.GetDiscoveredDevice(deviceUID);
                    if (discoveredDevice != null) // device is discovered
                    {
                        device = new ByMeGateway(discoveredDevice);
                    }
                }

                // check if IP Address has been discovered and assigned
                if (isDiscovered && device != null)
                {
                    // Repository data keeps its stored addresses unless discovery knows the
                    // gateway, in which case IpAddress and MacAddress are overwritten with the
                    // current ones.
                    LocalIpConnectorDevice discoveredDevice = IpConnectorManager.Instance.GetDiscoveredDevice(deviceUID);
                    device.IpAddress = discoveredDevice.IpAddress;
                    device.MacAddress = discoveredDevice.MacAddress;
                }
            }
            else if (isDiscovered)
            {
                LocalIpConnectorDevice discoveredDevice = IpConnectorManager.Instance.GetDiscoveredDevice(deviceUID);
                if (discoveredDevice != null) // device is discovered
                {
                    device = new ByMeGateway(discoveredDevice);
                }
            }

            ReloadTitle();   
        }

        private void ReloadData()
        {
            // The handler is removed from the old adapter before the adapter is replaced, so the
            // replaced adapter no longer references this fragment's handler.
            if (ListView.Adapter is GatewayInfoListAdapter)
            {
                (ListView.Adapter as GatewayInfoListAdapter).EditButtonClick -= Adapter_EditButtonClick;
            }

            // A gateway that could not be loaded has no rows to show.
            ListView.Adapter = device == null ? null : CreateListAdapter(null);
        }

        /// <summary>
        /// The objects argument is ignored; the adapter builds its rows from device, isAssociated
        /// and showOnlyDiscoveryInfo. Each new adapter is subscribed here so that ReloadData can
        /// unsubscribe it later.
        /// </summary>
        protected override IListAdapter CreateListAdapter(System.Collections.Generic.IList<InfoItem> objects)
        {
            GatewayInfoListAdapter adapter = new GatewayInfoListAdapter(Context, device, isAssociated, showOnlyDiscoveryInfo);
            adapter.EditButtonClick += Adapter_EditButtonClick;
            return adapter;
        }

        private void ConnectButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug((sender as Button).Text + " button pressed", false);

            if (ConnectionController != null)
            {
                // On phones the gateway must pass PhoneCanConnectToDevice; tablets skip this
                // check. When the check fails, a dialog is shown and no connection is attempted.
                bool isTablet = Xamarin.Essentials.DeviceInfo.Idiom == Xamarin.Essentials.DeviceIdiom.Tablet;
                if (!isTablet && !ByMeConfigurator.Common.Utils.Utils.PhoneCanConnectToDevice(device as ByMeGateway))
                {
                    var dialog = new ByMeAlertDialog(Activity);
                    dialog.SetMessage(this.GetString(Resource.String.gateway_info_no_connection_zigbee_phone));
                    dialog.SetNeutralButton(this.GetString(Resource.String.gateway_info_no_connection_zigbee_phone_btn), (s, evt) =>
                    {
                        dialog.Hide();
                    });
                    dialog.Show();
                    return;
                }
                ConnectionController.Connect(device);
                // Visibility is refreshed right after the call, so it reflects ConnectedDeviceUID
                // as the controller reports it at that moment.
                UpdateConnectButton();
            }
        }

        private void DisconnectButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug((sender as Button).Text + " button pressed", false);

            if (ConnectionController != null)
            {
                ConnectionController.Disconnect(device);
                UpdateConnectButton();
            }
        }

        private void Adapter_EditButtonClick(object sender, InfoItemCellEventArgs e)
        {
            PCLLogger.Debug("Edit device name button pressed", false);

            // Editing applies only to associated gateways and only to rows in the General section;
            // all other edit clicks are ignored.
            if (device.Associated && e.InfoItem.Section == InfoItem.InfoSection.General)
            {

                // In offline mode a Bluetooth gateway cannot be edited: the offline dialog is
                // shown and the editor is not opened.
                if (VCloudDataService.Instance.OfflineMode && device.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth)
                {
                    showOfflineOperationNotPermittedDialog();
                    return;
                }
                if (ConnectionController != null)
                {

                    // The gateway is disconnected through the controller before the editor opens,
                    // and the buttons are updated to match.
                    ConnectionController.Disconnect(device);
                    UpdateConnectButton();
                }

                Intent intent = new Intent(Context, typeof(EditGatewayActivity));
                intent.PutExtra(EditGatewayActivity.ExtraDeviceUID, device.DeviceUID);
                // The result comes back to OnActivityResult under RequestCodeEditGateway, where
                // the edited gateway is reloaded from the repository.
                this.StartActivityForResult(intent, RequestCodeEditGateway);
            }
        }

        private void MaintainanceButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug("Device maintainance button pressed", false);

            // The maintenance screen is pushed with the current device object rather than with its
            // UID.
            GatewayMaintainanceFragment maintainanceFragment = GatewayMaintainanceFragment.NewInstance(device);
            PushFragment(maintainanceFragment);
        }

        private void UpdateConnectButton()
        {
            // Disconnect is shown only for the gateway that is connected now; otherwise connect
            // and maintenance depend on association and on not being in discovery-only mode.
            // A gateway that could not be loaded offers no button.
            if (device == null)
            {
                buttonsLL.Visibility = ViewStates.Gone;
                return;
            }
            // The connection is matched by DeviceUID. In this branch the maintenance button keeps
            // whatever visibility it already had.
            if (ConnectionController != null && ConnectionController.ConnectedDeviceUID == device.DeviceUID)
            {
                connectButton.Visibility = ViewStates.Gone;
                disconnectButton.Visibility = ViewStates.Visible;
            }
            else
            {
                // Example: an associated non-Bluetooth gateway that is not connected, with
                // discovery-only off, shows connect and maintenance and hides disconnect. The same
                // gateway opened in discovery-only mode hides all three buttons.
                disconnectButton.Visibility = ViewStates.Gone;

                GatewayAssociationRepository associationRepository = (Context.ApplicationContext as ByMeApplication).AssociationRepository;
                // Association is read from the repository again here rather than from the
                // isAssociated field.
                if (!showOnlyDiscoveryInfo && associationRepository.IsAssociated(AuthenticationManager.User, device.DeviceUID))
                {
                    connectButton.Visibility = ViewStates.Visible;
                    maintainanceButton.Visibility = ViewStates.Visible;
                }
                else
                {
                    connectButton.Visibility = ViewStates.Gone;
                    maintainanceButton.Visibility = ViewStates.Gone;
                }
            }

            // Runs after the branches above, so for Bluetooth gateways it hides connect and
            // maintenance whatever they set, and leaves disconnect as set.
            if (device.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth)
            {
                // bluetooth gateway supports only disconnect operation
                connectButton.Visibility = ViewStates.Gone;
                maintainanceButton.Visibility = ViewStates.Gone;
            }
        }
        /// <summary>
        /// Shows the offline-mode message with a single neutral button; the button's handler is
        /// empty, and its label reuses the string from the phone-connection dialog.
        /// </summary>
        private void showOfflineOperationNotPermittedDialog()
        {
            var dialog = new ByMeAlertDialog(Activity);
       
            dialog.SetMessage(GetString(Resource.String.alert_title_offline_mode));
            dialog.SetNeutralButton(GetString(Resource.String.gateway_info_no_connection_zigbee_phone_btn), (s, evt) => {
            });
            dialog.Show();
        }

        /// <summary>
        /// Tapping a row does nothing; edits arrive only through the adapter's EditButtonClick
        /// event.
        /// </summary>
        protected override void OpenItemAtIndex(int position)
        {
        }
    }
}
