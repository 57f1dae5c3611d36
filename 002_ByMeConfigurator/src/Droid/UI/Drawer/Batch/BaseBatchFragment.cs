/*
 * Runs one operation on each gateway of a plant in turn and shows each device's status in a list.
 * StartBatch discovers devices, builds the list of items and binds the connection service;
 * BoundDoConnect then opens a connection to the item at CurrentBatchOperationIndex. Connection
 * events drive each step: attach, then system-function discovery, then the subclass's
 * DoBatchAction, then a doaction or getstatus reply. Each item ends in DisconnectAndContinue,
 * which records its status and either moves to the next item or calls OnBatchFinish. Any failure
 * clears batchSuccessful, which decides whether the screen offers Close or Retry; the index, that
 * flag and the statuses are saved across recreation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    /// <summary>
    /// Subclasses supply the per-device action and the default retry message. They can change which
    /// gateways are processed, whether associations are removed, and how replies are judged.
    /// </summary>
    public abstract class BaseBatchFragment : BaseDrawerListFragment<BatchItem<ByMeGateway>>, IConnectionServiceManager
    {
        /// <summary>
        /// Starts true, is cleared by any failed item, and is reset in OnBatchFinish so that a
        /// retry starts clean.
        /// </summary>
        private bool batchSuccessful = true;
        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.BaseBatchFragment.Arguments.PlantUID";
        private ProgressBar progressBar;
        protected Button closeButton;
        protected Button retryButton;
        protected TextView retryMessageTextView;
        private ConnectionServiceConnection connectionServiceConnection;
        private const string RestoreCurrentIndex = "currentIndex";
        private const string RestoreBatchSuccessful = "batchSuccessful";
        private const string RestoreStatuses = "statuses";
        /// <summary>
        /// Statuses read from saved state. StartBatch applies them once, by list position, and then
        /// drops them.
        /// </summary>
        private int[] restoredStatuses;

        protected abstract string GetDefaultRetryTextMessage();
        protected abstract void DoBatchAction(BaseIpConnectorConnection connection);

        /// <summary>
        /// Only these three statuses count as failed; Success, Working and any other status do not.
        /// Retry-only-failed and the activity result are both built from this list.
        /// </summary>
        public List<BatchItem<ByMeGateway>> FailedOperations => Data.Where(o => o.Status == BatchStatus.Failure || o.Status == BatchStatus.NotAllowed || o.Status == BatchStatus.UnsupportedOperation).ToList();

        /// <summary>
        /// OnCreate reads this plant UID back, so every instance must be created with these
        /// arguments.
        /// </summary>
        protected static Bundle CreateArguments(string plantUID)
        {
            Bundle args = new Bundle();
            args.PutString(ArgumentPlantUID, plantUID);
            return args;
        }

        protected string PlantUID { get; private set; }
        /// <summary>
        /// These are set from outside the fragment. IsBound gates every disconnect path and is
        /// cleared in OnDestroy and OnBatchFinish.
        /// </summary>
        public ConnectionServiceBinder ServiceBinder { protected get; set; }
        public bool IsBound { private get; set; }

        protected ByMeHelper ByMeHelper { get; private set; }
        protected DiscoverHelper DiscoverHelper { get; private set; }
        /// <summary>
        /// Position in Data of the device being processed. Only DisconnectAndContinue advances it,
        /// and OnBatchFinish resets it to 0.
        /// </summary>
        protected int CurrentBatchOperationIndex { get; private set; }


        protected override string GetTitle()
        {
            return null;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.batch_fragment;
        }

        protected override void AttachEventHandlers()
        {
            base.AttachEventHandlers();

            closeButton.Click += CloseButton_Click;
            retryButton.Click += RetryButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            base.DetachEventHandlers();

            closeButton.Click -= CloseButton_Click;
            retryButton.Click -= RetryButton_Click;
        }

        protected override IListAdapter CreateListAdapter(IList<BatchItem<ByMeGateway>> objects)
        {
            return new BatchByMeGatewayListAdapter(Context, objects);
        }

        /// <summary>
        /// Tapping a row does nothing on this screen.
        /// </summary>
        protected override void OpenItemAtIndex(int position)
        {
        }

        private void StartProgressBar()
        {
            // The change is posted so that it is safe from connection-event threads. The null
            // check covers calls made before BindSubviews has run.
            progressBar?.Post(() => progressBar.Visibility = ViewStates.Visible);
        }

        private void StopProgressBar()
        {
            progressBar?.Post(() => progressBar.Visibility = ViewStates.Gone);
        }

        protected virtual void SetText(string text)
        {
            // Posted for the same reason, because subclasses and error paths call this from
            // connection callbacks.
            retryMessageTextView.Post(() =>
            {
                retryMessageTextView.Text = text;
            });
        }

        protected string GetText()
        {
            return retryMessageTextView.Text;
        }

        /// <summary>
        /// When this returns true and the device's operation succeeded, DoDisconnect detaches the
        /// device and removes its association instead of just disconnecting. The Close button also
        /// uses it for devices that failed.
        /// </summary>
        protected virtual bool ShouldRemoveAssociation(string deviceUID)
        {
            return false;
        }

        /// <summary>
        /// When this returns true, Retry reprocesses only the devices in FailedOperations instead
        /// of the whole plant.
        /// </summary>
        protected virtual bool ShouldRetryOnlyOnFailedDevices()
        {
            return false;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Index, overall result and each device's status survive recreation, so a restored
            // fragment resumes counting from where it stopped.
            if (savedInstanceState != null)
            {
                CurrentBatchOperationIndex = savedInstanceState.GetInt(RestoreCurrentIndex, 0);
                batchSuccessful = savedInstanceState.GetBoolean(RestoreBatchSuccessful, true);
                restoredStatuses = savedInstanceState.GetIntArray(RestoreStatuses);
            }

            // Comes from CreateArguments; GetGateways filters the plant's gateways by it.
            PlantUID = Arguments.GetString(ArgumentPlantUID);
            DiscoverHelper = new DiscoverHelper();
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            // Example: with four devices and the third in progress, this saves index 2 and four
            // statuses in Data order.
            outState.PutInt(RestoreCurrentIndex, CurrentBatchOperationIndex);
            outState.PutBoolean(RestoreBatchSuccessful, batchSuccessful);
            outState.PutIntArray(RestoreStatuses, Data.Select(o => (int)o.Status).ToArray());
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            ByMeHelper = new ByMeHelper((ByMeApplication)Context.ApplicationContext);
            // The batch starts here, not in OnCreate, because it needs ByMeHelper and a context
            // attached to the activity.
            StartBatch();
        }

        public override void OnDestroy()
        {
            // A batch whose screen is destroyed (e.g. its task cleared when the app is opened
            // again from the launcher) ends with it: its events would find no context.
            if (IsBound)
            {
                BaseIpConnectorConnection connection = ServiceBinder?.Service?.Connection;
                if (connection != null)
                {
                    // The handlers are removed before disconnecting, so late events from this
                    // connection no longer reach a destroyed fragment.
                    connection.IpConnectorError -= Connection_IpConnectorError;
                    connection.IpConnectorSuccess -= Connection_IpConnectorSuccess;
                    connection.WebserverTerminated -= Connection_WebserverTerminated;
                    connection.IpConnectorExpired -= Connection_IpConnectorExpired;
                }
                ServiceBinder?.Service?.Disconnect(null);
                Context.UnbindService(connectionServiceConnection);
                IsBound = false;
            }

            base.OnDestroy();
        }

        protected override void BindSubviews(View view)
        {
            base.BindSubviews(view);

            progressBar = view.FindViewById<ProgressBar>(Resource.Id.progress_bar);
            closeButton = view.FindViewById<Button>(Resource.Id.close_button);
            retryButton = view.FindViewById<Button>(Resource.Id.retry_button);
            retryMessageTextView = view.FindViewById<TextView>(Resource.Id.retry_message_textview);
        }

        private async void StartBatch(bool isARetry = false)
        {
            // Clears any connection left over from a previous run before a retry starts again.
            if (IsBound)
            {
                await DoDisconnect();
            }

            // Navigation stays locked until OnBatchFinish reports a failure. The list stays
            // invisible until its items are known.
            NavigationLocked = true;
            closeButton.Visibility = ViewStates.Gone;
            retryButton.Visibility = ViewStates.Gone;
            retryMessageTextView.Visibility = ViewStates.Gone;
            ListView.Visibility = ViewStates.Invisible;

            StartProgressBar();

            SetText(GetDefaultRetryTextMessage());

            // Discovery runs first so that the loop below can fill in gateway addresses from the
            // discovery cache.
            await DiscoverHelper.DoDiscoverDevices(Activity, ByMeHelper);
            // The screen may be gone by then, as when its task is cleared from the launcher.
            if (Activity == null)
            {
                return;
            }

            List<BatchItem<ByMeGateway>> devicesList = null;
            if (isARetry && ShouldRetryOnlyOnFailedDevices())
            {
                // Builds new items that wrap the same gateway objects rather than reusing the old
                // items with their final statuses.
                devicesList = new List<BatchItem<ByMeGateway>>();

                foreach (BatchItem<ByMeGateway> batchItem in FailedOperations)
                {
                    BatchItem<ByMeGateway> newBatchItem = new BatchItem<ByMeGateway>(batchItem.Item);
                    devicesList.Add(newBatchItem);
                }
            }
            else
            {
                ByMeGatewayRepository gatewayRepository = ((ByMeApplication)Context.ApplicationContext).GatewayRepository;
                List<ByMeGateway> devices = gatewayRepository.GetGateways(AuthenticationManager.User, PlantUID);
                ByMeHelper.SortGatewaysByModelClass(devices);

                // Workaround for discovering devices
                bool isDiscovered = false;
                foreach (ByMeGateway device in devices)
                {
                    // Only gateways missing an IP or MAC address are touched. Their address and
                    // admin/installer UIDs are copied from the discovered device when one is
                    // known.
                    if (string.IsNullOrWhiteSpace(device.IpAddress) || string.IsNullOrWhiteSpace(device.MacAddress))
                    {
                        isDiscovered = IpConnectorManager.Instance.IsDiscovered(device.DeviceUID);

                        if (isDiscovered)
                        {
                            LocalIpConnectorDevice discoveredDevice = IpConnectorManager.Instance.GetDiscoveredDevice(device.DeviceUID);
                            if (discoveredDevice != null)
                            {
                                device.IpAddress = discoveredDevice.IpAddress;
                                device.MacAddress = discoveredDevice.MacAddress;
                                device.AdminUID = discoveredDevice.AdminUID;
                                device.InstallerUID = discoveredDevice.InstallerUID;
                            }
                        }
                    }
                }

                // The override point lets a subclass filter or reorder gateways, which are already
                // sorted by model class.
                devicesList = PrepareBatchItems(devices);
            }

            // A null result from PrepareBatchItems is treated as an empty batch.
            if (devicesList != null)
            {
                Data = devicesList;
            }
            else
            {
                Data = new List<BatchItem<ByMeGateway>>();
            }

            // The devices done before a recreation keep the statuses they ended with.
            for (int i = 0; restoredStatuses != null && i < Math.Min(restoredStatuses.Length, Data.Count); i++)
            {
                // Example: five saved statuses but three items now gives statuses only for items 0
                // to 2.
                Data[i].Status = (BatchStatus)restoredStatuses[i];
            }
            // Cleared so that a later retry does not apply stale statuses to a new list.
            restoredStatuses = null;

            ListView.Adapter = CreateListAdapter(Data);

            // An empty list ends the activity without binding the service. Otherwise the service
            // is both bound and started.
            if (Data != null && Data.Any())
            {
                connectionServiceConnection = new ConnectionServiceConnection(this);
                Intent intent = new Intent(Context, typeof(UtilityConnectionService));
                Context.BindService(intent, connectionServiceConnection, Bind.AutoCreate);
                Context.StartService(intent);

                ListView.Visibility = ViewStates.Visible;
            }
            else
            {
                StopProgressBar();
                PCLLogger.Error("Unable to start batch operations because device list is null or empty!");
                Activity.Finish();
            }
        }

        /// <summary>
        /// The default keeps every gateway of the plant, in the given order.
        /// </summary>
        protected virtual List<BatchItem<ByMeGateway>> PrepareBatchItems(List<ByMeGateway> gatewaysOfPlant)
        {
            List<BatchItem<ByMeGateway>> items = new List<BatchItem<ByMeGateway>>();
            foreach (ByMeGateway gateway in gatewaysOfPlant)
            {
                items.Add(new BatchItem<ByMeGateway>(gateway));
            }

            return items;
        }

        /// <summary>
        /// The UID argument is ignored, and the item at CurrentBatchOperationIndex is always the
        /// one connected. This relies on Data being non-empty, which StartBatch checks before
        /// binding.
        /// </summary>
        public void BoundDoConnect(string deviceUID)
        {
            ConnectToCurrentItem();
        }

        private void ConnectToCurrentItem()
        {
            BatchItem<ByMeGateway> item = Data[CurrentBatchOperationIndex];
            // The row shows Working before the connection is opened, so the user sees which device
            // is being processed.
            SetItemStatus(item, BatchStatus.Working);

            // Handlers are attached before OpenConnection so that the first events of the session
            // are not missed.
            BaseIpConnectorConnection connection = ServiceBinder.Service.PrepareConnection(item.Item.DeviceUID);
            connection.IpConnectorError += Connection_IpConnectorError;
            connection.IpConnectorSuccess += Connection_IpConnectorSuccess;
            connection.WebserverTerminated += Connection_WebserverTerminated;
            connection.IpConnectorExpired += Connection_IpConnectorExpired;
            connection.OpenConnection();
        }

        private void SetItemStatus(BatchItem<ByMeGateway> item, BatchStatus status)
        {
            // The status changes at once, while the list redraw is posted to the UI thread.
            item.Status = status;

            ListView.Post(() =>
            {
                ((BatchByMeGatewayListAdapter)ListView.Adapter).NotifyDataSetChanged();
            });
        }

        private async Task DisconnectAndContinue(BatchStatus lastOperationStatus)
        {
            if (IsBound)
            {
                // Handlers come off the finished connection first, so its later events cannot
                // complete or fail an item twice and advance the index again.
                BaseIpConnectorConnection connection = ServiceBinder?.Service?.Connection;
                if (connection != null)
                {
                    connection.IpConnectorError -= Connection_IpConnectorError;
                    connection.IpConnectorSuccess -= Connection_IpConnectorSuccess;
                    connection.WebserverTerminated -= Connection_WebserverTerminated;
                    connection.IpConnectorExpired -= Connection_IpConnectorExpired;
                }

                BatchItem<ByMeGateway> batchItem = Data[CurrentBatchOperationIndex];
                // Passing whether the item succeeded lets DoDisconnect remove an association only
                // after success.
                await DoDisconnect(batchItem.Item, lastOperationStatus == BatchStatus.Success);
                // The screen may have been destroyed during the disconnect, ending the batch.
                if (!IsBound)
                {
                    return;
                }

                // The final status is shown only after the disconnect, so the row reads Working
                // while the disconnect runs.
                SetItemStatus(batchItem, lastOperationStatus);

                CurrentBatchOperationIndex++;

                // Example: with three devices, finishing index 2 makes the index 3, which equals
                // Count, so the batch ends.
                if (CurrentBatchOperationIndex < Data.Count)
                {
                    ConnectToCurrentItem();
                }
                else
                {
                    OnBatchFinish(batchSuccessful);
                }
            }
        }

        /// <summary>
        /// Called with no device, as StartBatch does, this always performs a plain disconnect.
        /// Association removal needs a device, the subclass opting in, and success.
        /// </summary>
        protected async Task DoDisconnect(ByMeGateway device = null, bool success = true)
        {
            if (IsBound)
            {
                if (device != null && ShouldRemoveAssociation(device.DeviceUID) && success)
                {
                    ServiceBinder?.Service?.DetachAndRemove(device.DeviceUID);
                    await ByMeHelper.RemoveAssociation(device);
                }
                else
                {
                    ServiceBinder?.Service?.Disconnect(device?.DeviceUID);
                }
            }
        }

        protected virtual async void Connection_IpConnectorExpired(object sender, IpConnectorMessageEventArgs e)
        {
            // The error handler is removed too, so an error following the expiry does not fail the
            // same item a second time.
            ServiceBinder.Service.Connection.IpConnectorError -= Connection_IpConnectorError;
            ServiceBinder.Service.Connection.IpConnectorExpired -= Connection_IpConnectorExpired;

            await OnBatchOperationFailed(BatchStatus.Failure);
        }

        protected virtual async void Connection_IpConnectorSuccess(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            // Replies are routed by function name: attach leads to system-function discovery, and
            // sfdiscovery leads to the subclass action. doaction and getstatus go to the
            // completion hooks, and any other function is ignored.
            string function = eventArgs.Function;
            BaseIpConnectorResponse result = eventArgs.Response;

            if (function == "attach")
            {
                await OnAttachReceived((AttachResponse)result);
            }
            else if (function == "sfdiscovery")
            {
                DoBatchAction(ServiceBinder.Service.Connection);
            }
            else if (function == "doaction")
            {
                await OnDoActionReceived(ServiceBinder.Service.Connection, (DoActionResponse)result);
            }
            else if (function == "getstatus")
            {
                await OnGetStatusReceived(ServiceBinder.Service.Connection, (GetStatusResponse)result);
            }
        }

        protected virtual async Task OnAttachReceived(AttachResponse attachResponse)
        {
            // The batch needs the ConfGateway category. Without it the item is marked
            // UnsupportedOperation, with a message that differs for Bluetooth gateways.
            if (ServiceBinder.Service.Connection.IsSFCategorySupported("ConfGateway"))
            {
                ServiceBinder.Service.DiscoverSystemFunctions("ConfGateway");
            }
            else
            {
                PCLLogger.Error("BaseBatchFragment.OnAttachReceived error: UNAVAILABLE SFCategory. Aborting");

                ByMeGateway device = Data[CurrentBatchOperationIndex].Item;
                string resourceString = device.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth ? GetString(Resource.String.batch_message_ble_not_supported_operation) : GetString(Resource.String.batch_message_not_supported_operation);
                SetText(resourceString);

                await OnBatchOperationFailed(BatchStatus.UnsupportedOperation);
            }
        }

        /// <summary>
        /// By default any doaction reply counts as success; subclasses can inspect the response and
        /// fail instead.
        /// </summary>
        protected virtual Task OnDoActionReceived(BaseIpConnectorConnection connection, DoActionResponse response)
        {
            return OnBatchOperationCompleted();
        }

        protected virtual Task OnGetStatusReceived(BaseIpConnectorConnection connection, GetStatusResponse response)
        {
            // The same default applies to getstatus replies.
            return OnBatchOperationCompleted();
        }

        protected virtual async Task OnBatchOperationCompleted()
        {
            await DisconnectAndContinue(BatchStatus.Success);
        }

        protected virtual async Task OnBatchOperationFailed(BatchStatus reason = BatchStatus.Failure)
        {
            // One failure marks the whole batch as unsuccessful, but the remaining devices are
            // still processed.
            batchSuccessful = false;
            await DisconnectAndContinue(reason);
        }

        protected virtual async void Connection_IpConnectorError(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            // Only errors in these connection phases fail the item, and errors from other
            // functions are ignored. The handler is removed first so that repeated errors fail the
            // item only once.
            if (eventArgs.Function == "session" || eventArgs.Function == "attach" || eventArgs.Function == "sfdiscovery" || eventArgs.Function == "doaction" || eventArgs.Function == "post-attach")
            {
                ServiceBinder.Service.Connection.IpConnectorError -= Connection_IpConnectorError;

                // A permission-denied code is recorded as NotAllowed; every other code is recorded
                // as Failure.
                if (eventArgs.ErrorCode == BaseIpConnectorResponse.ReturnCodeErrorPermissionDenied)
                {
                    await OnBatchOperationFailed(BatchStatus.NotAllowed);
                }
                else
                {
                    await OnBatchOperationFailed(BatchStatus.Failure);
                }
            }
        }

        protected virtual async void Connection_WebserverTerminated(object sender, WebserverStatusEventArgs e)
        {
            // A webserver that stops as expected leaves the item to its normal completion path.
            if (e.IsUnexpected)
            {
                await OnBatchOperationFailed(BatchStatus.Failure);
            }
        }

        protected virtual void OnBatchFinish(bool success)
        {
            // Unbinding here, plus the index and flag resets below, lets Retry start a fresh run
            // from the first item.
            Context.UnbindService(connectionServiceConnection);
            connectionServiceConnection = null;
            IsBound = false;

            batchSuccessful = true;
            CurrentBatchOperationIndex = 0;

            StopProgressBar();

            if (success)
            {
                // On success the only exit offered is Close, and navigation stays locked.
                closeButton.Post(() =>
                {
                    closeButton.Visibility = ViewStates.Visible;
                });
            }
            else
            {
                retryButton.Post(() =>
                {
                    NavigationLocked = false;
                    retryButton.Visibility = ViewStates.Visible;

                    // The message is shown only when it has text, such as the default text or one
                    // set by an error path.
                    if (!string.IsNullOrWhiteSpace(retryMessageTextView.Text))
                    {
                        retryMessageTextView.Visibility = ViewStates.Visible;
                    }
                });
            }
        }

        protected virtual async void CloseButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug($"{(sender as Button).Text} button pressed");

            if (Activity != null)
            {
                // Associations are removed only for items with a plain Failure status that the
                // subclass opts into. NotAllowed and UnsupportedOperation items are left alone.
                foreach (BatchItem<ByMeGateway> data in Data)
                {
                    if (data.Status == BatchStatus.Failure && ShouldRemoveAssociation(data.Item.DeviceUID))
                    {
                        await ByMeHelper.RemoveAssociation(data.Item);
                    }
                }

                // The activity result is Ok only when FailedOperations is empty, for example when
                // Close is shown after a fully successful run.
                Activity.SetResult(FailedOperations.Count == 0 ? Result.Ok : Result.Canceled);
                Activity.Finish();
            }
        }

        private void RetryButton_Click(object sender, EventArgs e)
        {
            PCLLogger.Debug($"{(sender as Button).Text} button pressed");

            retryButton.Visibility = ViewStates.Gone;
            retryMessageTextView.Visibility = ViewStates.Gone;
            // This is a retry, so ShouldRetryOnlyOnFailedDevices can limit the new run to failed
            // devices.
            StartBatch(true);
        }
    }
}
