/*
 * Drives the configurator's main screen: an idle view with a plant-list drawer, and a WebView that
 * shows the web app served by a connected gateway. OnCreate builds the WebView and always launches
 * AppSyncActivity, whose result opens the drawer or reruns discovery. A drawer or restore connect
 * goes through DoConnect, which binds and starts MainConnectionService. BoundDoConnect then
 * subscribes to the connection's events, and the attach, sfdiscovery and getstatus replies store
 * the gateway configuration until WebserverStarted loads the web app. Every teardown path ends in
 * DoWebserverTerminated, which clears IsBound, the shared event subscriptions and the cancellation
 * source. OnStop defers detaching by DelayedDetachTimeoutMillis and OnStart cancels that, or tries
 * to reconnect to the last stored device.
 */
using System;
using System.Collections.Generic;
using AndroidX.DrawerLayout.Widget;
using AndroidX.Fragment.App;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Common.WebappSupport;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Gateways;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using ByMeConfigurator.Droid.UI.Drawer.Plants;
using ByMeConfigurator.Droid.WebappSupport;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Interop;
using LibIpConnector;
using LibIpConnector.Messages;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using PCLStorage;
using File = System.IO.File;
using System.Threading.Tasks;
using System.Threading;
using Android.Content.PM;
using Android.Net;
using Xamarin.Auth;
using Android.Provider;
using Xamarin.Essentials;

namespace ByMeConfigurator.Droid.UI
{
    /// <summary>
    /// SingleTop delivers a relaunch to an existing top instance instead of stacking a new one, and
    /// ScreenOrientation.Behind takes the orientation of the activity beneath this one.
    /// </summary>
    [Activity(LaunchMode = Android.Content.PM.LaunchMode.SingleTop, WindowSoftInputMode = SoftInput.StateAlwaysHidden, ClearTaskOnLaunch = true, ScreenOrientation = ScreenOrientation.Behind)]
    public class MainActivity : BaseByMeActivity, IConnectionController, IByMeJavascriptInterfaceImplementor, IConnectionServiceManager
    {
        /// <summary>
        /// Window in milliseconds in which a second back press exits while connected; the flag it
        /// guards is reset by a delayed handler in OnBackPressed.
        /// </summary>
        private const long DoubleBackTapTimeoutMillis = 2000;

        private DrawerLayout drawerLayout;
        private ImageButton closeDrawerImageButton;
        private IdleView idleView;
        private FrameLayout webviewContainerLayout;
        /// <summary>
        /// Created in code in OnCreate rather than inflated, then added to webviewContainerLayout
        /// at full size.
        /// </summary>
        private WebView webview;
        /// <summary>
        /// Its LoadFinished and Error handlers are subscribed only just before a web app URL is
        /// loaded, and removed after the first finished load or on teardown.
        /// </summary>
        private ByMeWebViewClient webViewClient;
        private ByMeDownloadListener webViewDownloadListener;

        /// <summary>
        /// Shared helper for repository refresh, gateway configuration parsing and storage,
        /// association and the web server availability check.
        /// </summary>
        private ByMeHelper bymeHelper;

        /// <summary>
        /// Set in OnAttachFragment from whichever attached fragment implements IDeviceDiscoverer;
        /// while it is null, DiscoverDevices does nothing.
        /// </summary>
        private IDeviceDiscoverer deviceDiscoverer;

        /// <summary>
        /// Carries the delayed DetachOnStop posted in OnStop and removed again in OnStart.
        /// </summary>
        private Handler delayedDetachHandler = new Handler();
        /// <summary>
        /// 30000 ms, so the connection survives 30 seconds in the background before it is detached.
        /// </summary>
        public static long DelayedDetachTimeoutMillis = 30000;

        /// <summary>
        /// Written from outside this class and read here only through ServiceBinder.Service, and
        /// only after IsBound has been checked.
        /// </summary>
        public ConnectionServiceBinder ServiceBinder { private get; set; }
        /// <summary>
        /// Guards every access to the service; this class only ever sets it back to false, in
        /// DoWebserverTerminated, so the true value comes from outside.
        /// </summary>
        public bool IsBound { private get; set; }
        /// <summary>
        /// Replaced on every DoConnect and handed to UnbindService during teardown.
        /// </summary>
        private ConnectionServiceConnection connectionServiceConnection;

        private bool doubleBackToExitPressedOnce = false;
        private Toast doubleBackToExitToast;

        /// <summary>
        /// Created lazily when the web server starts; cancelling it in DoWebserverTerminated makes
        /// a pending availability check end with OperationCanceledException.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Request codes matched in OnActivityResult to tell the log export picker from the ETPRO
        /// report picker.
        /// </summary>
        public static int Request_Code_Export_Logs = 2424;
        public static int Request_Code_Export_EtproReport = 2425;
        /// <summary>
        /// Name of the temporary log file that ExportFile copies to the destination the user
        /// picked.
        /// </summary>
        public static string TempDeviceLogFilename = "device.log";

        /// <summary>
        /// Remembers whether the pending AppSyncActivity launch was a refresh, because
        /// OnActivityResult reacts differently to the two cases.
        /// </summary>
        private bool isARefresh;

        /// <summary>
        /// Temporary file name saved by OnDownloadEtproReport and read back when the document
        /// picker returns its result.
        /// </summary>
        private string etproFileName;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            PCLLogger.Debug("MainActivity:OnCreate");

            base.OnCreate(savedInstanceState);

