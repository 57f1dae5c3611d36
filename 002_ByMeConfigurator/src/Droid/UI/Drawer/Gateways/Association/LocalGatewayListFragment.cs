/*
 * Lists gateways found on the local network and lets the user pick one to associate with the plant
 * passed in the arguments. Discovery runs on every OnStart and on each tap of the reload button:
 * it updates the associations repository, asks DiscoverHelper for devices, and rebuilds the
 * adapter from Data. Choosing a row checks with ByMeHelper whether the gateway fits the plant and
 * is free, then either pushes the association editor or explains the refusal in an alert.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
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

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways.Association
{
    public class LocalGatewayListFragment : BaseGatewayListFragment, ByMeConfigurator.Common.UI.Drawer.IDeviceDiscoverer
    {
        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.LocalGatewayListFragment.Arguments.PlantUID";

        private ImageButton reloadImageButton;

        private string plantUID;

        /// <summary>
        /// Built in OnActivityCreated from the application context, so it exists by the time
        /// OnStart triggers discovery; DiscoverHelper is created earlier in OnCreate because
        /// BindSubviews already needs it.
        /// </summary>
        private ByMeHelper bymeHelper;
        private DiscoverHelper discoverHelper;

        private TextView messageLabel;


        public static LocalGatewayListFragment NewInstance(string plantUID)
        {
            var fragment = new LocalGatewayListFragment();

            var arguments = new Bundle();
            arguments.PutString(ArgumentPlantUID, plantUID);
            fragment.Arguments = arguments;

            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            plantUID = Arguments.GetString(ArgumentPlantUID);

            discoverHelper = new DiscoverHelper();
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            bymeHelper = new ByMeHelper((ByMeApplication)Context.ApplicationContext);
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_gateway_nearby;
        }

        protected override string GetTitle()
        {
            return null;
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            discoverHelper.BindSubviews(view);

            reloadImageButton = view.FindViewById<ImageButton>(Resource.Id.reload_image_button);

            messageLabel = view.FindViewById<TextView>(Resource.Id.device_available_message);
        }

        protected override void AttachEventHandlers()
        {
            base.AttachEventHandlers();
            reloadImageButton.Click += ReloadImageButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            base.DetachEventHandlers();
            reloadImageButton.Click -= ReloadImageButton_Click;
        }

        public override void OnStart()
        {
            base.OnStart();
            // Not awaited: discovery continues after OnStart returns.
            DiscoverDevices();
        }

        public async Task DiscoverDevices()
        {
            messageLabel.Post(() =>
            {
                messageLabel.Visibility = ViewStates.Gone;
            });

            if (ListView.Adapter != null)
            {
                ((ByMeGatewayListAdapter)ListView.Adapter).NotifyDataSetChanged();
            }

            discoverHelper.StartProgressBar();

            try
            {
                // Associations are updated before discovery so that the device list built with
                // bymeHelper reflects them.
                await bymeHelper.UpdateAssociationsRepository();
                Data = await discoverHelper.DoDiscoverDevices(Context, bymeHelper);
                discoverHelper.StopProgressBar();

                ListView.Post(() =>
                {
                    // Adapter and empty-state label are both set through Post on their views; the
                    // label shows only when discovery returned no gateways.
                    ListView.Adapter = CreateListAdapter(Data);
                });

                messageLabel.Post(() =>
                {
                    messageLabel.Visibility = Data.Count > 0 ? ViewStates.Gone : ViewStates.Visible;
                });
            }
            catch (DataServiceException e)
            {
                if (e.IsUnauthorizedException())
                    AuthenticationActivity.Logout(Activity);
            }
        }

        public void ClearDiscoveredDevices()
        {
        }

        private void ReloadImageButton_Click(object sender, EventArgs e)
        {
            DiscoverDevices();
        }

        protected override IListAdapter CreateListAdapter(IList<BaseByMeGateway> objects)
        {
            // Relies on the base adapter being a ByMeGatewayListAdapter; EnableAlreadyAssociated
            // and ShowInstallerAccessInfo are both switched off for this list.
            var adapter = (ByMeGatewayListAdapter)base.CreateListAdapter(objects);
            adapter.EnableAlreadyAssociated = false;
            adapter.ShowInstallerAccessInfo = false;
            return adapter;
        }

        protected override void OpenItemAtIndex(int position)
        {
            try
            {
                var ipDevice = Data[position];

                // A row without a gateway or device UID is logged and ignored.
                if (ipDevice == null || string.IsNullOrWhiteSpace(ipDevice.DeviceUID))
                {
                    PCLLogger.Error("Selected device is null or does not have a valid deviceUID");
                    return;
                }

                var isValidForCurrentPlant = bymeHelper.CanAddDeviceToPlant(ipDevice, plantUID);
                // A gateway qualifies only if ByMeHelper allows it on this plant and it carries no
                // plant UID or this plant's own; a gateway already tied to another plant passes
                // the first check but fails the second and gets the already-associated message.
                var isValidPlantIndex = string.IsNullOrWhiteSpace(ipDevice.PlantUID) || ipDevice.PlantUID == plantUID;
                if (isValidForCurrentPlant && isValidPlantIndex)
                {
                    // The whole gateway object and the plant UID go on to the editor step of the
                    // wizard.
                    PushFragment(AssociateEditGatewayFragment.NewInstance(ipDevice, plantUID));
                }
                else
                {
                    var plant = ((ByMeApplication)Activity.Application).PlantRepository.GetPlant(AuthenticationManager.User, plantUID);

                    var alert = new ByMeAlertDialog(Activity, false);

                    // The model rule comes first: Mts gateways have the home-gateway restriction,
                    // Ag on a SMART plant has the smart one, and anything else the standard one.
                    // The already-associated message shows only when the model fits.
                    if (!isValidForCurrentPlant)
                    {
                        if (ipDevice.DeviceClass == BaseByMeGateway.ModelClass.Mts)
                            alert.SetMessage(GetString(Resource.String.AssociateDevice_Home_Gateway_restriction));
                        else if (ipDevice.DeviceClass == BaseByMeGateway.ModelClass.Ag && plant.Type == Plant.PlantType.SMART)
                            alert.SetMessage(GetString(Resource.String.AssociateDevice_Smart_restriction));
                        else
                            alert.SetMessage(GetString(Resource.String.AssociateDevice_Standard_restriction));
                    }
                    else
                    {
                        alert.SetMessage(GetString(Resource.String.PM_Error_Gateway_Already_Associated));
                    }

                    // The OK button only dismisses the alert.
                    alert.SetNeutralButton(GetString(Resource.String.Generic_OK), (s, e) => { });
                    alert.Show();
                }
            }
            catch (Exception ex)
            {
                // Any exception while opening a row, including a position outside Data, is logged
                // and the tap ends with no change.
                PCLLogger.Error("LocalGatewayListFragment.OpenItemAtIndex exception:");
                PCLLogger.Error(ex);
            }
        }

        protected override bool ShowOnlyDiscoveryInfo()
        {
            return true;
        }
    }
}
