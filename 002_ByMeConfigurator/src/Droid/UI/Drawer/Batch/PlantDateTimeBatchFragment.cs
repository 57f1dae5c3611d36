/*
 * Applies one date/time configuration to every gateway of a plant, one gateway at a time, inside
 * the batch flow of the base fragment. After attach, the service discovery reply must report
 * timezone support. A Bluetooth gateway then gets only the timezone, while any other gateway has
 * its time server stopped, receives the full settings and has the time server restarted. Each
 * command's message id is kept in a field so that replies reaching the success and error handlers
 * can be matched to their step. The ids and the error flag are cleared when a gateway's operation
 * completes or fails.
 */
using System;
using System.Threading.Tasks;
using Android.OS;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using Newtonsoft.Json;

namespace ByMeConfigurator.Droid.UI.Drawer.Batch
{
    public class PlantDateTimeBatchFragment : BaseBatchFragment
    {
        private const string ArgumentMasterDeviceUID = "ByMeConfigurator.Droid.UI.PlantDateTimeBatchFragment.Arguments.MasterDeviceUID";
        private const string ArgumentDateTimeSettings = "ByMeConfigurator.Droid.UI.PlantDateTimeBatchFragment.Arguments.ArgumentDateTimeSettings";

        /// <summary>
        /// Parsed from the JSON argument in OnCreate; DoBatchAction reads its timezone, mode and
        /// date-time for each gateway.
        /// </summary>
        private DateTimeSettings settings;
        private string masterDeviceUID;
        /// <summary>
        /// Ids of the commands sent for the current gateway, null until sent or when sending
        /// failed; replies are routed by comparing their MessageId with these three.
        /// </summary>
        private string restartNTPServerMessageId;
        private string stopNTPServerMessageId;
        private string updateDateTimeSettingsMessageId;

        /// <summary>
        /// Marks a restart sent from the error handler, so that its reply fails the step instead of
        /// reaching OnDoActionReceived.
        /// </summary>
        private bool restartCausedByCommandError = false;

        /// <summary>
        /// The master id and settings JSON are stored next to the plant arguments, so OnCreate can
        /// read them back whenever the fragment is created.
        /// </summary>
        public static PlantDateTimeBatchFragment NewInstance(string plantUID, string masterDeviceUID, string dtSettingsString)
        {
            PlantDateTimeBatchFragment fragment = new PlantDateTimeBatchFragment { Arguments = CreateArguments(plantUID) };
            fragment.Arguments.PutString(ArgumentMasterDeviceUID, masterDeviceUID);
            fragment.Arguments.PutString(ArgumentDateTimeSettings, dtSettingsString);
            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            masterDeviceUID = Arguments.GetString(ArgumentMasterDeviceUID);
            // Both fields are set before base.OnCreate runs, so they are already in place for
            // anything the base setup starts.
            settings = JsonConvert.DeserializeObject<DateTimeSettings>(Arguments.GetString(ArgumentDateTimeSettings));
            base.OnCreate(savedInstanceState);
        }

        protected override bool ShouldRetryOnlyOnFailedDevices()
        {
            return true;
        }

        protected override string GetDefaultRetryTextMessage()
        {
            return Activity.GetString(Resource.String.message_try_again_set_datetime);
        }

        protected override void SetText(string message)
        {
            // Posted to the text view, so the current text is read when the post runs.
            // Unsupported-operation texts always replace the shown text, and the date/time failure
            // text replaces anything but those. Any other message is written only when neither the
            // failure text nor an unsupported-operation text is shown. Example: once the failure
            // text is shown, a later generic retry message is dropped and the specific reason
            // stays visible.
            retryMessageTextView.Post(() =>
            {
                string currentText = GetText();
                if (message == GetString(Resource.String.message_plant_edit_unsupported_operation)
                    || message == GetString(Resource.String.message_plant_edit_unsupported_operation_bluetooth)
                    || (message == GetString(Resource.String.message_datetime_failed) &&
                    !(currentText == GetString(Resource.String.message_plant_edit_unsupported_operation)
                    || currentText == GetString(Resource.String.message_plant_edit_unsupported_operation_bluetooth)))
                    || (currentText != GetString(Resource.String.message_datetime_failed)
                    && !(currentText == GetString(Resource.String.message_plant_edit_unsupported_operation)
                    || currentText == GetString(Resource.String.message_plant_edit_unsupported_operation_bluetooth))))
                {
                    base.SetText(message);
                }
            });
        }

        /// <summary>
        /// Bluetooth gateways get only the timezone. Others get timezone, mode and date-time, and
        /// the last argument is true only for the gateway whose UID equals the master device UID. A
        /// null id means nothing was sent, and the step fails at once.
        /// </summary>
        protected override async void DoBatchAction(BaseIpConnectorConnection connection)
        {
            BatchItem<ByMeGateway> item = Data[CurrentBatchOperationIndex];
            if (item.Item.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth)
            {
                updateDateTimeSettingsMessageId = ByMeHelper.UpdateTimezone(connection, settings.Timezone);
            }
            else
            {
                updateDateTimeSettingsMessageId = ByMeHelper.UpdateDateTimeSettings(connection, settings.Timezone, settings.DateTimeMode, settings.DateTime, connection.TargetDevice.DeviceUID == masterDeviceUID);
            }
            if (updateDateTimeSettingsMessageId == null)
            {
                await OnBatchOperationFailed(BatchStatus.Failure);
            }
        }