            // Phones build the WebView on the activity context and tablets on the application
            // context; everything after this uses the same webview field.
            var isTablet = DeviceInfo.Idiom == DeviceIdiom.Tablet;

            if (!isTablet)
            {
                webview = new WebView(this);
            }
            else
            {
                webview = new WebView(Application as ByMeApplication);
            }

            // Created before any connection event can arrive, since the event handlers below use
            // it without a null check.
            bymeHelper = new ByMeHelper(Application as ByMeApplication);

            // Runs before SetContentView, so the layout and its strings are inflated with the
            // corrected locale.
            RepairWrongLocale();

            SetContentView(Resource.Layout.activity_main);

            drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawerLayout);
            webviewContainerLayout = FindViewById<FrameLayout>(Resource.Id.webviewContainerLayout);
            closeDrawerImageButton = FindViewById<ImageButton>(Resource.Id.closeDrawerButton);
            idleView = FindViewById<IdleView>(Resource.Id.idleView);

            // An empty name is shown when no user is signed in.
            idleView.UsernameTextView.Text = AuthenticationManager.User != null ? AuthenticationManager.User.Email : "";
            idleView.VersionTextView.Text = GetString(Resource.String.text_ByMe) + " " + ApplicationUtils.GetApplicationVersion(this);

            webViewClient = new ByMeWebViewClient();
            webViewDownloadListener = new ByMeDownloadListener(this, savedInstanceState);

            // JavaScript must be on both for the web app and for the bridge object registered
            // below.
            webview.Settings.JavaScriptEnabled = true;
            webview.SetWebChromeClient(new ByMeWebChromeClient(this));
            webview.SetWebViewClient(webViewClient);
            webview.SetDownloadListener(webViewDownloadListener);
            // The bridge is built with this activity as its implementor, so web app calls come
            // back to the IByMeJavascriptInterfaceImplementor methods further down.
            webview.AddJavascriptInterface(new ByMeJavascriptInterface(this), ByMeJavascriptInterface.JsNamespace);

            // Stays hidden behind the idle view until HideIdleView makes it visible.
            webview.Visibility = ViewStates.Gone;

            webviewContainerLayout.AddView(webview, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

            // Locked closed so the user cannot swipe it open; OpenDrawer is the only way in, and
            // it locks the drawer open.
            drawerLayout.SetDrawerLockMode(DrawerLayout.LockModeLockedClosed);

            // Attaching this fragment goes through OnAttachFragment, which wires it up as
            // connection initiator or discoverer if it implements those interfaces.
            SupportFragmentManager.BeginTransaction().Add(Resource.Id.drawerFragmentContainer, new PlantListFragment()).Commit();

            try
            {
                // A resource flag selects a fixed 160 percent initial scale; any failure reading
                // it is logged and OnCreate goes on.
                bool initialScaleUsed = Resources.GetBoolean(Resource.Boolean.webview_initial_scale_is_160);
                if (initialScaleUsed)
                {
                    webview.SetInitialScale(160);
                }
            }
            catch (Exception e)
            {
                PCLLogger.Error("Cannot set webview scale, exception:");
                PCLLogger.Error(e);
            }

            // Every fresh creation starts with app sync; its result arrives in OnActivityResult
            // with isARefresh set to false.
            ShowAppSyncActivity();
        }

        private void RepairWrongLocale()
        {
            // Keeps only the two-letter language part of the current UI culture name, so "it-IT"
            // becomes "it".
            var locale = new Java.Util.Locale(System.Globalization.CultureInfo.CurrentUICulture.Name.Substring(0, 2));
            var config = this.BaseContext.Resources.Configuration;
            // Sets both the Java default locale and the resource configuration, so the Java side
            // and the Android resources agree.
            Java.Util.Locale.Default = locale;
            config.SetLocale(locale);
            BaseContext.Resources.UpdateConfiguration(config, BaseContext.Resources.DisplayMetrics);
        }

        public void ShowAppSyncActivity(bool isARefresh = false)
        {
            this.isARefresh = isARefresh;
            Intent intent = new Intent(this, typeof(AppSyncActivity));
            // The AppSyncActivity constant is used as the request code, and OnActivityResult
            // reacts to it whatever the result code is.
            this.StartActivityForResult(intent, AppSyncActivity.APP_SYNC_ACTIVITY_RESULT_CODE);
        }

        protected override async void OnStart()
        {
            PCLLogger.Debug("MainActivity:OnStart");

            try
            {
                // Returning within the detach timeout cancels the pending DetachOnStop, so the
                // existing connection is kept.
                delayedDetachHandler.RemoveCallbacks(DetachOnStop);
            }
            catch (ObjectDisposedException)
            {
                PCLLogger.Error("ObjectDisposedException for delayedDetachHandler");
            }

            base.OnStart();

            // Handlers are added here and removed in OnStop, so each start/stop pair leaves
            // exactly one subscription.
            drawerLayout.DrawerOpened += DrawerLayout_DrawerOpened;
            drawerLayout.DrawerClosed += DrawerLayout_DrawerClosed;

            closeDrawerImageButton.Click += CloseDrawerImageButton_Click;
            idleView.OpenDrawerImageButton.Click += OpenDrawerImageButton_Click;

            ((ByMeApplication)Application).MainConnectionController = this;

            // Only an unbound activity tries to restore; since OnStart is async void, the base
            // lifecycle goes on before the restore finishes.
            if (!IsBound)
            {
                await TryReconnectToPreviousDevice();
            }
        }

