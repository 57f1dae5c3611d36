/*
 * Lists the third-party clients configured on one gateway and drives add, rename, remove and
 * pending-association requests over the gateway connection. After the base class connects, an
 * attach success triggers discovery of the ThirdParty system functions. Each discovery result
 * rebuilds Settings, the client list, the adapter and the bottom button. It also keeps a single
 * status-change registration, for the vendor that has an active setup code. A successful doaction
 * triggers another discovery when the category is supported, so changes are read back from the
 * gateway rather than applied locally. Message ids returned by the request helpers tie responses
 * to the request that caused them. Status-change events update setup codes in place and are
 * forwarded to the host activity.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Droid.UI.Common;
using Android.Content;
using LibIpConnector;
using LibIpConnector.Model;
using LibIpConnector.Messages;
using LibIpConnector.Model.Events;
using LibIpConnector.Messages.Responses;
using Android.App;
using Android.Content.Res;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    #region ThirdPartyClientsFragment

    public class ThirdPartyClientsFragment : BaseGatewayConnectFragment
    {
        // Members

        #region Private members

        private ThirdPartyClientsSettings _settings;
        /// <summary>
        /// Replaced only through the Settings setter; the delete and edit handlers look clients up
        /// here by ID.
        /// </summary>
        private List<ThirdPartyClient> ThirdPartyClients = new List<ThirdPartyClient>();
        private Button bottomButton;
        private ListView listView;
        private ImageButton reloadButton;
        /// <summary>
        /// Set after attach and after each successful doaction, and cleared by the next discovery.
        /// Analytics therefore go out once per such event and not on a plain reload.
        /// </summary>
        private bool shouldSendClientAnalytics;
        /// <summary>
        /// Holds the id of the add request until the next discovery consumes it or an error for it
        /// arrives.
        /// </summary>
        private string addClientMessageId;
        /// <summary>
        /// SFId of the vendor currently registered for setup code status changes, or -1 when no
        /// registration is held.
        /// </summary>
        private long LastRegisterSFId = -1;
        private string removePendingAssociationMessageId;
        private string removeClientMessageId;
        /// <summary>
        /// Marks that the shown error came from a doaction request, which changes what closing the
        /// message does.
        /// </summary>
        private bool IsADoActionError;

        private ThirdPartyClientsSettings Settings
        {
            get { return _settings;  }
            set
            {
                // Setting Settings also replaces the client list; null yields an empty list rather
                // than keeping the old clients.
                _settings = value;
                if (_settings != null)
                {
                    ThirdPartyClients = _settings.GetAllClients();
                }
                else
                {
                    ThirdPartyClients = new List<ThirdPartyClient>();
                }
            }
        }
        #endregion

        // Methods

        #region ctor/lifecycle

        public static ThirdPartyClientsFragment NewInstance(string deviceUID)
        {
            var fragment = new ThirdPartyClientsFragment();

            var args = new Bundle();
            args.PutString(ArgumentDeviceUID, deviceUID);

            fragment.Arguments = args;

            return fragment;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // Starts the base connection; all loading in this fragment follows from the responses
            // it produces.
            DoConnect();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);

            // Kept in fields so the handlers, the progress methods and the discovery callback can
            // reach them.
            bottomButton = view.FindViewById<Button>(Resource.Id.BottomButton);
            listView = view.FindViewById<ListView>(Resource.Id.ListView);
            reloadButton = view.FindViewById<ImageButton>(Resource.Id.ReloadButton);

            return view;
        }
        #endregion

        #region Base implementation

        protected override void AttachEventHandlers()
        {
            base.AttachEventHandlers();

            if (reloadButton != null)
                reloadButton.Click += ReloadButton_Click;
            if (bottomButton != null)
                bottomButton.Click += BottomButton_Click;
        }
        protected override void DetachEventHandlers()
        {
            base.DetachEventHandlers();

            if (reloadButton != null)
                reloadButton.Click -= ReloadButton_Click;
            if (bottomButton != null)
                bottomButton.Click -= BottomButton_Click;
        }

        protected override void ShowProgressBar()
        {
            progressView.Post(() =>
            {
                // Navigation stays locked while a request is in flight; HideProgressBar decides
                // when it is released.
                NavigationLocked = true;
                if (progressView != null) progressView.Visibility = ViewStates.Visible;
                if (messageView != null) messageView.Visibility = ViewStates.Gone;
                if (reloadButton != null) reloadButton.Visibility = ViewStates.Invisible;
            });
        }
        /// <summary>
        /// A null or blank message means success: the message view hides, reload shows and
        /// navigation unlocks. Any other message is shown with reload hidden, and navigation stays
        /// locked until the message is closed.
        /// </summary>
        protected override void HideProgressBar(string message)
        {
            if (progressView != null) progressView.Post(() => progressView.Visibility = ViewStates.Gone);
            if (messageView != null) messageView.Post(() =>
            {
                messageTV.Text = message;
                messageView.Visibility = String.IsNullOrWhiteSpace(message) ? ViewStates.Gone : ViewStates.Visible;
            });
            if (reloadButton != null) reloadButton.Post(() =>
            {
                reloadButton.Visibility = String.IsNullOrWhiteSpace(message) ? ViewStates.Visible : ViewStates.Invisible;
            });
            NavigationLocked = !String.IsNullOrWhiteSpace(message);
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.thirdparty_title);
        }
        protected override BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            // Looks the gateway up in the application's repository for the user held by
            // AuthenticationManager.
            return (Context.ApplicationContext as ByMeApplication).GatewayRepository.GetGateway(ByMeConfigurator.Common.Service.AuthenticationManager.User, deviceUID);
        }
        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.WithBottomButton;
        }

        /// <summary>
        /// This and OnConnectionCompleted are empty; work here is driven by the response handlers
        /// instead.
        /// </summary>
        protected override void DoAction(BaseIpConnectorConnection connection)
        {}
        protected override void OnConnectionCompleted()
        {}

        protected override async void Connection_IpConnectorSuccess(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            var function = eventArgs.Function;
            var response = eventArgs.Response;
            if (function == "attach")
            {
                var ar = (AttachResponse)response;

                // Without the ThirdParty category, the connection is closed with a not-supported
                // message instead of running discovery.
                if (ServiceBinder.Service.Connection.IsSFCategorySupported("ThirdParty"))
                {
                    shouldSendClientAnalytics = true;
                    ServiceBinder.Service.DiscoverSystemFunctions("ThirdParty");
                }
                else
                {
                    // Not supported
                    var message = GetString(Resource.String.thirdparty_notsupported);
                    await Disconnect(message);
                }
            }
            else if (function == "sfdiscovery")
            {
                if (ServiceBinder.Service.Connection.IsSFSupported("SF_ThirdPartyConfiguration"))
                {
                    // Service using ThirdParty
                    Settings = new ThirdPartyClientsSettings((SFDiscoveryResponse)response);
                    // Building Settings from the discovery response also refreshes
                    // ThirdPartyClients through the setter. The list and button updates are posted
                    // so they run on the UI thread.
                    listView.Post(() =>
                    {
                        listView.Adapter = CreateListAdapter(ThirdPartyClients, Settings.Vendors);
                        listView.Visibility = ViewStates.Visible;
                        UpdateBottomButton();
                    });
                    
                    // Sends analytics only on the discovery that follows an attach or a successful
                    // doaction; the flag is cleared either way.
                    if (shouldSendClientAnalytics)
                        await ByMeHelper.PutThirdPartyClientAnalytics(Arguments.GetString(ArgumentDeviceUID), Settings);
                    shouldSendClientAnalytics = false;

                    // Keeps at most one status registration. Example: registered for SFId 4, and
                    // discovery now shows vendor 7's setup code active. SFId 4 is unregistered and
                    // 7 is registered and stored, or -1 is stored if registering fails. With no
                    // active setup code, any held registration is dropped.
                    var vendorOfActiveSetupCode = Settings.GetVendorOfActiveSetupCode();
                    if (vendorOfActiveSetupCode != null)
                    {
                        if (LastRegisterSFId >= 0 && LastRegisterSFId != vendorOfActiveSetupCode.SFId)
                        {
                            // Changed vendor
                            ByMeHelper.UnregisterForSetupCodeStatusChanges(ServiceBinder.Service.Connection, LastRegisterSFId);
                        }
                        var successRegister = ByMeHelper.RegisterForSetupCodeStatusChanges(ServiceBinder.Service.Connection, vendorOfActiveSetupCode.SFId);
                        if (successRegister) LastRegisterSFId = vendorOfActiveSetupCode.SFId;
                        else LastRegisterSFId = -1;
                    }
                    else if (LastRegisterSFId >= 0)
                    {
                        // No pending association
                        ByMeHelper.UnregisterForSetupCodeStatusChanges(ServiceBinder.Service.Connection, LastRegisterSFId);
                        LastRegisterSFId = -1;
                    }

                    // A set id means this discovery follows an add request. The id is cleared so
                    // only one push happens. If the gateway now reports an active setup code, the
                    // pending association screen opens for it.
                    if (!String.IsNullOrWhiteSpace(addClientMessageId))
                    {
                        addClientMessageId = null;

                        var setupCode = Settings?.GetActiveSetupCode();
                        if (setupCode != null)
                            bottomButton.Post(() => PushFragment(PendingClientAssociationFragment.NewInstance(setupCode, Settings.GetVendorOfActiveSetupCode())));
                    }

                    // Null means success, so the progress view hides and navigation unlocks.
                    HideProgressBar(null);
                }
                else
                {
                    // Not supported
                    var message = GetString(Resource.String.sfuni_notsupported);
                    await Disconnect(message);
                }
            }
            else if (function == "doaction")
            {
                // Shows the spinner, on the UI thread, only if it is not already visible.
                progressView.Post(() =>
                {
                    if (progressView.Visibility != ViewStates.Visible)
                        ShowProgressBar();
                });

                shouldSendClientAnalytics = true;

                var messageId = response.MessageId;
                // Cancelling the pending association ends any status registration, since no setup
                // code remains to watch.
                if (messageId == removePendingAssociationMessageId)
                {
                    if (LastRegisterSFId >= 0)
                    {
                        ByMeHelper.UnregisterForSetupCodeStatusChanges(ServiceBinder.Service.Connection, LastRegisterSFId);
                    }
                    LastRegisterSFId = -1;
                }

                // Reads the gateway state again rather than editing the local list; the next
                // discovery rebuilds everything and sends analytics.
                if (ServiceBinder.Service.Connection.IsSFCategorySupported("ThirdParty"))
                {
                    ServiceBinder.Service.DiscoverSystemFunctions("ThirdParty");
                }
            }
        }
        protected override void Connection_IpConnectorError(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            var function = eventArgs.Function;
            var response = eventArgs.Response;
            // Only doaction errors are handled here; others, such as attach or discovery failures,
            // go to the base handler.
            if (function != "doaction")
            {
                base.Connection_IpConnectorError(sender, eventArgs);
                return;
            }

            var errorMessage = GetString(Resource.String.sfuni_error);
            if (response != null)
            {
                // Maps gateway error codes to messages: 11 refused, 2 not authorized, 10 limit or
                // out-of-range, 23 already exists. Any other code keeps the generic text.
                if (response.ErrorCode == 11)
                {
                    errorMessage = GetString(Resource.String.permission_denied);
                }
                else if (response.ErrorCode == 2)
                {
                    errorMessage = GetString(Resource.String.busy);
                }
                else if (response.ErrorCode == 10)
                {
                    // The limit text is used only when the error answers the stored add request;
                    // any other request gets the out-of-range text.
                    if (response.MessageId == addClientMessageId)
                    {
                        errorMessage = GetString(Resource.String.thirdparty_clientmaximumnumber);
                    }
                    else
                    {
                        errorMessage = GetString(Resource.String.sfuni_outofrange);
                    }
                }
                else if (response.ErrorCode == 23)
                {
                    errorMessage = GetString(Resource.String.account_alreadyexists);
                }
            }

            HideProgressBar(errorMessage);
            // Clears whichever stored id this error answers, so a later discovery does not treat a
            // failed add as a new pending association.
            if (response?.MessageId == addClientMessageId) addClientMessageId = null;
            else if (response?.MessageId == removePendingAssociationMessageId) removePendingAssociationMessageId = null;
            else if (response?.MessageId == removeClientMessageId) removeClientMessageId = null;
            // Makes the close button only dismiss this message instead of finishing the activity.
            IsADoActionError = true;
        }
        protected override void Connection_IpConnectorStatusChanged(object sender, IpConnectorMessageEventArgs e)
        {
            var response = (ChangeStatusResponse)e.Response;

            // The event names the system function by idsf; its setup code is updated from the
            // response and written back into Settings.
            var idsf = (long)response.Arguments[0]["idsf"];
            var setupCode = Settings.GetVendorSetupCode(idsf);
            
            setupCode.Update(response);

            Settings.UpdateSetupCode(setupCode, idsf);

            // When the code is now disabled and the first status element is the setup-code state,
            // a full refresh runs. The next discovery can then drop the registration and reload
            // the clients. Other changes only relabel the bottom button.
            if (!setupCode.IsEnabled && response.StatusResults.Count > 0 && response.StatusResults[0].Elements[0].SFEType == "SFE_State_SetupCode")
            {
                Refresh();
            }
            else
            {
                UpdateBottomButton();
            }

            (Activity as ThirdPartyClientsActivity).SetupCodeChanged(setupCode);
        }

        /// <summary>
        /// Reuses the reload handler; a null sender is fine because the handler never reads it.
        /// </summary>
        public void Refresh()
        {
            ReloadButton_Click(null, EventArgs.Empty);
        }

        public void RenameClient(string clientID, string clientName, long vendorSFId)
        {
            ShowProgressBar();
            ByMeHelper.RenameThirdPartyClient(ServiceBinder.Service.Connection, clientID, clientName, vendorSFId);
        }
        public void RemoveClient(string clientID, long vendorSFId)
        {
            ShowProgressBar();
            // The returned message id is kept so the error handler can word errors per request and
            // then clear the id; RenameClient above keeps none.
            removeClientMessageId = ByMeHelper.DeleteThirdPartyClient(ServiceBinder.Service.Connection, clientID, vendorSFId);
        }

        public void AddThirdPartyClient(string displayName, long sfId)
        {
            ShowProgressBar();
            // The id also tells the next discovery that an add was made, so the pending
            // association screen can open.
            addClientMessageId = ByMeHelper.AddThirdPartyClient(ServiceBinder.Service.Connection, displayName, sfId);
        }

        public void RemovePendingAssociation(long vendorSFId)
        {
            ShowProgressBar();
            removePendingAssociationMessageId = ByMeHelper.RemovePendingAssociation(ServiceBinder.Service.Connection, vendorSFId);
        }
        #endregion

        #region Event handlers

        void ReloadButton_Click(object sender, EventArgs e)
        {
            ShowProgressBar();
            if (ServiceBinder.Service.Connection.IsSFCategorySupported("ThirdParty"))
            {
                ServiceBinder.Service.DiscoverSystemFunctions("ThirdParty");
            }
        }
        void ListAdapter_DeleteButtonClick(object sender, string clientId)
        {
            // Clients are looked up by ID; an ID missing from the current list makes the click do
            // nothing.
            var client = ThirdPartyClients.Find(c => c.ClientID == clientId);
            if (client == null) return;

            PCLLogger.Debug("Delete client " + client.DisplayName + " button pressed");

            var question = String.Format(GetString(Resource.String.thirdparty_removeqfrm), client.DisplayName);
            var alertDialog = new ByMeAlertDialog(Activity, true);
            alertDialog.SetMessage(question);
            alertDialog.SetNeutralButton(GetString(Resource.String.cancel), (s, e) => { });
            // The delete (negative) button removes the client through its vendor's SFId; cancel
            // does nothing.
            alertDialog.SetNegativeButton(GetString(Resource.String.delete), (s, e) => RemoveClient(client.ClientID, Settings.GetVendorOfClient(client.ClientID).SFId));
            alertDialog.Show();
        }
        void ListAdapter_EditButtonClick(object sender, string clientId)
        {
            var client = ThirdPartyClients.Find(c => c.ClientID == clientId);
            if (client == null) return;

            PCLLogger.Debug("Edit client " + client.DisplayName + " button pressed");

            PushFragment(EditThirdPartyClientFragment.NewInstance(client, Settings.GetVendorOfClient(client.ClientID)));
        }
        /// <summary>
        /// The button has two modes that match UpdateBottomButton's label. Example: Settings with
        /// two vendors and no active setup code opens the add screen. With an active setup code, it
        /// opens the pending association screen for that code's vendor. No Settings or no vendors
        /// makes the click do nothing.
        /// </summary>
        void BottomButton_Click(object sender, EventArgs e)
        {
            var setupCode = Settings?.GetActiveSetupCode();
            if (Settings == null || setupCode == null)
            {
                // "Add client"
                if (Settings?.Vendors == null || Settings.Vendors.Count == 0)
                    return;

                PCLLogger.Debug("Add new client button pressed");
                PushFragment(AddThirdPartyClientFragment.NewInstance(Settings.Vendors));
                return;
            }

            // "Show pending association"
            if (Settings?.Vendors == null || Settings.Vendors.Count == 0)
                return;

            PCLLogger.Debug("Show pending client association button pressed");
            PushFragment(PendingClientAssociationFragment.NewInstance(setupCode, Settings.GetVendorOfActiveSetupCode()));
        }

        protected override void CloseMessageViewButton_Click(object sender, EventArgs e)
        {
            // After a doaction error the screen stays open and only the message is dismissed; the
            // flag is reset for the next error.
            if (IsADoActionError)
            {
                HideProgressBar(null);
                IsADoActionError = false;
                return;
            }

            var intent = new Intent();
            // Compares the shown text with the busy string, so the extra is set only when the last
            // message was the not-authorized error.
            if (messageTV.Text == GetString(Resource.String.busy))
                intent.PutExtra(PermissionDeniedExtra, true);

            // Any other error ends the activity with Canceled.
            Activity.SetResult(global::Android.App.Result.Canceled, intent);
            Activity.Finish();
        }
        #endregion

        #region Private methods

        protected IListAdapter CreateListAdapter(IList<ThirdPartyClient> objects, List<ThirdPartyVendor> vendors)
        {
            // Unsubscribes from the adapter being replaced, so the old adapter holds no handlers
            // into this fragment and each click is handled once.
            if (listView.Adapter != null && listView.Adapter is ThirdPartyClientsListAdapter)
            {
                (listView.Adapter as ThirdPartyClientsListAdapter).DeleteButtonClick -= ListAdapter_DeleteButtonClick;
                (listView.Adapter as ThirdPartyClientsListAdapter).EditButtonClick -= ListAdapter_EditButtonClick;
            }
            
            var adapter = new ThirdPartyClientsListAdapter(Context, objects, vendors);
            adapter.DeleteButtonClick += ListAdapter_DeleteButtonClick;
            adapter.EditButtonClick += ListAdapter_EditButtonClick;

            return adapter;
        }

        private void UpdateBottomButton()
        {
            // The label follows the active setup code: with one, the button offers the pending
            // association; without one, it offers adding a client.
            bottomButton.Post(() => bottomButton.Text = Settings.GetActiveSetupCode() != null ? GetString(Resource.String.thirdparty_showpendingassociation).ToUpperInvariant() : GetString(Resource.String.thirdparty_addclient).ToUpperInvariant());
        }
        #endregion
    }

    #endregion
}
