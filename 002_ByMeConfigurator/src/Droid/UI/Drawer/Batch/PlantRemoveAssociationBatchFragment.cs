/*
 * Batch step over a plant's gateways that involves no per-gateway command. Bluetooth gateways are
 * dropped from the list, the attach reply alone completes each step, and ShouldRemoveAssociation
 * returns true for every device. When any gateway fails, a dialog lets the user call
 * RemoveAssociation for each failed one and close the activity with an OK result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Common;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    public class PlantRemoveAssociationBatchFragment : BaseBatchFragment
    {
        public static PlantRemoveAssociationBatchFragment NewInstance(string plantUID)
        {
            var fragment = new PlantRemoveAssociationBatchFragment { Arguments = CreateArguments(plantUID) };
            return fragment;
        }

        /// <summary>
        /// Nothing is sent after attach, which is why DoBatchAction is empty.
        /// </summary>
        protected override async Task OnAttachReceived(AttachResponse attachResponse)
        {
            await OnBatchOperationCompleted();
        }

        protected override List<BatchItem<ByMeGateway>> PrepareBatchItems(List<ByMeGateway> gatewaysOfPlant)
        {
            // Bluetooth gateways are filtered out before the base builds the batch list.
            gatewaysOfPlant = gatewaysOfPlant.FindAll(g => g.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth);
            return base.PrepareBatchItems(gatewaysOfPlant);
        }

        protected override void DoBatchAction(BaseIpConnectorConnection connection)
        {

        }

        protected override void OnBatchFinish(bool success)
        {
            base.OnBatchFinish(success);
            // Checked after the base handling has run; the dialog is built and shown on the UI
            // thread.
            if (FailedOperations.Count > 0)
            {
                Activity.RunOnUiThread(() =>
                {
                    ByMeAlertDialog dialog = new ByMeAlertDialog(Activity, false);
                    dialog.SetMessage(GetString(Resource.String.action_edit_plant_remove_association_failed));
                    // Awaits RemoveAssociation for each failed gateway in turn, then hides the
                    // dialog and finishes the activity with Result.Ok; the No button has no
                    // handler.
                    dialog.SetNegativeButton(GetString(Resource.String.action_abort), async (s, evt) =>
                    {
                        foreach (BatchItem<ByMeGateway> failedOperation in FailedOperations)
                        {
                            await ByMeHelper.RemoveAssociation(failedOperation.Item, true);
                        }
                        dialog.Hide();
                        Activity.SetResult(Result.Ok);
                        Activity.Finish();
                    });
                    dialog.SetNeutralButton(GetString(Android.Resource.String.No), null);
                    dialog.Show();
                });

            }
        }

        protected override bool ShouldRemoveAssociation(string deviceUID)
        {
            return true;
        }

        protected override string GetDefaultRetryTextMessage()
        {
            return Activity.GetString(Resource.String.message_try_again_remove_association);
        }
    }
}