        protected override async void Connection_IpConnectorSuccess(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            string function = eventArgs.Function;
            BaseIpConnectorResponse res = eventArgs.Response;
            BatchItem<ByMeGateway> item = Data[CurrentBatchOperationIndex];

            // Attach replies go to the base handling; the steps below start from the service
            // discovery reply.
            if (function == "attach")
            {
                base.Connection_IpConnectorSuccess(sender, eventArgs);
            }
            else if (function == "sfdiscovery")
            {
                SFDiscoveryResponse sfDiscoveryResponse = (SFDiscoveryResponse)eventArgs.Response;
                // Without the timezone feature the step ends as UnsupportedOperation, and the text
                // shown depends on whether the gateway is Bluetooth.
                if (!ServiceBinder.Service.Connection.IsSFESupported("SF_DateTimeConfig", "SFE_Cmd_Timezone"))
                {
                    PCLLogger.Error("Connection_IpConnectorSuccess: UNAVAILABLE SFE. Aborting", false);
                    string message;
                    if (item.Item.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth)
                    {
                        message = GetString(Resource.String.message_plant_edit_unsupported_operation);
                    }
                    else
                    {
                        message = GetString(Resource.String.message_plant_edit_unsupported_operation_bluetooth);
                    }
                    SetText(message);
                    await OnBatchOperationFailed(BatchStatus.UnsupportedOperation);
                }
                else if (item.Item.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth)
                {
                    DoBatchAction(ServiceBinder.Service.Connection);
                }
                else
                {
                    // The time server is stopped first, with false; the settings are sent only
                    // when this command's reply comes back through the doaction branch.
                    stopNTPServerMessageId = ByMeHelper.UpdateServerNTPOperationCompletedStatus(ServiceBinder.Service.Connection, false);
                    if (stopNTPServerMessageId == null)
                    {
                        await OnBatchOperationFailed(BatchStatus.Failure);
                    }
                }
            }
            else if (function == "doaction")
            {
                // Trace for a non-Bluetooth gateway: the stop reply sends the settings, and the
                // settings reply sends the restart. The restart reply then falls through to
                // OnDoActionReceived, unless the restart came from the error handler, in which
                // case it fails the step. For Bluetooth, the settings reply goes straight to
                // OnDoActionReceived.
                if (res.MessageId == stopNTPServerMessageId)
                {
                    DoBatchAction(ServiceBinder.Service.Connection);
                }
                else if (res.MessageId == updateDateTimeSettingsMessageId)
                {
                    if (item.Item.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth)
                    {
                        await OnDoActionReceived(ServiceBinder.Service.Connection, (DoActionResponse)res);
                    }
                    else
                    {
                        restartNTPServerMessageId = ByMeHelper.UpdateServerNTPOperationCompletedStatus(ServiceBinder.Service.Connection, true);
                        if (restartNTPServerMessageId == null)
                        {
                            await OnBatchOperationFailed(BatchStatus.Failure);
                        }
                    }
                }
                else if (res.MessageId == restartNTPServerMessageId && restartCausedByCommandError)
                {
                    await OnBatchOperationFailed(BatchStatus.Failure);
                }
                else
                {
                    await OnDoActionReceived(ServiceBinder.Service.Connection, (DoActionResponse)res);
                }
            }
        }

        protected override void Connection_IpConnectorError(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            // Errors on session, attach or service discovery, and any error on the restart command
            // itself, go straight to the base handling without a further restart.
            if ((eventArgs.Response != null && eventArgs.Response.MessageId == restartNTPServerMessageId)
                || (eventArgs.Function == "session" || eventArgs.Function == "attach" || eventArgs.Function == "sfdiscovery"))
            {
                base.Connection_IpConnectorError(sender, eventArgs);
            }
            else
            {
                BatchItem<ByMeGateway> item = Data[CurrentBatchOperationIndex];
                // Any other failure on a non-Bluetooth gateway still restarts the time server, so
                // it is not left stopped after the stop command. The restart goes first, while the
                // connection is still this gateway's: the base handling ends the step and connects
                // the next one.
                if (item.Item.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth)
                {
                    restartCausedByCommandError = true;
                    restartNTPServerMessageId = ByMeHelper.UpdateServerNTPOperationCompletedStatus(ServiceBinder.Service.Connection, true);
                }
                string messageToDisplay = GetDefaultRetryTextMessage();
                if (eventArgs.Function == "doaction")
                {
                    // Error code 11 on the settings command shows the dedicated date/time failure
                    // text in place of the base handling; the restart's reply then fails the step,
                    // or the base handling does when no restart was sent (Bluetooth, or a restart
                    // that could not be sent).
                    if (eventArgs.Response?.MessageId == updateDateTimeSettingsMessageId && eventArgs.ErrorCode == BaseIpConnectorResponse.ReturnCodeErrorElementValue)
                    {
                        SetText(GetString(Resource.String.message_datetime_failed));
                        if (restartNTPServerMessageId == null)
                        {
                            base.Connection_IpConnectorError(sender, eventArgs);
                        }
                    }
                    else
                    {
                        base.Connection_IpConnectorError(sender, eventArgs);
                    }
                }
                else
                {
                    base.Connection_IpConnectorError(sender, eventArgs);
                }
            }
        }

        protected override async Task OnBatchOperationFailed(BatchStatus reason = BatchStatus.Failure)
        {
            // Per-gateway command state is reset before the base moves on, so the next gateway's
            // replies are compared only with its own ids.
            restartNTPServerMessageId = null;
            stopNTPServerMessageId = null;
            updateDateTimeSettingsMessageId = null;
            restartCausedByCommandError = false;

            await base.OnBatchOperationFailed(reason);
        }

        protected override async Task OnBatchOperationCompleted()
        {
            // Same reset as on failure, for the success path.
            restartNTPServerMessageId = null;
            stopNTPServerMessageId = null;
            updateDateTimeSettingsMessageId = null;
            restartCausedByCommandError = false;

            await base.OnBatchOperationCompleted();
        }
    }
}