        protected override void OnStop()
        {
            PCLLogger.Debug("MainActivity:OnStop");

            drawerLayout.DrawerOpened -= DrawerLayout_DrawerOpened;
            drawerLayout.DrawerClosed -= DrawerLayout_DrawerClosed;

            closeDrawerImageButton.Click -= CloseDrawerImageButton_Click;
            idleView.OpenDrawerImageButton.Click -= OpenDrawerImageButton_Click;

            try
            {
                // Detaching is deferred rather than done at once, which lets a short trip to
                // another app keep the gateway session.
                delayedDetachHandler.PostDelayed(DetachOnStop, DelayedDetachTimeoutMillis);
            }
            catch (ObjectDisposedException)
            {
                PCLLogger.Error("ObjectDisposedException for delayedDetachHandler");
            }

            base.OnStop();
        }

        public override void OnAttachFragment(AndroidX.Fragment.App.Fragment fragment)
        {
            base.OnAttachFragment(fragment);

            // A fragment can implement both interfaces, so the two checks are independent.
            if (fragment is IConnectionInitiator)
            {
                ((IConnectionInitiator)fragment).ConnectionController = this;
            }

            if (fragment is IDeviceDiscoverer)
            {
                deviceDiscoverer = (IDeviceDiscoverer)fragment;
            }
        }

        public override void OnBackPressed()
        {
            // The drawer sits at End gravity, and back presses are handled there first.
            if (drawerLayout.IsDrawerOpen((int)GravityFlags.End))
            {
                // Close drawer on back button when no fragment is in back stack
                if (SupportFragmentManager.BackStackEntryCount == 0)
                {
                    // With no pushed fragments, back closes the drawer, which also locks it closed
                    // and clears the back stack.
                    CloseDrawer(true);
                }
                else
                {
                    // Otherwise the base handler pops the top fragment inside the drawer.
                    base.OnBackPressed();
                }
            }
            else if (!IsBound || doubleBackToExitPressedOnce)
            {
                // Reached when nothing is connected or on the second press inside the window; any
                // pending toast is cancelled before exiting.
                if (doubleBackToExitToast != null)
                {
                    doubleBackToExitToast.Cancel();
                    doubleBackToExitToast = null;
                }
                base.OnBackPressed();
            }
            else
            {
                // First press while connected: arm the flag and warn, then disarm after 2000 ms. A
                // press at 0 s and another at 1.5 s exits; a second press at 2.5 s only arms the
                // flag again.
                doubleBackToExitPressedOnce = true;
                doubleBackToExitToast = Toast.MakeText(this, GetString(Resource.String.alert_text_clickRoundAgainToExit), ToastLength.Short);
                doubleBackToExitToast.Show();
                new Handler().PostDelayed(() =>
                {
                    doubleBackToExitPressedOnce = false;
                    doubleBackToExitToast = null;
                }, DoubleBackTapTimeoutMillis);
            }
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            // The download listener was built with savedInstanceState and keeps its own state
            // across recreation.
            webViewDownloadListener.OnSaveInstanceState(outState);
        }

