/*
 * Runs a reset on a plant's non-Bluetooth gateways as a batch and removes the devices from the
 * plant locally. PrepareBatchItems drops Bluetooth gateways. DoBatchAction asks each connection to
 * reset its gateway, and OnDoActionReceived passes the reply on to the base batch flow.
 * OnBatchOperationCompleted removes the device that the current service connection targets. When
 * the batch finishes with failed devices, the user is asked whether to remove those as well. That
 * path first refreshes the repositories and checks that the plant still allows installer access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Common;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    public class PlantDeleteBatchFragment : BaseBatchFragment
    {
        /// <summary>
        /// Cancellation source that DeviceResetCompleted cancels, if set, and then clears when a
        /// reset reply arrives.
        /// </summary>
        private CancellationTokenSource timeoutRequestCT;

        /// <summary>
        /// The plant UID goes into the fragment Arguments through CreateArguments, so it is still
        /// there when Android recreates the fragment.
        /// </summary>
        public static PlantDeleteBatchFragment NewInstance(string plantUID)
        {
            PlantDeleteBatchFragment fragment = new PlantDeleteBatchFragment();
            fragment.Arguments = CreateArguments(plantUID);
            return fragment;
        }

        protected override bool ShouldRetryOnlyOnFailedDevices()
        {
            return true;
        }

        protected override string GetDefaultRetryTextMessage()
        {
            return this.Activity.GetString(Resource.String.byme_plant_delete_batch_retry);
        }

        protected override List<BatchItem<ByMeGateway>> PrepareBatchItems(List<ByMeGateway> gatewaysOfPlant)
        {
            // BLE device deletion is performed directly from its Batch activity
            gatewaysOfPlant = gatewaysOfPlant.FindAll(g => g.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth);

            // Bluetooth gateways are removed before the base builds the batch items, so items come
            // only from the remaining gateways.
            return base.PrepareBatchItems(gatewaysOfPlant);
        }

        /// <summary>
        /// This is async void, so failure is not returned to the caller; when ResetGateway returns
        /// false, the current operation is marked failed with BatchStatus.Failure.
        /// </summary>
        protected override async void DoBatchAction(BaseIpConnectorConnection connection)
        {
            if (!ByMeHelper.ResetGateway(connection))
            {
                await OnBatchOperationFailed(BatchStatus.Failure);
            }
        }

        protected override async Task OnDoActionReceived(BaseIpConnectorConnection connection, DoActionResponse response)
        {
            // An OperationCanceledException from DeviceResetCompleted is swallowed, so a cancelled
            // wait does not surface as an error.
            try
            {
                await this.DeviceResetCompleted(connection, response);
            }
            catch (OperationCanceledException)
            {}
        }

        protected override async Task OnBatchOperationCompleted()
        {
            ByMeGatewayRepository gatewayRepository = ((ByMeApplication)Context.ApplicationContext).GatewayRepository;
            var localGateways = gatewayRepository.GetGateways(AuthenticationManager.User, PlantUID);
            // FirstOrDefault yields null when no local gateway has the connection's target UID.
            // The false argument here differs from the true passed for failed devices in
            // OnBatchFinish.
            await ByMeHelper.RemoveDeviceFromPlant(localGateways.FirstOrDefault(d => d.DeviceUID == ServiceBinder.Service.Connection.TargetDevice.DeviceUID), false);
            // The base completion runs only after the local removal has been awaited.
            await base.OnBatchOperationCompleted();
        }

        protected override void OnBatchFinish(bool success)
        {
            base.OnBatchFinish(success);

            // The prompt appears only when at least one device failed. It is posted to the main
            // looper because dialogs must be built on the UI thread.
            if (FailedOperations.Count > 0)
            {
                new Handler(Looper.MainLooper).Post(() =>
                {
                    ByMeAlertDialog dialog = new ByMeAlertDialog(this.Activity, false);
                    dialog.SetMessage(GetString(Resource.String.byme_plant_delete_batch_not_associated_check));
                    dialog.SetNegativeButton(GetString(Resource.String.byme_alert_dialog_yes), async (s, evt) =>
                    {
                        dialog.Hide();

                        // Repositories are refreshed before the plant's installer-access flag is
                        // read, so the check uses current account data.
                        var updateSuccess = await ByMeHelper.UpdateRepositories(false);
                        // If the refresh fails or installer access is not allowed, the user sees
                        // only the unauthorized message and the screen stays open with no result
                        // set.
                        if (!updateSuccess || !((ByMeApplication)Context.ApplicationContext).PlantRepository.GetPlant(AuthenticationManager.User, PlantUID).IsInstallerAccessAllowed)
                        {
                            // install authorization can be revoked in the account while device where failing to get outside the plant
                            ByMeAlertDialog unauthorizedDialog = new ByMeAlertDialog(Activity, false);
                            unauthorizedDialog.SetMessage(GetString(Resource.String.byme_error_operation_unauthorized));
                            unauthorizedDialog.SetNeutralButton(GetString(Android.Resource.String.No), (object s1, Android.Content.DialogClickEventArgs evt1) =>
                            {
                                unauthorizedDialog.Hide();
                            });
                            unauthorizedDialog.Show();
                        }
                        else
                        {
                            // defining the result after successfully deleting local gateways
                            // this way, the result will only apply if the user update the local gateways as well
                            foreach (var failedOperation in FailedOperations)
                            {
                                // Failed devices are removed one at a time with true, each
                                // awaited, before any result is set.
                                await ByMeHelper.RemoveDeviceFromPlant(failedOperation.Item, true);
                            }

                            // Result.Ok is set only on this path, after every failed device has
                            // been removed locally.
                            this.Activity.SetResult(Android.App.Result.Ok);
                            this.Activity.Finish();
                        }

                    });

                    // The no button has no handler, so choosing it removes nothing and sets no
                    // result.
                    dialog.SetNeutralButton(GetString(Android.Resource.String.No), null);
                    dialog.Show();
                });
            }
        }

        /// <summary>
        /// Cancels and clears the timeout source, then calls the base OnDoActionReceived with a
        /// null response, so the base never sees the reset reply's content.
        /// </summary>
        private async Task DeviceResetCompleted(BaseIpConnectorConnection connection, BaseIpConnectorResponse response)
        {
            if (timeoutRequestCT != null)
            {
                this.timeoutRequestCT.Cancel();
            }
            this.timeoutRequestCT = null;
            await base.OnDoActionReceived(connection, null);
        }
    }
}
