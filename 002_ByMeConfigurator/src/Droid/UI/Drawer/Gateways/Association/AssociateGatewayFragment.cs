/*
 * Runs the wizard step that binds one discovered, unassociated gateway to a plant. The fragment
 * resolves the plant from its arguments, wraps the discovered device under the chosen display
 * name, and on the associate button starts the base class connection. Once connected, DoAction
 * writes plant and device info, the response triggers a configuration read, and a failed read
 * starts a clean of the gateway tracked by isRevertingDoAction. Known gateway error codes end the
 * connection with their own message, and a completed connection replaces this screen with the
 * wizard end fragment.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Common;
using LibIpConnector;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using LocalIpConnectorDevice = LibIpConnector.Model.LocalIpConnectorDevice;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways.Association
{
    public class AssociateGatewayFragment : BaseGatewayConnectFragment
    {
        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.AssociateGatewayFragment.Arguments.PlantUID";
        private const string ArgumentDeviceName = "ByMeConfigurator.Droid.UI.AssociateGatewayFragment.Arguments.DeviceName";

        /// <summary>
        /// Gateway error codes that get a dedicated message in HandleIpConnectorError; any other
        /// code falls through to the base handler.
        /// </summary>
        private const int WrongTokenErrorCode = 2;
        private const int ResponseTimeoutErrorCode = 12;
        private const int GatewayBusyErrorCode = 22;

        private ViewGroup preAssociateLayout;
        private ViewGroup associateLayout;
        private Button associateButton;

        private Plant plant;

        /// <summary>
        /// deviceUID goes into the base class arguments, while the name and plant UID are stored
        /// under this fragment's own keys for RetrieveDevice and OnCreate.
        /// </summary>
        public static AssociateGatewayFragment NewInstance(string deviceUID, string deviceName, string plantUID)
        {
            var fragment = new AssociateGatewayFragment();

            var arguments = CreateArguments(deviceUID);
            arguments.PutString(ArgumentDeviceName, deviceName);
            arguments.PutString(ArgumentPlantUID, plantUID);
            fragment.Arguments = arguments;

            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var plantUID = Arguments.GetString(ArgumentPlantUID);

            // The plant is looked up once for the current user; DoAction and OnConnectionCompleted
            // use it later.
            plant = ((ByMeApplication)Context.ApplicationContext).PlantRepository.GetPlant(AuthenticationManager.User, plantUID);
        }

        protected override BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            var deviceName = Arguments.GetString(ArgumentDeviceName);

            // The gateway must already be known to IpConnectorManager from discovery; it is
            // wrapped as unassociated and given the name chosen earlier in the wizard.
            LocalIpConnectorDevice ipDevice = IpConnectorManager.Instance.GetDiscoveredDevice(deviceUID);
            var newDevice = new UnassociatedByMeGateway(ipDevice);
            newDevice.DisplayName = deviceName;
            return newDevice;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_associate_to_plant;
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            preAssociateLayout = view.FindViewById<ViewGroup>(Resource.Id.pre_associate_layout);
            associateButton = view.FindViewById<Button>(Resource.Id.associate_button);
            associateLayout = view.FindViewById<ViewGroup>(Resource.Id.associate_layout);
        }

        protected override void AttachEventHandlers()
        {
            associateButton.Click += AssociateButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            associateButton.Click -= AssociateButton_Click;
        }

        private void AssociateButton_Click(object sender, EventArgs e)
        {
            // Hiding the pre-association layout and the button keeps a second tap from starting
            // another connection.
            preAssociateLayout.Visibility = ViewStates.Gone;
            associateButton.Visibility = ViewStates.Gone;


            DoConnect();
        }

        protected override bool ShouldRemoveAssociationOnFailure()
        {
            return true;
        }

        protected override async void ProcessAttachResponse(AttachResponse attachResponse)
        {
            base.ProcessAttachResponse(attachResponse);

            try
            {
                // Runs after the base handling; an UnauthorizedException while creating the
                // association logs the user out.
                await ByMeHelper.CreateAssociationIfNeeded(attachResponse);
            }
            catch (UnauthorizedException)
            {
                AuthenticationActivity.Logout(Activity);
            }
        }

        /// <summary>
        /// Set while a clean of the gateway is in flight after a failed configuration read, so the
        /// next DoAction response is taken as the end of that revert rather than as the answer to
        /// the plant info write.
        /// </summary>
        private bool isRevertingDoAction = false;
        protected override async void DoAction(LibIpConnector.Model.BaseIpConnectorConnection connection)
        {
            // Writes the plant and display name to the gateway; if ByMeHelper reports the request
            // failed, the connection is closed with an error.
            var success = ByMeHelper.SetPlantAndDeviceInfo(connection, plant, Device.DisplayName);
            if (!success)
            {
                await Disconnect(GetString(Resource.String.Error_Setting_Plant_And_Device_Info));
            }
        }

        protected override async Task OnDoActionReceived(BaseIpConnectorConnection connection, DoActionResponse response)
        {
            if (isRevertingDoAction)
            {
                await Disconnect(GetString(Resource.String.Error_Setting_Plant_And_Device_Info));
                isRevertingDoAction = false;
            }
            else
            {
                // Response to the plant info write: the configuration is requested next. If that
                // request fails, the flag is set and the gateway cleaned; if the clean also fails,
                // the connection ends at once and the flag is reset.
                var success = ByMeHelper.GetGatewayConfiguration(connection);
                if (!success)
                {
                    isRevertingDoAction = true;
                    success = ByMeHelper.CleanGateway(connection);
                    if (!success)
                    {
                        await Disconnect(GetString(Resource.String.Error_Setting_Plant_And_Device_Info));
                        isRevertingDoAction = false;
                    }
                }
            }
        }

        protected override void HandleIpConnectorError(IpConnectorMessageEventArgs eventArgs)
        {
            switch (eventArgs.ErrorCode)
            {
                case WrongTokenErrorCode:
                    // These Disconnect calls are not awaited, so the handler returns before the
                    // disconnect finishes.
                    Disconnect(GetString(Resource.String.Connect_Error_Wrong_Token));
                    break;
                case ResponseTimeoutErrorCode:
                    Disconnect(GetString(Resource.String.Connect_Error_Response_Timeout));
                    break;
                case GatewayBusyErrorCode:
                    Disconnect(GetString(Resource.String.Connect_Error_Gateway_Busy));
                    break;
                default:
                    base.HandleIpConnectorError(eventArgs);
                    break;
            }
        }

        protected override void OnConnectionCompleted()
        {
            // Posting to a view runs the fragment replacement on the UI thread.
            associateLayout.Post(() =>
            {
                ReplaceFragment(AssociationWizardEndFragment.NewInstance(plant.PlantUID));
            });
        }

        public override async Task Disconnect(string message = null)
        {
            await base.Disconnect(message);

            // After the base teardown, the bound service also drops its connection to this device;
            // skipped when no device was resolved or no service is bound.
            if (Device != null && ServiceBinder.Service != null)
            {
                ServiceBinder.Service.Disconnect(Device.DeviceUID);
            }
        }
    }
}