        public override void OnRequestPermissionsResult(int requestCode, String[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Permission answers go to the download listener, which is the component that requests
            // them.
            webViewDownloadListener.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        private async Task UpdateRepositories()
        {
            try
            {
                // A false result is only logged, and the broadcasts still go out so listeners
                // refresh from whatever is stored. An UnauthorizedException logs out; any other
                // exception goes to the caller.
                if (!await bymeHelper.UpdateRepositories(false))
                {
                    PCLLogger.Error("ERROR updating repositories");
                }

                BroadcastEventManager.SendPlantRepositoryUpdatedBroadcast(this);
                BroadcastEventManager.SendGatewayRepositoryUpdatedBroadcast(this);
            }
            catch (UnauthorizedException e)
            {
                PCLLogger.Error("UpdateRepositories exception:");
                PCLLogger.Error(e);
                AuthenticationActivity.Logout(this);
            }
        }

        private async Task DiscoverDevices()
        {
            if (deviceDiscoverer != null)
            {
                await deviceDiscoverer.DiscoverDevices();
            }
        }

        private async Task TryReconnectToPreviousDevice()
        {
            try
            {
                // When the application has no restore repository, the app sync screen is shown
                // instead of a reconnect.
                var deviceConnectionRestoreRepository = ((ByMeApplication)Application).DeviceConnectionRestoreRepository;
                if (deviceConnectionRestoreRepository != null)
                {
                    // The last device UID is stored per user; when none is stored, nothing further
                    // happens.
                    var previousDeviceUID = deviceConnectionRestoreRepository.GetLastDeviceUID(AuthenticationManager.User);
                    if (previousDeviceUID != null)
                    {
                        // View changes are marshalled to the UI thread, because this runs after
                        // awaits in OnStart.
                        RunOnUiThread(() =>
                        {
                            idleView.ShowProgressBar();
                            CloseDrawer(true);
                        });

                        // Discovery and repository refresh run first, because the lookup below
                        // only finds devices already discovered.
                        await DiscoverDevices();
                        await UpdateRepositories();

                        var previousDevice = IpConnectorManager.Instance.GetDiscoveredDevice(previousDeviceUID);

                        if (previousDevice != null)
                        {
                            // DoConnect is called directly, since the progress bar and drawer were
                            // already handled above.
                            DoConnect(previousDeviceUID);
                        }
                        else
                        {
                            // A device that is no longer discovered has its stored UID cleared, so
                            // the next start does not try it again.
                            await deviceConnectionRestoreRepository.PutLastDeviceUID(AuthenticationManager.User, null);
                            RunOnUiThread(() => idleView.HideProgressBar());
                            ShowAppSyncActivity();
                        }
                    }
                }
                else
                {
                    ShowAppSyncActivity();
                }
            }
            catch (Exception e)
            {
                // Any failure during the restore is only logged.
                PCLLogger.Error("TryReconnectToPreviousDevice exception:");
                PCLLogger.Error(e);
            }
        }

        private void PrepareAndDoConnect(string deviceUID)
        {
            RunOnUiThread(() =>
            {
                idleView.ShowProgressBar();
                CloseDrawer(true);
            });

            // The UI update is posted, while binding starts right away on the calling thread.
            DoConnect(deviceUID);
        }

        private void DoConnect(string deviceUID)
        {
            // One service per connection
            if (IsBound)
            {
                // One service binding per connection: an existing one is torn down before the new
                // one is made.
                DoDisconnect();
            }

            // The new service connection carries the device UID to connect to once binding
            // completes.
            connectionServiceConnection = new ConnectionServiceConnection(this, deviceUID);

            Intent serviceIntent = new Intent(this, typeof(MainConnectionService));
            // AutoCreate creates the service for the binding, and StartService also starts it;
            // DoWebserverTerminated later stops it and unbinds.
            BindService(serviceIntent, connectionServiceConnection, Bind.AutoCreate);
            StartService(serviceIntent);
        }

        public void BoundDoConnect(string deviceUID)
        {
            // Needs ServiceBinder to be set. The six handlers added here are removed in the same
            // set in DoWebserverTerminated.
            var connection = ServiceBinder.Service.PrepareConnection(deviceUID);
            connection.IpConnectorError += Connection_IpConnectorError;
            connection.IpConnectorSuccess += Connection_IpConnectorSuccess;
            connection.IpConnectorExpired += Connection_IpConnectorExpired;
            connection.WebserverStarted += Connection_WebserverStarted;
            connection.WebserverTerminated += Connection_WebserverTerminated;
            connection.IpConnectorStatusChanged += Connection_IpConnectionStatusChanged;
            connection.OpenConnection();
        }

        private void RequestUpdateGatewayConfiguration(bool failureIsCritical = true)
        {
            if (IsBound)
            {
                // A failed request disconnects with a communication error only when critical; it
                // is critical after sfdiscovery and not when the web app asks.
                var success = bymeHelper.GetGatewayConfiguration(ServiceBinder.Service.Connection);
                if (!success && failureIsCritical)
                {
                    DoDisconnect(ServiceBinder.Service.Connection.TargetDevice.DeviceUID, GetString(Resource.String.error_text_communicationError));
                }
            }
        }

        private void DoDisconnect(string deviceUID = null, string error = null)
        {
            if (IsBound)
            {
                // Full teardown runs only when the service reports that it did disconnect.
                if (ServiceBinder.Service.Disconnect(deviceUID))
                {
                    DoWebserverTerminated(error);
                }
            }

            // The stored last device is cleared for any signed-in user, even when nothing was
            // bound, so the next OnStart will not reconnect.
            var user = AuthenticationManager.User;
            if (user != null)
            {
                var deviceConnectionRestoreRepository = ((ByMeApplication)Application).DeviceConnectionRestoreRepository;
                deviceConnectionRestoreRepository.PutLastDeviceUID(AuthenticationManager.User, null);
            }
        }

        private async void DetachOnStop()
        {
            string deviceUid = null;
            // Runs DelayedDetachTimeoutMillis after OnStop. The service reports the UID it
            // detached, and that UID is stored so OnStart can reconnect; when unbound, null is
            // stored, which clears it.
            if (IsBound && ServiceBinder.Service.DetachOnStop(out deviceUid))
            {
                DoWebserverTerminated();
            }

            var user = AuthenticationManager.User;
            if (user != null)
            {
                var deviceConnectionRestoreRepository = ((ByMeApplication)Application).DeviceConnectionRestoreRepository;
                await deviceConnectionRestoreRepository.PutLastDeviceUID(AuthenticationManager.User, deviceUid);
            }
        }

        private void DoWebserverTerminated(string error = null)
        {
            // Cancels any availability check still waiting in Connection_WebserverStarted.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource = null;
            }


            if (IsBound)
            {
                // Mirrors the subscriptions made in BoundDoConnect, so a later connection does not
                // get duplicate callbacks.
                var connection = ServiceBinder.Service.Connection;
                if (connection != null)
                {
                    connection.IpConnectorError -= Connection_IpConnectorError;
                    connection.IpConnectorSuccess -= Connection_IpConnectorSuccess;
                    connection.IpConnectorExpired -= Connection_IpConnectorExpired;
                    connection.WebserverStarted -= Connection_WebserverStarted;
                    connection.WebserverTerminated -= Connection_WebserverTerminated;
                    connection.IpConnectorStatusChanged -= Connection_IpConnectionStatusChanged;
                }

                // Stops and unbinds the service, then clears IsBound, which turns every later
                // IsBound-guarded call into a no-op until the next bind.
                ServiceBinder.Service.Stop();

                UnbindService(connectionServiceConnection);
                connectionServiceConnection = null;

                IsBound = false;
            }

            // Drops any load handlers still attached from a web app load that never finished.
            if (webViewClient != null)
            {
                webViewClient.LoadFinished -= WebViewClient_LoadFinished;
                webViewClient.Error -= WebViewClient_Error;
            }

            //Clear registered cookies
            CookieManager.Instance.RemoveAllCookie();
            //Clear webview cache
            webview?.Post(() => webview.ClearCache(true));

            // The optional error text goes to the idle view, which is then shown in place of the
            // web app.
            idleView.HideProgressBar(error);
            ShowIdleView();

            BroadcastEventManager.SendConnectionStatusUpdatedBroadcast(this);

            // Lets the screen turn off again now that no web app is running.
            SetKeepDeviceActive(false);
        }

        private async void Connection_IpConnectionStatusChanged(object sender, IpConnectorMessageEventArgs e)
        {
            // Assumes the response is a ChangeStatusResponse; a configuration that cannot be
            // parsed is ignored.
            ChangeStatusResponse statusResponse = (ChangeStatusResponse)e.Response;
            ByMeGateway changedGatewayConfiguration = bymeHelper.ParseGatewayConfiguration(statusResponse);
            if (changedGatewayConfiguration != null)
            {
                if (await bymeHelper.UpdateGatewayConfiguration(changedGatewayConfiguration))
                {
                    BroadcastEventManager.SendGatewayRepositoryUpdatedBroadcast(this);
                }
                else
                {
                    PCLLogger.Debug("ERROR sending device configuration");
                }
            }
        }

        private void Connection_IpConnectorError(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            // The numeric error code is cast to IpConnectorConnectionError; every case updates the
            // UI on the UI thread.
            switch ((IpConnectorConnectionError)eventArgs.ErrorCode)
            {
                case IpConnectorConnectionError.ERROR_ACL: //user UID not allowed to connect
                    RunOnUiThread(() =>
                    {
                        // Only the ACL dialog's close button runs a full teardown; the other cases
                        // just hide the progress bar, some with a message.
                        var dialog = new ByMeAlertDialog(this, false);
                        dialog.SetMessage(GetString(Resource.String.error_text_connectionNotAllowed));
                        dialog.SetNeutralButton(GetString(Resource.String.modal_text_close), (s, e) =>
                        {
                            DoWebserverTerminated();
                        });
                        dialog.Show();

                        idleView.HideProgressBar();
                    });
                    break;
                case IpConnectorConnectionError.ERROR_NOT_SUPPORTED:
                    RunOnUiThread(() => idleView.HideProgressBar(GetString(Resource.String.error_text_deviceNotFound)));
                    break;
                case IpConnectorConnectionError.ERROR_BUSY: //another app connected
                    RunOnUiThread(() => idleView.HideProgressBar(GetString(Resource.String.error_text_connectionRefused)));
                    break;
                case IpConnectorConnectionError.ERROR_LOCKED:
                    RunOnUiThread(() =>
                    {
                        var dialog = new ByMeAlertDialog(this, false);
                        dialog.SetMessage(GetString(Resource.String.error_text_deviceLocked));
                        // For a locked device, closing the dialog does nothing more than dismiss
                        // it.
                        dialog.SetNeutralButton(GetString(Resource.String.modal_text_close), (s, e) => { });
                        dialog.Show();

                        idleView.HideProgressBar();
                    });
                    break;
                default:
                    RunOnUiThread(() =>
                    {
                        // Unlisted errors are shown only for the session and attach steps; errors
                        // from other functions pass silently.
                        if (eventArgs.Function == "session" ||
                            eventArgs.Function == "attach")
                        {
                            idleView.HideProgressBar(GetString(Resource.String.error_text_communicationError));
                        }
                    });
                    break;
            }
        }

        private void Connection_IpConnectorExpired(object sender, IpConnectorMessageEventArgs e)
        {
            PCLLogger.Warn("Connection expired!");

            // An expired connection is handled like a communication error on that device.
            DoDisconnect(e.Device.DeviceUID, GetString(Resource.String.error_text_communicationError));
        }

        private async void Connection_IpConnectorSuccess(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            String function = eventArgs.Function;
            var response = eventArgs.Response;

            // Successful replies are handled as they arrive. The attach reply requests system
            // function discovery, the sfdiscovery reply requests the gateway configuration, and
            // the getstatus reply stores the configuration.
            if (function == "attach")
            {
                BroadcastEventManager.SendConnectionStatusUpdatedBroadcast(this);
                AttachResponse attach = (AttachResponse)response;
                // A gateway without the "ConfGateway" category cannot be configured and is
                // disconnected.
                if (ServiceBinder.Service.Connection.IsSFCategorySupported("ConfGateway"))
                {
                    ServiceBinder.Service.DiscoverSystemFunctions("ConfGateway");
                    try
                    {
                        // A failed association is only logged; an UnauthorizedException logs the
                        // user out.
                        if (!await bymeHelper.CreateAssociationIfNeeded(attach))
                        {
                            PCLLogger.Error("ERROR associating device");
                        }
                    }
                    catch (UnauthorizedException e)
                    {
                        PCLLogger.Error("CreateAssociationIfNeeded exception:");
                        PCLLogger.Error(e);
                        AuthenticationActivity.Logout(this);
                    }
                }
                else
                {
                    PCLLogger.Error("Connection_IpConnectorSuccess: Unavailable SFCategory");
                    DoDisconnect(eventArgs.Device.DeviceUID, GetString(Resource.String.error_text_communicationError));
                }
            }
            else if (function == "sfdiscovery")
            {
                RequestUpdateGatewayConfiguration(true);
            }
            else if (function == "getstatus")
            {
                GetStatusResponse getStatusResponse = (GetStatusResponse)response;
                try
                {
                    ByMeGateway gateway = bymeHelper.ParseGatewayConfiguration(getStatusResponse);
                    // Without a configuration document the session cannot go on, so the handler
                    // disconnects and returns.
                    if (gateway == null)
                    {
                        PCLLogger.Error("Connection_IpConnectorSuccess: NULL ConfDoc. Aborting");
                        DoDisconnect(eventArgs.Device.DeviceUID, GetString(Resource.String.error_text_communicationError));
                        return;
                    }

                    if (!await bymeHelper.UpdateGatewayConfiguration(gateway))
                    {
                        PCLLogger.Error("ERROR sending device configuration");
                    }

                    // Mts gateways still have their configuration stored, but are then
                    // disconnected with a module-info-unavailable message.
                    if (gateway.DeviceClass == BaseByMeGateway.ModelClass.Mts)
                    {
                        DoDisconnect(eventArgs.Device.DeviceUID, GetString(Resource.String.module_info_unavailable));
                    }
                }
                catch (UnauthorizedException e)
                {
                    PCLLogger.Error("GETSTATUS exception:");
                    PCLLogger.Error(e);
                    AuthenticationActivity.Logout(this);
                }
            }
        }

        private async void Connection_WebserverStarted(object sender, WebserverStatusEventArgs eventArgs)
        {
            // The gateway is expected to be in the repository already; getstatus stores it before
            // this handler is reached.
            ByMeGateway gw = ((ByMeApplication)Application).GatewayRepository.GetGateway(AuthenticationManager.User, eventArgs.Device.DeviceUID);

            // Mts gateways never load a web app, which matches the disconnect in the getstatus
            // branch.
            if (gw.DeviceClass == BaseByMeGateway.ModelClass.Mts)
            {
                PCLLogger.Debug("Device is MTS: skipping webserver starting");
                return;
            }

            SetKeepDeviceActive(true);

            PCLLogger.Info("WEBSERVER starting at " + eventArgs.Url);

            // The web server URL is extended with resources and the app's long language code
            // before the availability check.
            var urlBuilded = WebappUtils.BuildUrl(eventArgs.Url, Resources, ByMeApplication.GetInstance(this).ViewProApplicationInfo.LongLanguageCode);

            // Show loading indicator
            idleView.ShowProgressBar();

            // An existing source is reused, so cancelling it in DoWebserverTerminated also stops
            // this check.
            if (cancellationTokenSource == null)
            {
                cancellationTokenSource = new CancellationTokenSource();
            }

            try
            {
                // Clear the cache and do cookies removal
                CookieManager.Instance.RemoveAllCookie();
                // Cookies and cache are cleared before the check, so the new web app does not
                // reuse a previous session.
                webview.Post(() => webview.ClearCache(true));

                // The check can be cancelled and validates the server certificate through
                // CertificateManager; a false result means the server is treated as permanently
                // unavailable.
                if (await bymeHelper.TryConnectionAvailability(urlBuilded, eventArgs.NeedsUserAuthentication, eventArgs.AttachToken, cancellationTokenSource.Token,
                        c => CertificateManager.VerifyCertificate(c, ByMeApplication.GetInstance(this))))
                {
                    var url = await BaseByMeHelper.PrepareAuthenticatedUrlIfNeeded(urlBuilded, eventArgs.NeedsUserAuthentication);

                    // The load handlers are subscribed just before loading on the WebView's
                    // thread, and the attach token is sent as a "Token" header.
                    webview.Post(() =>
                    {
                        webViewClient.LoadFinished += WebViewClient_LoadFinished;
                        webViewClient.Error += WebViewClient_Error;

                        var headers = new Dictionary<string, string>();
                        headers.Add("Token", eventArgs.AttachToken);

                        webview.LoadUrl(url, headers);
                    });
                }
                else
                {
                    PCLLogger.Debug("TryConnectionAvailability: permanently not available");
                    DoDisconnect(eventArgs.Device.DeviceUID, GetString(Resource.String.error_text_communicationError));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation and any other exception both end in the same disconnect with a
                // communication error.
                PCLLogger.Debug("TryConnectionAvailability canceled");
                DoDisconnect(eventArgs.Device.DeviceUID, GetString(Resource.String.error_text_communicationError));
            }
            catch (Exception e)
            {
                PCLLogger.Debug("TryConnectionAvailability: terminated with exception " + e.Message);
                DoDisconnect(eventArgs.Device.DeviceUID, GetString(Resource.String.error_text_communicationError));
            }
        }

        private void Connection_WebserverTerminated(object sender, WebserverStatusEventArgs eventArgs)
        {
            string error = null;
            // Only an unexpected end shows an error; a planned end returns to the idle view
            // silently.
            if (eventArgs.IsUnexpected)
            {
                error = GetString(Resource.String.error_text_communicationError);
            }
            DoWebserverTerminated(error);
        }

        private void OpenDrawerImageButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug("Menu button pressed");
            OpenDrawer(true);
        }

        private void CloseDrawerImageButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug("Close menu button pressed");
            CloseDrawer(true);
        }

