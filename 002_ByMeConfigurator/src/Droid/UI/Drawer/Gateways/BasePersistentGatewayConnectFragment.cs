/*
 * Drives a gateway connection for a drawer fragment and reports the outcome through the task
 * returned by ConnectAsync. It either reuses a primary connection from the application's
 * connection controller, or binds and starts a connection service to open a secondary one.
 * Connection events then move through attach, system-function discovery and getstatus, where the
 * gateway configuration is parsed and, for secondary connections, uploaded. The shared
 * TaskCompletionSource is created in OnCreate, so ConnectAsync must run after OnCreate, and only
 * its first result counts. Stopping the fragment schedules a delayed detach that OnStart cancels.
 */
using System;
using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.Service;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using Android.Content;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public abstract class BasePersistentGatewayConnectFragment : BaseDrawerFragment, IConnectionInitiator, IConnectionServiceManager
    {
        #region Constants

        /// <summary>
        /// Key under which CreateArguments stores the device UID and OnCreate reads it back.
        /// </summary>
        protected const string ArgumentDeviceUID = "ByMeConfigurator.Droid.UI.BaseGatewayConnectFragment.Arguments.DeviceUID";

        #endregion

        #region Views

        private ProgressBar progressBar;
        protected TextView statusTextView;
        private ImageButton backButton;

        #endregion

        #region Instance Fields
        
        private ConnectionServiceConnection connectionServiceConnection;
        private BaseIpConnectorConnection connection;
        /// <summary>
        /// Completed once per fragment instance; later TrySetResult calls are ignored, so the first
        /// outcome (success, or failure with optional error args) wins.
        /// </summary>
        private TaskCompletionSource<(bool success, IpConnectorMessageEventArgs error)> tcs;
        private Intent connectServiceIntent;
        #endregion

        #region Arguments

        protected static Bundle CreateArguments(string deviceUID)
        {
            var arguments = new Bundle();
            arguments.PutString(ArgumentDeviceUID, deviceUID);
            return arguments;
        }

        #endregion

        #region Properties

        protected BaseByMeGateway Device { get; private set; }
        protected ByMeHelper ByMeHelper { get; private set; }

        /// <summary>
        /// ServiceBinder and IsBound are set from outside the fragment once the connection service
        /// is bound; members that read them assume they are current.
        /// </summary>
        public ConnectionServiceBinder ServiceBinder { private get; set; }
        public bool IsBound { private get; set; }

        public IConnectionController ConnectionController { get; set; }

        /// <summary>
        /// Both fall back to an empty string until a connection has been obtained in ConnectAsync
        /// or BoundDoConnect.
        /// </summary>
        protected string AuthToken => connection?.CurrentToken ?? string.Empty;
        protected string RootApiAddress => connection?.RootApiUrl ?? string.Empty;
        /// <summary>
        /// Set only when ConnectAsync found no primary connection; it controls whether the parsed
        /// configuration is uploaded and whether DetachOnStop may disconnect.
        /// </summary>
        protected bool IsSecondaryConnection { get; private set; }
        protected bool UseForegroundService { get; set; }

        #endregion

        #region Life cycle


        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var deviceUID = Arguments.GetString(ArgumentDeviceUID);
            Device = RetrieveDevice(deviceUID);
            ByMeHelper = new ByMeHelper((ByMeApplication)Context.ApplicationContext);

            tcs = new TaskCompletionSource<(bool, IpConnectorMessageEventArgs)>();

            ConnectionController = ((ByMeApplication)Activity.Application).MainConnectionController;
        }

        protected bool ShouldCloseConnectionAfter30Seconds { get; set; } = true;



        /// <summary>
        /// Shared between OnStop, which posts DetachOnStop, and OnStart, which removes it, so
        /// returning before the timeout keeps the connection.
        /// </summary>
        Handler delayedDetachHandler = new Handler();
        public override void OnStart()
        {
            PCLLogger.Debug("BasePersistentGatewayConnectFragment:OnStart");
            try
            {
                delayedDetachHandler.RemoveCallbacks(DetachOnStop);
            }
            catch (ObjectDisposedException)
            {
                PCLLogger.Error("ObjectDisposedException for delayedDetachHandler");
            }

            base.OnStart();

            if (backButton != null)
            {
                backButton.Click += BackButton_Click;
            }
        }

        public override void OnStop()
        {
            try
            {
                if (ShouldCloseConnectionAfter30Seconds)
                {
                    delayedDetachHandler.PostDelayed(DetachOnStop, MainActivity.DelayedDetachTimeoutMillis);
                }
            }
            catch (ObjectDisposedException)
            {
                PCLLogger.Error("ObjectDisposedException for delayedDetachHandler");
            }

            if (backButton != null)
            {
                backButton.Click -= BackButton_Click;
            }

            base.OnStop();
        }

        void DetachOnStop()
        {
            // Disconnects only for a bound secondary connection when the service also agrees to
            // detach; the activity is finished in every case.
            if (IsBound && IsSecondaryConnection && ShouldCloseConnectionAfter30Seconds && ServiceBinder.Service.DetachOnStop(out var tag)) { Disconnect(); }

            Activity?.Finish();
        }

        #endregion

        #region Abstract methods

        protected abstract BaseByMeGateway RetrieveDevice(string deviceUID);

        #endregion

        #region Utility methods

        protected override String GetTitle() => Device.DisplayName;

        protected override void BindSubviews(View view)
        {
            progressBar = view.FindViewById<ProgressBar>(Resource.Id.fragment_connect_progressBar);
            statusTextView = view.FindViewById<TextView>(Resource.Id.fragment_connect_statusTextView);
            backButton = view.FindViewById<ImageButton>(Resource.Id.button_back);
        }

        /// <summary>
        /// Work is posted so the view updates run on the views' UI thread whatever thread calls
        /// this; it also releases NavigationLocked.
        /// </summary>
        private void HideProgressBar(string message)
        {

            progressBar.Post(() =>
            {
                progressBar.Visibility = ViewStates.Gone;
                NavigationLocked = false;
            });

            statusTextView.Post(() =>
            {
                statusTextView.Text = message;
            });
        }
        #endregion

        #region Connection handling

        /// <summary>
        /// Locks navigation and shows progress before deciding which connection path to take; the
        /// returned task completes later from the connection event handlers.
        /// </summary>
        protected Task<(bool success, IpConnectorMessageEventArgs error)> ConnectAsync()
        {
            PCLLogger.Info("Trying to retrieve existing connection for device " + Device.DeviceUID);

            NavigationLocked = true;
            progressBar.Visibility = ViewStates.Visible;
            statusTextView.SetText(Resource.String.fragmentConnect_connectingMessage);

            connection = ConnectionController?.GetConnectionOrDefault(Device.DeviceUID);

            if (connection == null)
            {
                PCLLogger.Info("No primary connection found: creating a secondary one");

                IsSecondaryConnection = true;

                // Binding with AutoCreate creates the service if needed, and starting it as well
                // keeps it alive independently of the binding until Disconnect calls StopService.
                connectionServiceConnection = new ConnectionServiceConnection(this, Device.DeviceUID);
                connectServiceIntent = UseForegroundService
                    ? new Intent(Context, typeof(ForegroundConnectionService))
                    : new Intent(Context, typeof(UtilityConnectionService));
                Context.BindService(connectServiceIntent, connectionServiceConnection, Bind.AutoCreate);

                // From API 26 a foreground service has to be started with StartForegroundService;
                // older versions and the utility service use StartService.
                if ((int)Android.OS.Build.VERSION.SdkInt >= 26 && UseForegroundService)
                {
                    Context.StartForegroundService(connectServiceIntent);
                }
                else
                {
                    Context.StartService(connectServiceIntent);
                }
            }
            else
            {
                // For a primary connection the configuration is requested right away and arrives
                // as a getstatus success; no upload follows because IsSecondaryConnection stays
                // false.
                connection.IpConnectorSuccess += OnIpConnectorSuccess;
                connection.IpConnectorError += OnIpConnectorError;
                connection.WebserverTerminated += Connection_WebserverTerminated;
                connection.IpConnectorExpired += OnExpire;                

                ByMeHelper.GetGatewayConfiguration(connection);

                NavigationLocked = false;
            }

            return tcs.Task;
        }

        private void UnsubscribeFromConnectionEvents()
        {
            connection.IpConnectorError -= OnIpConnectorError;
            connection.WebserverStarted -= OnWebServerStarted;
            connection.WebserverTerminated -= Connection_WebserverTerminated;
        }

        /// <summary>
        /// Only detaches handlers from a primary connection; the service disconnect, unbind and
        /// stop happen only while bound, and IsBound is cleared so a repeated call skips that part.
        /// </summary>
        public virtual void Disconnect(string message = null)
        {
            if (connection != null)
            {
                connection.IpConnectorExpired -= OnExpire;
                connection.IpConnectorError -= OnConnectorError;
                connection.WebserverTerminated -= Connection_WebserverTerminated;
            }

            if (IsBound)
            {
                HideProgressBar(message);

                PCLLogger.Info("Closing secondary connection with device " + Device.DeviceUID);
                if (IsBound) ServiceBinder.Service.Disconnect(Device?.DeviceUID);


                Activity?.UnbindService(connectionServiceConnection);
                if (connectServiceIntent != null && Context != null)
                    Context.StopService(connectServiceIntent);

                connectionServiceConnection = null;
                IsBound = false;
            }

        }

        /// <summary>
        /// Called once the bound service can prepare a connection for the device; handlers are
        /// attached before OpenConnection so no early event is missed.
        /// </summary>
        public void BoundDoConnect(string deviceUID)
        {
            connection = ServiceBinder.Service.PrepareConnection(deviceUID);
            connection.IpConnectorError += OnIpConnectorError;
            connection.WebserverStarted += OnWebServerStarted;
            connection.IpConnectorSuccess += OnIpConnectorSuccess;
            connection.WebserverTerminated += Connection_WebserverTerminated;

            connection.OpenConnection();
        }

        /// <summary>
        /// Steps through the handshake: attach checks that the ConfGateway category is supported
        /// and starts discovery, sfdiscovery requests the configuration, and getstatus finishes the
        /// sequence.
        /// </summary>
        async void OnIpConnectorSuccess(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            var function = eventArgs.Function;
            var response = eventArgs.Response;

            if (function == "attach")
            {
                var attachResponse = (AttachResponse)response;

                if (ServiceBinder.Service.Connection.IsSFCategorySupported("ConfGateway"))
                {
                    ServiceBinder.Service.DiscoverSystemFunctions("ConfGateway");
                }
                else
                {
                    Disconnect(GetString(Resource.String.fragmentConnect_loadConfigurationError_perm));
                    tcs.TrySetResult((false, null));
                }
            }
            else if (function == "sfdiscovery")
            {
                if (IsBound) UpdateConfiguration();
            }
            else if (function == "getstatus")
            {

                // Detached first so later getstatus responses do not run the parse and upload
                // again.
                connection.IpConnectorSuccess -= OnIpConnectorSuccess;

                var getStatusResponse = (GetStatusResponse)response;

                try
                {
                    var updatedDevice = ByMeHelper.ParseGatewayConfiguration(getStatusResponse);
                    if (updatedDevice == null)
                    {
                        PCLLogger.Debug("Connection_IpConnectorSuccess: NULL ConfDoc. Aborting");
                        Disconnect(GetString(Resource.String.fragmentConnect_loadConfigurationError_perm));
                        tcs.TrySetResult((false, null));
                        return;
                    }

                    if (IsSecondaryConnection)
                    {
                        // A failed upload is only logged; the task still completes with success.
                        if (!await ByMeHelper.UpdateGatewayConfiguration(updatedDevice))
                        {
                            PCLLogger.Debug("ERROR sending device configuration");
                        }
                    }

                    tcs.TrySetResult((true, null));
                }
                catch (UnauthorizedException)
                {
                    PCLLogger.Error("UpdateGatewayConfiguration: UnauthorizedException");
                    // The task is not completed on this path; the user is logged out instead.
                    AuthenticationActivity.Logout(Activity);
                }
                catch (Exception ex)
                {
                    PCLLogger.Error(ex);

                    tcs.TrySetResult((false, null));
                }
                finally
                {
                    UnsubscribeFromConnectionEvents();
                    NavigationLocked = false;
                }
            }
        }

        /// <summary>
        /// After the failure is reported, later errors and expiry go to handlers that disconnect
        /// and finish the activity; removing OnExpire before adding it keeps it subscribed only
        /// once.
        /// </summary>
        private void OnIpConnectorError(object sender, IpConnectorMessageEventArgs args)
        {
            UnsubscribeFromConnectionEvents();
            tcs.TrySetResult((false, args));
            connection.IpConnectorError += OnConnectorError;
            connection.IpConnectorExpired -= OnExpire;
            connection.IpConnectorExpired += OnExpire;
            NavigationLocked = false;
        }

        private void OnWebServerStarted(object sender, WebserverStatusEventArgs args)
        {
            connection.WebserverStarted -= OnWebServerStarted;
            connection.IpConnectorExpired -= OnExpire;
            connection.IpConnectorExpired += OnExpire;            
        }

        /// <summary>
        /// Only an unexpected termination counts as a failure, and it is reported with null error
        /// args.
        /// </summary>
        void Connection_WebserverTerminated(object sender, WebserverStatusEventArgs e)
        {
            if (e.IsUnexpected)
            {
                OnIpConnectorError(sender, null);
            }
        }

        private void OnExpire(object sender, IpConnectorMessageEventArgs args)
        {
            Disconnect();
            ShowMessageActivity(GetString(Resource.String.connectionExpired).ToUpperInvariant(), Activity.GetString(Resource.String.oops).ToUpperInvariant());
            Activity.Finish();
        }

        protected void OnConnectorError(object sender, IpConnectorMessageEventArgs args)
        {
            Disconnect();
            ShowMessageActivity(GetString(Resource.String.server_connection_error).ToUpperInvariant(), Activity.GetString(Resource.String.firmwareUpdater_connectionErrorSever).ToUpperInvariant());
            Activity.Finish();
        }

        /// <summary>
        /// Subclasses call this when their work on the connection is done; it detaches every
        /// handler so no later event can finish the activity, except when the rebooting message is
        /// requested.
        /// </summary>
        protected void ConnectionCompleted(bool showDeviceIsRebootingDialog)
        {
            connection.IpConnectorExpired -= OnExpire;
            connection.IpConnectorError -= OnConnectorError;
            connection.IpConnectorError -= OnIpConnectorError;
            connection.WebserverStarted -= OnWebServerStarted;
            connection.WebserverTerminated -= Connection_WebserverTerminated;

            if (showDeviceIsRebootingDialog)
            {
                ShowMessageActivity(GetString(Resource.String.connectionExpired).ToUpperInvariant(), Activity.GetString(Resource.String.oops).ToUpperInvariant());
                Activity.Finish();
            }
        }

        /// <summary>
        /// If the configuration request cannot be sent, failure is reported with null error args
        /// and the same error and expiry handlers as in OnIpConnectorError are installed.
        /// </summary>
        private void UpdateConfiguration()
        {
            var success = ByMeHelper.GetGatewayConfiguration(connection);

            if (!success)
            {
                UnsubscribeFromConnectionEvents();

                tcs.TrySetResult((false, null));
                connection.IpConnectorError += OnConnectorError;
                connection.IpConnectorExpired -= OnExpire;
                connection.IpConnectorExpired += OnExpire;
                NavigationLocked = false;
            }
        }

        #endregion

        #region Event handlers

        private void BackButton_Click(object sender, EventArgs e)
        {
            Disconnect();
        }

      
        #endregion
    }
}
