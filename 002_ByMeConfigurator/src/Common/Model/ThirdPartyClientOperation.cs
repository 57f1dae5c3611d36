/*
 * Queued operation that pushes a gateway's third-party client settings to the cloud. The
 * constructor stores the settings as a JSON string; Perform deserializes them, sends them, and
 * marks the operation synchronized in the queue repository. Perform returns true on success. An
 * unauthorized answer is rethrown as UnauthorizedException, and other errors return false without
 * marking the operation.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// A queued PUT inst/thirdpartyclient/{duid}; the settings are kept as JSON in parameter 0.
    /// </summary>
    public class ThirdPartyClientOperation : Operation
    {
        [JsonProperty(PropertyName = "duid")]
        public string DeviceUID;

        public ThirdPartyClientOperation() { }

        public ThirdPartyClientOperation(string deviceUID, ThirdPartyClientsSettings clientsSettings)
        {
            DeviceUID = deviceUID;
            // Stored as a string, which Perform casts back and deserializes.
            OperationParameters.Add(JsonConvert.SerializeObject(clientsSettings));
        }

        public override async Task<bool> Perform(Service.IRepositorySource repositorySource)
        {
            PCLLogger.Info($"Perform {OperationType} third party client operation on {DeviceUID}");
            var operationsRepository = repositorySource.OperationQueueRepository;
            var user = Service.AuthenticationManager.User;
            try
            {
                if (OperationParameters != null && OperationParameters.Count > 0)
                {
                    await Service.VCloudDataService.Instance.PutThirdPartyClientAnalytics(DeviceUID, JsonConvert.DeserializeObject<ThirdPartyClientsSettings>((string)OperationParameters[0]));
                }
                else
                {
                    PCLLogger.Error($"Invalid third party client operation for device {DeviceUID}, operation type: {OperationType}");
                }
                // Also reached when parameters are missing. The invalid operation is only logged,
                // then marked synchronized and reported as done.
                await operationsRepository.SetObjectSynchronized(user, this);
                PCLLogger.Info($"Completed third party client operation for device {DeviceUID}, operation type: {OperationType}");
                return true;
            }
            catch (Service.DataServiceException e)
            {
                if (e.IsUnauthorizedException())
                {
                    throw new Service.UnauthorizedException();
                }
                // Errors that the service does not treat as failures count as completed: the
                // operation is marked synchronized and true is returned. Failures return false and
                // stay unmarked.
                if (e.ShouldBeTreatedAsFailure())
                {
                    PCLLogger.Info($"Failed third party client operation for device {DeviceUID}, operation type: {OperationType}");
                }
                else
                {
                    await operationsRepository.SetObjectSynchronized(user, this);
                    PCLLogger.Info($"Completed third party client operation for device {DeviceUID}, operation type: {OperationType}");
                }
                return !e.ShouldBeTreatedAsFailure();
            }
            catch (Exception)
            {
                PCLLogger.Info($"Failed third party client operation for device {DeviceUID}, operation type: {OperationType}");
                return false;
            }
        }
    }
}
