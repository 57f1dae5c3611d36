/*
 * Sends newly generated sync credentials to a plant's non-Bluetooth gateways as a batch, then
 * optionally moves on to the plant date and time step. PrepareBatchItems generates the
 * credentials, keyed by device UID. They are saved as JSON in the instance state, so a recreated
 * fragment reuses them instead of generating new ones. DoBatchAction sends each device its
 * credentials and keeps the command id. Connection_IpConnectorSuccess uses that id to spot a Vg
 * sync reply and push SIP settings when an association list was given. OnBatchFinish may then open
 * the date and time screen for a chosen master device.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.UI.Drawer.Plants;
using LibIpConnector.Messages.Requests;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using Newtonsoft.Json;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    public class PlantSynchronizationBatchFragment : BaseBatchFragment
    {
        private const string ArgumentShouldProceedWithDateTime = "ByMeConfigurator.Droid.UI.PlantSynchronizationBatchFragment.Arguments.ShouldProceedWithDateTime";
        private const string ArgumentListMtsToEnable = "ByMeConfigurator.Droid.UI.PlantSynchronizationBatchFragment.Arguments.ArgumentListMtsToEnable";

        private const string RestorePlantCredentials = "plantCredentials";

        // Credentials for every devices of the plant
        private Dictionary<string, List<SFSyncCredential>> plantCredentials;
        /// <summary>
        /// SIP associations parsed from the JSON argument in OnCreate. It stays null when no list
        /// was passed, and then Connection_IpConnectorSuccess never sends SIP settings.
        /// </summary>
        private List<SipAssociation> mtsIdsToEnable;

        /// <summary>
        /// Message id of the last sync request, compared against incoming doaction replies.
        /// </summary>
        private string syncCommandId;

        public static PlantSynchronizationBatchFragment NewInstance(string plantUID, bool shouldProceedWithDateTime, string serializedMtsIdsToEnableList)
        {
            PlantSynchronizationBatchFragment fragment = new PlantSynchronizationBatchFragment();
            fragment.Arguments = CreateArguments(plantUID);
            fragment.Arguments.PutBoolean(ArgumentShouldProceedWithDateTime, shouldProceedWithDateTime);

            // The JSON list is stored only when it is not blank, so for empty input OnCreate
            // leaves mtsIdsToEnable null.
            if (!string.IsNullOrWhiteSpace(serializedMtsIdsToEnableList))
            {
                // extra with list of SipAssociation serialized to Json format
                fragment.Arguments.PutString(ArgumentListMtsToEnable, serializedMtsIdsToEnableList);
            }

            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // checking if the fragment has to restore its state
            if (savedInstanceState != null)
            {
                var plantCredentialsJson = savedInstanceState.GetString(RestorePlantCredentials);
                // Credentials restored here make PrepareBatchItems skip generation, so devices are
                // sent the same credentials as before the fragment was recreated.
                if (plantCredentialsJson != null)
                {
                    plantCredentials = JsonConvert.DeserializeObject<Dictionary<string, List<SFSyncCredential>>>(plantCredentialsJson);
                }
            }

            // deserializing extra list of SipAssociation and parsing it to the JSON format
            string serializedMtsIdsToEnable = Arguments.GetString(ArgumentListMtsToEnable);
            // The association list is parsed again from Arguments on every OnCreate; it is never
            // taken from the saved state.
            if (!string.IsNullOrWhiteSpace(serializedMtsIdsToEnable))
            {
                mtsIdsToEnable = JsonConvert.DeserializeObject<List<SipAssociation>>(serializedMtsIdsToEnable);
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            // storing the batch valuable state
            if (plantCredentials != null)
            {
                // Credentials are saved only once they exist; otherwise OnCreate finds no key and
                // generation happens later.
                var plantCredentialsJson = JsonConvert.SerializeObject(plantCredentials);
                outState.PutString(RestorePlantCredentials, plantCredentialsJson);
            }
        }

        protected override List<BatchItem<ByMeGateway>> PrepareBatchItems(List<ByMeGateway> gatewaysOfPlant)
        {
            // BLE device sync is performed directly from its Batch activity
            gatewaysOfPlant = gatewaysOfPlant.FindAll(g => g.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth);

            if (plantCredentials == null)
            {
                // Generate the device's credentials in order to enroll gateways, unless the fragment is restoring its state
                plantCredentials = ByMeHelper.GeneratePlantSyncCredentials(gatewaysOfPlant);
            }
            
            // Credentials were generated from the filtered list, so Bluetooth gateways have no
            // entry.
            return base.PrepareBatchItems(gatewaysOfPlant);
        }

        protected override async void DoBatchAction(BaseIpConnectorConnection connection)
        {
            string deviceUID = connection.TargetDevice.DeviceUID;
            try
            {
                // Indexing by device UID throws KeyNotFoundException for a device without
                // generated credentials. The catch below turns that, like any other exception,
                // into a failed operation.
                List<SFSyncCredential> credentials = plantCredentials[deviceUID];

                // get the new SyncCommandId, needed to listen for the good DoActionResponse
                this.syncCommandId = ByMeHelper.SynchronizePlantCredentials(connection, credentials);

                // A null command id fails the current operation.
                if (this.syncCommandId == null)
                {
                    await OnBatchOperationFailed(BatchStatus.Failure);
                }
            }
            catch (System.Exception)
            {
                await OnBatchOperationFailed(BatchStatus.Failure);
            }
        }

        protected override string GetDefaultRetryTextMessage()
        {
            return Activity.GetString(Resource.String.byme_plant_synchronization_batch_retry);
        }

        protected override void Connection_IpConnectorSuccess(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            // The item at CurrentBatchOperationIndex is the device currently being processed.
            var batchItem = this.Data[this.CurrentBatchOperationIndex];

            // check if vg is synchronizing and check if need to enable config mt (i.e : when it is an upgrade from SF 3.x to 4.x)
            if(batchItem.Item.DeviceClass == BaseByMeGateway.ModelClass.Vg && eventArgs.Function == "doaction" && eventArgs.Response.MessageId == this.syncCommandId && mtsIdsToEnable != null)
            {
                // Only for a Vg doaction reply that matches syncCommandId, with a non-null
                // association list, is the SIP settings request sent on the same connection; the
                // base handler is not called for that reply.
                ByMeHelper.UpdateSipConfigSettings(sender as BaseIpConnectorConnection, this.mtsIdsToEnable);
            }
            else
            {
                // All other replies go to the base handler, including those from other device
                // classes, other messages, or a null association list.
                base.Connection_IpConnectorSuccess(sender, eventArgs);
            }
        }

        protected override async void OnBatchFinish(bool success)
        {
            base.OnBatchFinish(success);

            // The date and time step runs only when the batch succeeded and the argument flag is
            // true.
            if (success && this.Arguments.GetBoolean(ArgumentShouldProceedWithDateTime, false))
            {
                // Navigation and both buttons are locked during the delay and the master lookup,
                // so the user cannot leave while the transition is in progress.
                this.NavigationLocked = true;
                closeButton.Visibility = Android.Views.ViewStates.Gone;
                retryButton.Visibility = Android.Views.ViewStates.Gone;

                // proceed with datetime next step if a master device is found
                await Task.Delay(500);
                // Runs after a 500 ms wait; a blank UID means no master device was found.
                string masterDeviceUID = ByMeHelper.ChooseMasterDeviceForPlant(PlantUID);
                if (!string.IsNullOrWhiteSpace(masterDeviceUID))
                {
                    Intent datetimeIntent = new Intent(Context, typeof(EditPlantDateTimeActivity));
                    datetimeIntent.PutExtra(EditPlantDateTimeActivity.ExtraMasterDeviceUID, masterDeviceUID);
                    datetimeIntent.PutExtra(EditPlantDateTimeActivity.ExtraPlantUID, PlantUID);
                    this.StartActivity(datetimeIntent);
                    // The batch activity finishes, so going back from the date and time screen
                    // does not return here.
                    this.Activity.Finish();
                }
                else
                {
                    // Without a master device only the close button comes back; retry stays
                    // hidden.
                    this.NavigationLocked = false;
                    closeButton.Visibility = Android.Views.ViewStates.Visible;
                }
            }
        }
    }
}