        private async void DrawerLayout_DrawerOpened(object sender, DrawerLayout.DrawerOpenedEventArgs e)
        {
            // Discovery runs again on each opening of the drawer.
            await DiscoverDevices();
        }

        private void DrawerLayout_DrawerClosed(object sender, DrawerLayout.DrawerClosedEventArgs e)
        {
            if (deviceDiscoverer != null)
            {
                // Discovered devices are dropped on close, so the next opening starts from a fresh
                // discovery.
                deviceDiscoverer.ClearDiscoveredDevices();
            }
        }

        void WebViewClient_LoadFinished(WebView sender, string url)
        {
            // After the first completed load, later page errors no longer disconnect the gateway.
            webViewClient.LoadFinished -= WebViewClient_LoadFinished;
            webViewClient.Error -= WebViewClient_Error;
        }

        void WebViewClient_Error(WebView sender, string message)
        {
            // A load error disconnects with no specific UID, and the WebView's message is appended
            // after a colon.
            DoDisconnect(null, GetString(Resource.String.error_text_load_webapp_error) + ": " + message);
        }

        private void OpenDrawer(bool animated = true)
        {
            drawerLayout.OpenDrawer((int)GravityFlags.End, animated);
            // Locked open so the user cannot swipe it closed; ToggleDrawer or CloseDrawer are the
            // way out.
            drawerLayout.SetDrawerLockMode(DrawerLayout.LockModeLockedOpen);
        }

