/*
 * Defines queued operations that send gateway configuration and gateway–plant association changes
 * to the cloud data service, plus JSON models for applications, devices, environments and scenes
 * rooted at AgInfo. DeviceOperation and AssociationOperation keep their payload as a JSON string
 * in the first element of OperationParameters. The constructors that take a gateway or an
 * association write that string, and Perform reads it back. Perform calls the data service and
 * then marks the operation synchronized in the operation queue repository; its boolean tells the
 * caller whether the operation counts as done. The Ag classes hold no logic, and Newtonsoft.Json
 * maps their properties to the JSON keys named in the attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Threading.Tasks;

namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// Queued gateway configuration operation. Removal and disassociate types are accepted here,
    /// but they make no data service call before being marked synchronized.
    /// </summary>
    public class DeviceOperation : Operation
    {
        [JsonProperty(PropertyName = "duid")]
        public string DeviceUID;

        public DeviceOperation() { }

        public DeviceOperation(string deviceUID) { DeviceUID = deviceUID; }

        /// <summary>
        /// Stores the gateway as JSON at OperationParameters index 0, the exact slot Perform
        /// deserializes back into a ByMeGateway. DeviceUID is copied separately so it can be logged
        /// without parsing.
        /// </summary>
        public DeviceOperation(ByMeGateway gateway)
        {
            DeviceUID = gateway.DeviceUID;
            OperationParameters.Add(JsonConvert.SerializeObject(gateway));
        }

        public override async Task<bool> Perform(Service.IRepositorySource repositorySource)
        {
            // When private logging is enabled, the parameter JSON, which holds the serialized
            // gateway, is left out of the log line.
            if (!PCLLogger.PrivateLoggingEnabled)
               PCLLogger.Info("Perform " + OperationType.ToString() + " device operation on " + DeviceUID + " with parameters " + JsonConvert.SerializeObject(this.OperationParameters));
            else
               PCLLogger.Info("Perform " + OperationType.ToString() + " device operation on " + DeviceUID);
            
            var operationsRepository = repositorySource.OperationQueueRepository;
            var dataService = Service.VCloudDataService.Instance;
            var user = Service.AuthenticationManager.User;
            try
            {
                // Only types that are neither removal nor disassociate reach the gateway call. The
                // else below belongs to the inner if, so a null or empty parameter list only logs
                // an error, and the operation is still marked synchronized and reported as
                // completed.
                if (!this.IsRemovalOperation &&  !this.IsDisassociateOperation) 
                   if(this.OperationParameters!= null && this.OperationParameters.Count > 0)
                      await dataService.ConfigureGateway(Newtonsoft.Json.JsonConvert.DeserializeObject<ByMeGateway>((string)this.OperationParameters[0]));
                   else
                      PCLLogger.Error($"Invalid device operation for device {DeviceUID}, operation type: {OperationType.ToString()}");
                // Reached by every type that did not throw, including removal and disassociate
                // types that made no remote call.
                await operationsRepository.SetObjectSynchronized(user, this);
                PCLLogger.Info($"Completed device operation for device {DeviceUID}, operation type: {OperationType.ToString()}");
                return true;
            }
            catch (Service.DataServiceException e)
            {
                // This is thrown from inside a catch block, so the general catch below does not
                // intercept it, and the UnauthorizedException leaves Perform to the caller.
                if (e.IsUnauthorizedException())
                {
                    throw new Service.UnauthorizedException();
                }
                // Errors the exception does not classify as failures are handled like success: the
                // operation is marked synchronized and true is returned. Real failures return
                // false and leave the operation unmarked.
                if(e.ShouldBeTreatedAsFailure())
                   PCLLogger.Info($"Failed device operation for device {DeviceUID}, operation type: {OperationType.ToString()}");
                else
                {
                   await operationsRepository.SetObjectSynchronized(user, this);
                   PCLLogger.Info($"Completed device operation for device {DeviceUID}, operation type: {OperationType.ToString()}");
                }
                return !e.ShouldBeTreatedAsFailure();
            }
            catch (Exception)
            {
                // Any other exception, such as one raised while deserializing the stored
                // parameter, yields false without marking the operation synchronized.
                PCLLogger.Info($"Failed device operation for device {DeviceUID}, operation type: {OperationType.ToString()}");
                return false;
            }
        }
    }

    /// <summary>
    /// Operation that associates a gateway with a plant, removes it from a plant, or dissolves its
    /// association, depending on the operation type flags.
    /// </summary>
    public class AssociationOperation : DeviceOperation
    {
        [JsonProperty(PropertyName = "puid")]
        public string PlantUID;

        public AssociationOperation() { }

        public AssociationOperation(string deviceUID) : base(deviceUID) { }

        public AssociationOperation(string deviceUID, string plantUID) : base(deviceUID) { PlantUID = plantUID; }

        /// <summary>
        /// Keeps PlantUID for the removal call and stores the whole association as JSON at
        /// OperationParameters index 0 for the associate branch of Perform.
        /// </summary>
        public AssociationOperation(GatewayAssociation gatewayAssociation) : base(gatewayAssociation.DeviceUID)
        {
            PlantUID = gatewayAssociation.PlantUID;
            OperationParameters.Add(JsonConvert.SerializeObject(gatewayAssociation));
        }

        public override async Task<bool> Perform(Service.IRepositorySource repositorySource)
        {
            PCLLogger.Info("Perform " + OperationType.ToString() + " association operation on " + DeviceUID + " with parameters " + JsonConvert.SerializeObject(this.OperationParameters));
            var operationsRepository = repositorySource.OperationQueueRepository;
            var dataService = Service.VCloudDataService.Instance;
            var user = Service.AuthenticationManager.User;
            try
            {
                // Disassociation is checked before removal, so an operation for which both flags
                // were true would only call RemoveAssociation, always with false as its second
                // argument.
                if (this.IsDisassociateOperation)
                   await dataService.RemoveAssociation(DeviceUID, false);
                else if (this.IsRemovalOperation)
                {
                   // The third argument is true only for OperationType.ForcedRemove. PlantUID
                   // comes from a constructor or from deserialization; if neither set it, it is
                   // passed as null.
                   await dataService.RemoveDeviceFromPlant(DeviceUID, PlantUID, this.OperationType == OperationType.ForcedRemove);
                }
                else if (this.OperationParameters != null && this.OperationParameters.Count > 0)
                   await dataService.AssociateGateway(Newtonsoft.Json.JsonConvert.DeserializeObject<GatewayAssociation>((string)this.OperationParameters[0]));
                else
                   PCLLogger.Error($"Invalid association operation for device {DeviceUID}, plant {PlantUID}, operation type {OperationType.ToString()}");
                // As in DeviceOperation, an operation with no parameters only logs an error and
                // still reaches this line, so it counts as completed.
                await operationsRepository.SetObjectSynchronized(user, this);
                PCLLogger.Info($"Completed association operation for device {DeviceUID}, operation type: {OperationType.ToString()}");
                return true;
            }
            catch (Service.DataServiceException e)
            {
                // Same outcome rules as DeviceOperation: unauthorized errors propagate to the
                // caller, non-failure errors mark the operation synchronized and return true, and
                // failures return false.
                if (e.IsUnauthorizedException())
                {
                    throw new Service.UnauthorizedException();
                }
                if (e.ShouldBeTreatedAsFailure())
                {
                    PCLLogger.Info($"Failed association operation for device {DeviceUID}, operation type: {OperationType.ToString()}");
                }
                else
                {
                    await operationsRepository.SetObjectSynchronized(user, this);
                    PCLLogger.Info($"Completed association operation for device {DeviceUID}, operation type: {OperationType.ToString()}");
                }
                return !e.ShouldBeTreatedAsFailure();
            }
            catch (Exception)
            {
                PCLLogger.Info($"Failed association operation for device {DeviceUID}, operation type: {OperationType.ToString()}");
                return false;
            }
        }
    }

    /// <summary>
    /// Application entry in the JSON description. EnvironmentId and Id are non-nullable ints, so a
    /// missing key deserializes as 0.
    /// </summary>
    public class AgApplication
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("channelName")]
        public string ChannelName { get; set; }

        [JsonProperty("environmentId")]
        public int EnvironmentId { get; set; }

        [JsonProperty("groups")]
        public List<AgGroup> Groups { get; set; }

        [JsonProperty("hidden")]
        public bool Hidden { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class AgDevice
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("environmentId")]
        public int EnvironmentId { get; set; }

        [JsonProperty("hwVersion")]
        public string HwVersion { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("physicalAddress")]
        public string PhysicalAddress { get; set; }

        [JsonProperty("physicalAddressKNX")]
        public string PhysicalAddressKnx { get; set; }

        [JsonProperty("swVersion")]
        public string SwVersion { get; set; }
    }

    public class AgEditor
    {
        [JsonProperty("applicationId")]
        public int ApplicationId { get; set; }

        [JsonProperty("groupId")]
        public int GroupId { get; set; }

        [JsonProperty("environmentId")]
        public int EnvironmentId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Applications, Devices and Scenes hold plain integers rather than nested objects, unlike the
    /// object lists in AgInfo.
    /// </summary>
    public class AgEnvironment
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("applications")]
        public List<int> Applications { get; set; }

        [JsonProperty("devices")]
        public List<int> Devices { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Non-nullable int, so an environment without a parentId key deserializes with 0.
        /// </summary>
        [JsonProperty("parentId")]
        public int ParentId { get; set; }

        [JsonProperty("scenes")]
        public List<int> Scenes { get; set; }

        /// <summary>
        /// The serializer ignores this property in both directions, and it has no initializer, so
        /// it is null after deserialization until other code assigns it.
        /// </summary>
        [JsonIgnore]
        public List<AgEnvironment> Children { get; set; }
    }

    public class AgFunctionalBlock
    {
        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("deviceId")]
        public int DeviceId { get; set; }

        [JsonProperty("fbIndex")]
        public int FbIndex { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class AgGroup
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("functionalBlocks")]
        public List<AgFunctionalBlock> FunctionalBlocks { get; set; }

        [JsonProperty("groupAddresses")]
        public List<AgGroupAddress> GroupAddresses { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class AgGroupAddress
    {
        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("addressKNX")]
        public string AddressKnx { get; set; }

        [JsonProperty("dpt")]
        public string Dpt { get; set; }

        [JsonProperty("dptName")]
        public string DptName { get; set; }

        [JsonProperty("dptx")]
        public string Dptx { get; set; }

        [JsonProperty("dptxName")]
        public string DptxName { get; set; }
    }

    public class AgInfo
    {
        /// <summary>
        /// UnixDateTimeConverter reads the value as seconds since the Unix epoch; for example,
        /// 86400 becomes one day after the epoch.
        /// </summary>
        [JsonProperty("datetime")]
        [JsonConverter(typeof(UnixDateTimeConverter))]
        public DateTime Datetime { get; set; }

        [JsonProperty("version")]
        public AgVersion Version { get; set; }

        [JsonProperty("applications")]
        public List<AgApplication> Applications { get; set; }

        [JsonProperty("devices")]
        public List<AgDevice> Devices { get; set; }

        /// <summary>
        /// Declared as a list of AgEditor even though the JSON key is singular.
        /// </summary>
        [JsonProperty("editor")]
        public List<AgEditor> Editor { get; set; }

        [JsonProperty("environments")]
        public List<AgEnvironment> Environments { get; set; }

        [JsonProperty("scenes")]
        public List<AgScene> Scenes { get; set; }
    }

    public class AgIntegrationKnx
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("number")]
        public int Number { get; set; }

        [JsonProperty("GOAddress")]
        public string GoAddress { get; set; }

        [JsonProperty("GOAddressKNX")]
        public string GoAddressKnx { get; set; }
    }

    public class AgScene
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("integrationKNX")]
        public AgIntegrationKnx IntegrationKnx { get; set; }

        /// <summary>
        /// Unlike AgEnvironment.Applications, this list holds long values, and it sits alongside a
        /// single int ApplicationId.
        /// </summary>
        [JsonProperty("applications")]
        public List<long> Applications { get; set; }

        [JsonProperty("environmentId")]
        public int EnvironmentId { get; set; }

        [JsonProperty("applicationId")]
        public int ApplicationId { get; set; }
    }

    public class AgVersion
    {
        [JsonProperty("major")]
        public int Major { get; set; }

        [JsonProperty("minor")]
        public int Minor { get; set; }

        [JsonProperty("revision")]
        public int Revision { get; set; }
    }
    }
