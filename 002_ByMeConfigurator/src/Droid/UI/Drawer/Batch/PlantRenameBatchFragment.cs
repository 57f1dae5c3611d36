/*
 * Writes the plant's name to every gateway of the plant in a batch. The name is read from the
 * plant repository when the batch items are prepared and kept across re-creation through the saved
 * instance state. For each gateway the rename command is sent, its reply leads to a configuration
 * request, and the returned configuration is parsed and stored before the base handling continues.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using Android.OS;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    public class PlantRenameBatchFragment : BaseBatchFragment
    {
        public static PlantRenameBatchFragment NewInstance(string plantUID)
        {
            var fragment = new PlantRenameBatchFragment { Arguments = CreateArguments(plantUID) };
            return fragment;
        }

        private string plantName;
        private const string RestorePlantName = "plantName";

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Restore the state if activity is restarting
            if (savedInstanceState != null)
            {
                plantName = savedInstanceState.GetString(RestorePlantName);
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            // Nothing is saved while the name is null, so after a restore it is still null and
            // PrepareBatchItems loads it again.
            if (plantName != null)
            {
                outState.PutString(RestorePlantName, plantName);
            }
        }

        protected override string GetDefaultRetryTextMessage()
        {
            return Activity.GetString(Resource.String.message_try_again_update_device_settings);
        }

        protected override void SetText(string message)
        {
            string currentText = GetText();
            // Unsupported-operation texts always replace the shown text; any other message is
            // written only while neither unsupported-operation text is shown, so that reason stays
            // visible.
            if (message == Activity.GetString(Resource.String.message_plant_edit_unsupported_operation)
                || message == Activity.GetString(Resource.String.message_plant_edit_unsupported_operation_bluetooth)
                || !(currentText == Activity.GetString(Resource.String.message_plant_edit_unsupported_operation)
                || currentText == Activity.GetString(Resource.String.message_plant_edit_unsupported_operation_bluetooth)))
            {
                base.SetText(message);
            }
        }

        protected override List<BatchItem<ByMeGateway>> PrepareBatchItems(List<ByMeGateway> gatewaysOfPlant)
        {
            // The repository is read only when no name was restored, using the current user and
            // PlantUID.
            if (plantName == null)
            {
                Plant plant = ((ByMeApplication)Context.ApplicationContext).PlantRepository.GetPlant(AuthenticationManager.User, PlantUID);
                plantName = plant.PlantName;
            }

            return base.PrepareBatchItems(gatewaysOfPlant);
        }

        protected override async void DoBatchAction(BaseIpConnectorConnection connection)
        {
            // A false return means the rename was not sent, and the step fails at once.
            if (!ByMeHelper.UpdatePlantName(connection, plantName))
            {
                await OnBatchOperationFailed(BatchStatus.Failure);
            }
        }

        protected override async Task OnDoActionReceived(BaseIpConnectorConnection connection, DoActionResponse response)
        {
            // After the rename reply, the gateway configuration is requested; a false return fails
            // the step.
            if (!ByMeHelper.GetGatewayConfiguration(connection))
            {
                await OnBatchOperationFailed(BatchStatus.Failure);
            }
        }

        protected override Task OnGetStatusReceived(BaseIpConnectorConnection connection, GetStatusResponse response)
        {
            ByMeGateway gateway = ByMeHelper.ParseGatewayConfiguration(response);
            if (gateway == null)
            {
                return OnBatchOperationFailed(BatchStatus.Failure);
            }
            // The parsed configuration is stored by blocking on Wait before the base handling
            // continues; a reply that cannot be parsed fails the step instead.
            ByMeHelper.UpdateGatewayConfiguration(gateway).Wait();
            return base.OnGetStatusReceived(connection, response);
        }
    }
}