        private void CloseDrawer(bool animated = true)
        {
            // Locks before closing, then pops the whole fragment back stack; a null name with
            // PopBackStackInclusive pops every entry.
            drawerLayout.SetDrawerLockMode(DrawerLayout.LockModeLockedClosed);
            drawerLayout.CloseDrawer((int)GravityFlags.End, animated);

            SupportFragmentManager.PopBackStackImmediate(null, AndroidX.Fragment.App.FragmentManager.PopBackStackInclusive);
        }

        private void ShowIdleView()
        {
            webview.Post(() =>
            {
                // Loading about:blank unloads the web app before the WebView is hidden.
                webview.LoadUrl("about:blank");
                webview.Visibility = ViewStates.Gone;
            });

            idleView.Post(() =>
            {
                idleView.Visibility = ViewStates.Visible;
            });

            PCLLogger.Debug("Idle view visible");
        }

        private void HideIdleView()
        {
            webview.Post(() =>
            {
                // Both changes are posted to the views, so this can be called from the JavaScript
                // bridge off the UI thread.
                webview.Visibility = ViewStates.Visible;
            });

            idleView.Post(() =>
            {
                idleView.HideProgressBar();
                idleView.Visibility = ViewStates.Gone;
            });

            PCLLogger.Debug("Idle view hidden");
        }

