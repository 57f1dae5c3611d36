/*
 * Base drawer fragment that connects to one gateway through the bound UtilityConnectionService and
 * shows a progress view, then either nothing or a message, while the session runs. DoConnect binds
 * and starts the service, and BoundDoConnect subscribes to the connection's events and opens it.
 * Success events then move through attach, sfdiscovery, doaction and getstatus, and subclasses
 * supply the device, the action and what happens on completion. Disconnect reverses the
 * subscriptions, shows the outcome, and can drop the device association before unbinding. IsBound
 * and ServiceBinder are the shared state that gate each of these steps.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.Service;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public abstract class BaseGatewayConnectFragment : BaseDrawerFragment, IConnectionServiceManager
    {
        #region Constants

        /// <summary>
        /// Static and writable rather than const. It is the result-intent key set to true when the
        /// screen closes after a permission-denied message.
        /// </summary>
        public static string PermissionDeniedExtra = "PermissionDenied";
        /// <summary>
        /// Key for the device UID in the fragment arguments: CreateArguments writes it and OnCreate
        /// reads it back.
        /// </summary>
        protected const string ArgumentDeviceUID = "ByMeConfigurator.Droid.UI.BaseGatewayConnectFragment.Arguments.DeviceUID";

        #endregion

        #region Variables Declaration

        protected LinearLayout progressView;
        protected FrameLayout messageView;
        protected TextView messageTV;
        Button closeMessageViewButton;
        /// <summary>
        /// Lives from DoConnect to Disconnect, which passes it to UnbindService and then clears it.
        /// </summary>
        internal ConnectionServiceConnection connectionServiceConnection;

        #endregion

        #region Getter / Setter

        protected static Bundle CreateArguments(string deviceUID)
        {
            Bundle result = new Bundle();
            result.PutString(ArgumentDeviceUID, deviceUID);

            return result;
        }

        /// <summary>
        /// Set once in OnCreate, so GetTitle, DoConnect and Disconnect rely on OnCreate having run.
        /// </summary>
        protected BaseByMeGateway Device { get; private set; }
        /// <summary>
        /// Created in OnActivityCreated, so it is null in OnCreate and stays null until the
        /// activity exists.
        /// </summary>
        protected ByMeHelper ByMeHelper { get; private set; }

        public ConnectionServiceBinder ServiceBinder { get; set; }
        /// <summary>
        /// IsBound gates Disconnect, DoDisconnect and the sfdiscovery and doaction steps, so it
        /// must be true before events arrive.
        /// </summary>
        public bool IsBound { get; set; }

        #endregion

        #region Public Methods

        protected abstract BaseByMeGateway RetrieveDevice(string deviceUID);
        protected abstract void DoAction(BaseIpConnectorConnection connection);
        protected abstract void OnConnectionCompleted();

        #endregion

        #region Lifecycle

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Arguments must be set, for example from CreateArguments; a bundle without the key
            // gives RetrieveDevice a null UID.
            var deviceUID = Arguments.GetString(ArgumentDeviceUID);
            Device = RetrieveDevice(deviceUID);
        }
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // The cast throws if the application context is not a ByMeApplication.
            ByMeHelper = new ByMeHelper((ByMeApplication)Context.ApplicationContext);
        }

        #endregion

        #region View Management

        protected override void BindSubviews(View view)
        {
            progressView = view.FindViewById<LinearLayout>(Resource.Id.ProgressView);
            messageView = view.FindViewById<FrameLayout>(Resource.Id.MessageView);
            messageTV = view.FindViewById<TextView>(Resource.Id.MessageTV);
            closeMessageViewButton = view.FindViewById<Button>(Resource.Id.CloseMessageViewButton);
        }
        protected override void AttachEventHandlers()
        {
            // Guards against a layout without the close button, where FindViewById returned null.
            if (closeMessageViewButton != null)
            {
                closeMessageViewButton.Click += CloseMessageViewButton_Click;
            }
        }
        protected override void DetachEventHandlers()
        {
            if (closeMessageViewButton != null)
            {
                closeMessageViewButton.Click -= CloseMessageViewButton_Click;
            }
        }
        protected override string GetTitle()
        {
            return Device.DisplayName;
        }

        /// <summary>
        /// The visibility changes are posted to the view queue, but the navigation lock is set at
        /// once on the calling thread. A null or blank message hides the message view and unlocks
        /// navigation. Any other text is shown and keeps navigation locked until the user closes
        /// it.
        /// </summary>
        protected virtual void HideProgressBar(string message)
        {
            if (progressView != null)
            {
                progressView.Post(() =>
                {
                    progressView.Visibility = ViewStates.Gone;
                });
            }

            if (messageView != null)
            {
                messageView.Post(() =>
                {
                    messageTV.Text = message;
                    messageView.Visibility = string.IsNullOrWhiteSpace(message) ? ViewStates.Gone : ViewStates.Visible;
                });
            }

            NavigationLocked = !string.IsNullOrWhiteSpace(message);
        }

        protected virtual void ShowProgressBar()
        {
            // The lock and both visibility changes happen together only when the posted action
            // runs, not at call time.
            progressView.Post(() =>
            {
                // Lock navigation
                NavigationLocked = true;

                if (progressView != null)
                {
                    progressView.Visibility = ViewStates.Visible;
                }

                if (messageView != null)
                {
                    messageView.Visibility = ViewStates.Gone;
                }
            });
        }

        #endregion

        #region Connection Management

        /// <summary>
        /// An existing binding is torn down first so each call starts a fresh session. StartService
        /// after BindService keeps the service running as a started service, independent of this
        /// fragment's binding.
        /// </summary>
        protected async void DoConnect()
        {
            if (IsBound)
            {
                await Disconnect();
            }

            ShowProgressBar();

            connectionServiceConnection = new ConnectionServiceConnection(this, Device.DeviceUID);

            var connectionIntent = new Intent(Context, typeof(UtilityConnectionService));
            Context.BindService(connectionIntent, connectionServiceConnection, Bind.AutoCreate);

            Context.StartService(connectionIntent);
        }

        /// <summary>
        /// A null message means success and a non-null message means failure, which is also shown
        /// on screen. Handlers are removed before the service disconnect, so no further events
        /// reach this fragment.
        /// </summary>
        public virtual async Task Disconnect(string message = null)
        {
            if (IsBound)
            {
                var connection = ServiceBinder.Service.Connection;

                if (connection != null)
                {
                    connection.IpConnectorError -= Connection_IpConnectorError;
                    connection.IpConnectorSuccess -= Connection_IpConnectorSuccess;
                    connection.IpConnectorExpired -= Connection_IpConnectorExpired;
                    connection.WebserverTerminated -= Connection_WebserverTerminated;
                    connection.IpConnectorStatusChanged -= Connection_IpConnectorStatusChanged;
                }

                HideProgressBar(message);

                // Example: message null with ShouldRemoveAssociationOnSuccess true gives true; a
                // failure text with ShouldRemoveAssociationOnFailure false gives false.
                bool removeAssociation = (message == null && ShouldRemoveAssociationOnSuccess()) ||
                                         (message != null && ShouldRemoveAssociationOnFailure());
                
                // Must run before IsBound is cleared, because DoDisconnect does nothing when
                // IsBound is false.
                await DoDisconnect(Device, removeAssociation);

                Context.UnbindService(connectionServiceConnection);
                connectionServiceConnection = null;

                IsBound = false;
            }
        }

        /// <summary>
        /// Either detaches and removes the device in the service and removes its association
        /// through ByMeHelper, or only disconnects by UID, passing null when no device is given.
        /// </summary>
        async Task DoDisconnect(BaseByMeGateway device = null, bool removeAssociation = false)
        {
            if (IsBound)
            {
                if (device != null && removeAssociation)
                {
                    ServiceBinder.Service.DetachAndRemove(device.DeviceUID);
                    await ByMeHelper.RemoveAssociation(device);
                }
                else
                {
                    ServiceBinder.Service.Disconnect(device?.DeviceUID);
                }
            }
        }

        /// <summary>
        /// Needs ServiceBinder to be set already. Subscribing before OpenConnection means no early
        /// event is missed, and the five handlers match the five that Disconnect removes.
        /// </summary>
        public void BoundDoConnect(string deviceUID)
        {
            BaseIpConnectorConnection connection = ServiceBinder.Service.PrepareConnection(deviceUID);

            connection.IpConnectorError += Connection_IpConnectorError;
            connection.IpConnectorSuccess += Connection_IpConnectorSuccess;
            connection.WebserverTerminated += Connection_WebserverTerminated;
            connection.IpConnectorExpired += Connection_IpConnectorExpired;
            connection.IpConnectorStatusChanged += Connection_IpConnectorStatusChanged;

            connection.OpenConnection();
        }

        protected virtual void ProcessAttachResponse(AttachResponse attachResponse)
        {
        }

        protected virtual bool ShouldRemoveAssociationOnSuccess()
        {
            return false;
        }

        protected virtual bool ShouldRemoveAssociationOnFailure()
        {
            return false;
        }

        /// <summary>
        /// A false result ends the session with the unknown-data message; a true result leaves the
        /// session open.
        /// </summary>
        protected virtual async Task OnDoActionReceived(BaseIpConnectorConnection connection, DoActionResponse response)
        {
            if (!ByMeHelper.GetGatewayConfiguration(connection))
            {
                await Disconnect(GetString(Resource.String.exception_message_data_unknown_retrieved));
            }
        }

        /// <summary>
        /// Dispatches on the response's function name. attach starts ConfGateway discovery or
        /// fails, sfdiscovery hands the connection to DoAction, doaction goes to
        /// OnDoActionReceived, and getstatus stores the parsed gateway and ends the session.
        /// </summary>
        protected virtual async void Connection_IpConnectorSuccess(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            var function = eventArgs.Function;
            var response = eventArgs.Response;

            if (function == "attach")
            {
                var attachResponse = (AttachResponse)response;

                if (ServiceBinder.Service.Connection.IsSFCategorySupported("ConfGateway"))
                {
                    ServiceBinder.Service.DiscoverSystemFunctions("ConfGateway");

                    ProcessAttachResponse(attachResponse);
                }
                else
                {
                    // Bluetooth gateways get their own permissions text; all other classes share
                    // one.
                    var deviceTypeResourceId = Device.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth ? Resource.String.permissions_bluetooth_view : Resource.String.permissions_view;
                    var deviceTypeText = GetString(deviceTypeResourceId);

                    await Disconnect(deviceTypeText);
                }
            }
            else if (function == "sfdiscovery")
            {
                // Skips the step if Disconnect has already run before this event was handled.
                if (IsBound)
                {
                    DoAction(ServiceBinder.Service.Connection);
                }
            }
            else if (function == "doaction")
            {
                if (IsBound)
                {
                    await OnDoActionReceived(ServiceBinder.Service.Connection, (DoActionResponse)response);
                }
            }
            else if (function == "getstatus")
            {
                // The cast throws if a getstatus event carries any other response type.
                var getStatusResponse = (GetStatusResponse)response;

                try
                {
                    var gateway = ByMeHelper.ParseGatewayConfiguration(getStatusResponse);

                    if (gateway != null)
                    {
                        await ByMeHelper.UpdateGatewayConfiguration(gateway);
                    }
                    else
                    {
                        await Disconnect(GetString(Resource.String.exception_message_data_unknown_retrieved));
                    }
                }
                catch (UnauthorizedException)
                {
                    // Logs out, and the finally block still runs afterwards.
                    AuthenticationActivity.Logout(Activity);
                }
                finally
                {
                    // Runs on every outcome. After a failure, Disconnect(message) has already
                    // cleared IsBound, so this call does nothing and the failure message stays
                    // visible. OnConnectionCompleted is then called even after a failure or
                    // logout.
                    await Disconnect();
                    OnConnectionCompleted();
                }
            }
        }

        protected virtual void Connection_IpConnectorExpired(object sender, IpConnectorMessageEventArgs e)
        {
        }

        protected virtual void Connection_IpConnectorError(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            HandleIpConnectorError(eventArgs);
        }

        protected virtual void HandleIpConnectorError(IpConnectorMessageEventArgs eventArgs)
        {
            // Only errors for these five functions end the session; errors for any other function,
            // such as getstatus, are ignored here.
            var opcodes = new string[] { "session", "attach", "sfdiscovery", "doaction", "post-attach" };

            if (opcodes.Contains(eventArgs.Function))
            {
                // Permission-denied gets the unauthorized text, which CloseMessageViewButton_Click
                // later recognises by comparing strings.
                if(eventArgs.ErrorCode == BaseIpConnectorResponse.ReturnCodeErrorPermissionDenied)
                {
                    // Fire-and-forget: the discarded task is not awaited, so the handler returns
                    // before the disconnect completes.
                    _= Disconnect(GetString(Resource.String.exception_message_cloud_user_not_authorized));
                    return;
                }
                else
                {
                    _ = Disconnect(GetString(Resource.String.exception_message_data_unknown_retrieved));
                }
            }
        }

        protected virtual void Connection_WebserverTerminated(object sender, WebserverStatusEventArgs eventArgs)
        {
            // IsAdded prevents GetString being called on a detached fragment, and expected
            // shutdowns end quietly.
            if (IsAdded && eventArgs.IsUnexpected)
            {
                _ = Disconnect(GetString(Resource.String.exception_message_data_unknown_retrieved));
            }
        }

        protected virtual void Connection_IpConnectorStatusChanged(object sender, IpConnectorMessageEventArgs e)
        {

        }

        #endregion
     
        #region UI Eventhandling

        /// <summary>
        /// The activity is always finished with Canceled. The PermissionDenied extra is added only
        /// when the displayed text equals the unauthorized string exactly.
        /// </summary>
        protected virtual void CloseMessageViewButton_Click(object sender, EventArgs e)
        {
            var messageIntent = new Intent();
            if (messageTV.Text == GetString(Resource.String.exception_message_cloud_user_not_authorized))
            {
                messageIntent.PutExtra(PermissionDeniedExtra, true);
            }

            Activity.SetResult(Result.Canceled, messageIntent);
            Activity.Finish();
        }

        #endregion
    }
}