        // IConnectionController

        public string ConnectedDeviceUID
        {
            get
            {
                // Null whenever no service is bound.
                if (IsBound)
                {
                    return ServiceBinder.Service.ConnectedDeviceUID;
                }
                return null;
            }
        }

        public void Connect(BaseByMeGateway device)
        {
            var gatewayAssociationRepository = ((ByMeApplication)Application).AssociationRepository;
            var deviceUID = device.DeviceUID;

            // Only devices associated with the current user are connected; for any other device
            // the call does nothing.
            if (gatewayAssociationRepository.IsAssociated(AuthenticationManager.User, deviceUID))
            {
                PrepareAndDoConnect(deviceUID);
            }
        }

        public void Disconnect(BaseByMeGateway device)
        {
            Disconnect(device.DeviceUID);
        }

        public void Disconnect(string deviceUID)
        {
            DoDisconnect(deviceUID);
        }

        // IByMeJavascriptInterfaceImplementor

        public void OnWebappStarted()
        {
            HideIdleView();
        }

        public void ToggleDrawer()
        {
            // JavaScript interface calls arrive on a background thread, so the drawer is toggled
            // through a post.
            drawerLayout.Post(() =>
            {
                if (drawerLayout.IsDrawerOpen((int)GravityFlags.End))
                {
                    CloseDrawer(true);
                }
                else
                {
                    OpenDrawer(true);
                }
            });
        }

        public void ReportEtproImportStatus(string content)
        {
            ByMeJavascriptInterface.ReportEtproStatus(webview, content);
        }

        public void OnGatewayConfigurationChanged()
        {
            // Requested as non-critical, so a failure caused by the web app does not disconnect.
            RequestUpdateGatewayConfiguration(false);
        }

        public void RequestDiscoveredPlantsList()
        {
            // Sends the currently discovered plants back into the web app through the bridge.
            List<Plant> plants = IpConnectorManager.Instance.GetDiscoveredPlants();
            ByMeJavascriptInterface.SetDiscoveredPlantsList(webview, plants);
        }

        public void ExportCustomTexts()
        {
            var intent = new Intent(this, typeof(ExportCustomTextsActivity));
            // ConnectedDeviceUID is null when nothing is bound, and that null is passed on as the
            // extra.
            intent.PutExtra("ByMeConfigurator.Droid.UI.BaseTextFileExportActivity.Extra.DeviceUID", ConnectedDeviceUID);
            this.StartActivity(intent);
        }

        public void ImportCustomTexts()
        {
            var intent = new Intent(this, typeof(ImportCustomTextsActivity));
            intent.PutExtra("ByMeConfigurator.Droid.UI.BaseTextFileExportActivity.Extra.DeviceUID", ConnectedDeviceUID);
            this.StartActivity(intent);
        }

        protected BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            // The application context is expected to implement IRepositorySource.
            var repositorySource = (IRepositorySource)this.ApplicationContext;

            return repositorySource.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
        }

        public void ImportPlantBackup()
        {
            // Looks up the connected gateway and dereferences it without a null check.
            var gw = RetrieveDevice(ConnectedDeviceUID);

            // Backup import needs the gateway to be both associated and currently discovered;
            // otherwise only a notice is shown.
            if (!gw.Associated || !IpConnectorManager.Instance.IsDiscovered(gw.DeviceUID))
            {
                var dialog = new ByMeAlertDialog(this, false);
                dialog.SetMessage(GetString(Resource.String.url_backup_action_not_allowed));
                dialog.SetNeutralButton(GetString(Resource.String.modal_text_OK), (s, e) => { });
                dialog.Show();
            }
            else
            {
                var intent = new Intent(this, typeof(BackupStrategyMenuActivity));
                intent.PutExtra("ByMeConfigurator.Droid.UI.ImportBackupActivity.Extra.DeviceUID", ConnectedDeviceUID);
                // ETPRO import is enabled only for gateways of the Ag class.
                intent.PutExtra("ByMeConfigurator.Droid.UI.ImportBackupActivity.Extra.EtproEnabled", gw.DeviceClass == BaseByMeGateway.ModelClass.Ag);
                this.StartActivity(intent);
            }
        }

        public async void OnDownloadEtproReport(string filename, string content)
        {
            // Earlier temp files are deleted and the report is saved under this name;
            // OnActivityResult later copies it to the document the user creates.
            etproFileName = filename;

            await FileRepository.Instance.DeleteTempFilesAsync();
            await FileRepository.Instance.SaveAsync(FileRepository.DefaultTempFilesFolderName, etproFileName, content, false);

            // ACTION_CREATE_DOCUMENT lets the user choose the destination; the extras are hints
            // for the system picker, and the title sets the suggested file name.
            Intent intent = new Intent(Intent.ActionCreateDocument);
            intent.PutExtra("android.content.extra.SHOW_ADVANCED", true);
            intent.PutExtra("android.content.extra.FANCY", true);
            intent.PutExtra("android.content.extra.SHOW_FILESIZE", true);
            intent.PutExtra(Intent.ExtraTitle, filename);
            intent.SetType("text/*");
            intent.AddCategory(Intent.CategoryOpenable);

            try
            {
                StartActivityForResult(Intent.CreateChooser(intent, GetString(Resource.String.popup_message_selectFolder)), Request_Code_Export_EtproReport);
            }
            catch (Exception e)
            {
                // Failing to open the picker is only logged, and the temp file stays on disk.
                PCLLogger.Error("Error trying to open intent, exception:");
                PCLLogger.Error(e);
            }
        }

        private void SetKeepDeviceActive(bool keepDeviceActive)
        {
            // Window flags are changed on the UI thread, because callers include connection
            // events.
            RunOnUiThread(() =>
            {
                if (keepDeviceActive)
                {
                    Window.AddFlags(WindowManagerFlags.KeepScreenOn);
                }
                else
                {
                    Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                }
            });
        }

        public BaseIpConnectorConnection GetConnectionOrDefault(string deviceUID)
        {
            if (IsBound)
            {
                // Returns the live connection only for the bound device whose attach has
                // completed. Bound to "A" with attach done, the UID "A" returns the connection and
                // "B" returns null.
                var service = ServiceBinder?.Service;
                if (service?.ConnectedDeviceUID == deviceUID && service.Connection != null && service.Connection.AttachCompleted)
                {
                    return service.Connection;
                }
            }
            return null;
        }

        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // On an OK result, the temp device log is copied to the URI the user picked.
            if (requestCode == Request_Code_Export_Logs && resultCode == Result.Ok)
            {
                await ExportFile(data.Data);
            }
            else if (requestCode == Request_Code_Export_EtproReport && resultCode == Result.Ok)
            {
                // The ETPRO report saved by OnDownloadEtproReport is copied from the temp folder
                // into the chosen document.
                using (var os = ContentResolver.OpenOutputStream(data.Data))
                using (var inputStream = await FileRepository.Instance.OpenFile(etproFileName, PCLStorage.FileAccess.ReadAndWrite, FileRepository.DefaultTempFilesFolderName))
                {
                    await inputStream.CopyToAsync(os);
                }
            }
            else if (requestCode == AppSyncActivity.APP_SYNC_ACTIVITY_RESULT_CODE)
            {
                // After app sync, whatever the result code, a first launch opens the drawer
                // without animation and a refresh reruns discovery.
                drawerLayout.Post(async () =>
                {
                    if (!isARefresh)
                    {
                        OpenDrawer(false);
                    }
                    else
                    {
                        await DiscoverDevices();
                    }
                });
            }
        }

        private async Task ExportFile(Android.Net.Uri destinationUri)
        {
            // Copies the temp log into the output stream the content resolver opens for the picked
            // URI, and disposes both streams.
            using (var os = ContentResolver.OpenOutputStream(destinationUri))
            using (var inputStream = await FileRepository.Instance.OpenFile(TempDeviceLogFilename, PCLStorage.FileAccess.ReadAndWrite, FileRepository.DefaultTempFilesFolderName))
            {
                await inputStream.CopyToAsync(os);
            }
        }
    }
}
