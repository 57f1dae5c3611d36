/*
 * Keeps, for each user, a queue of pending cloud changes in the encrypted operationsqueue.json and
 * replays them. Each Operation is keyed by its creation time in Unix milliseconds, and
 * GetOperations returns them oldest first. PlantOperation.Perform calls the matching
 * VCloudDataService method, then removes itself through SetObjectSynchronized, which persists the
 * queue. Whether an operation stays queued after a failure depends on the exception: unauthorized
 * and transient failures keep it, while other service errors drop it. Operations are stored with
 * Json.NET type names, so concrete subclasses survive a reload.
 */
using ByMeConfigurator.Common.Service;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ByMeConfigurator.Common.Model
{
    public class OperationQueueRepository : BaseRepository<Operation, OperationUserData>
    {
        private static OperationQueueRepository _instance;
        private static readonly SemaphoreSlim singletonLock = new SemaphoreSlim(1, 1);

        protected override bool IsPrivate => true;

        protected override string StorageFile => "operationsqueue.json";

        public static async Task<OperationQueueRepository> GetInstanceAsync(string password)
        {
            // The password is passed to Load on each call; a private repository throws when it is
            // blank, and the semaphore is released in either case.
            await singletonLock.WaitAsync();
            if (_instance == null)
            {
                _instance = new OperationQueueRepository();
            }
            try
            {
                await _instance.Load(password);
            }
            finally
            {
                singletonLock.Release();
            }
            return _instance;
        }

        public Operation GetOperation(ApplicationUser user, string operationTimestamp)
        {
            // The timestamp is used directly as the dictionary key, so it must be the string form
            // that GetKey produces.
            OperationUserData userData = GetUserData(user);
            return userData.GetOperation(operationTimestamp);
        }

        public List<Operation> GetOperations(ApplicationUser user)
        {
            // A null user yields an empty list rather than creating user data.
            if (user != null)
            {
                OperationUserData userData = GetUserData(user);
                return userData.GetOperations();
            }
             
            return new List<Operation>();          
        }

        /**
        * Remove operation from queue when it is properly synchronized with the cloud
        **/
        public async Task SetObjectSynchronized(ApplicationUser user, Operation operation)
        {
            // Removes the operation by its key, then writes the whole repository, including every
            // other user's queue.
            OperationUserData userData = GetUserData(user);
            userData.RemoveOperation(operation);
            await Persist();
        }
    }

    public class OperationUserData : UserData<Operation>
    {
        protected override string GetItemKey(Operation item)
        {
            return item.GetKey();
        }

        public List<Operation> GetOperations()
        {
            List<Operation> operations = this.data.Values.ToList();
            // Ascending timestamps put the oldest operation first, so replay follows creation
            // order.
            operations.Sort((Operation a, Operation b) => { return a.Timestamp.CompareTo(b.Timestamp); });
            return operations;
        }

        internal Operation GetOperation(string operationKey)
        {
            // An unknown key throws KeyNotFoundException from the dictionary indexer rather than
            // returning null.
            return this.data[operationKey];
        }

        internal void RemoveOperation(Operation operation)
        {
            this.data.Remove(operation.GetKey());
        }
    }

    public abstract class Operation
    {
        [JsonProperty(PropertyName = "timestamp")]
        public long Timestamp;
        [JsonProperty(PropertyName = "operationtype")]
        public OperationType OperationType = OperationType.Unknown;
        [JsonProperty(PropertyName = "operationparameters")]
        public List<object> OperationParameters = new List<object>();

        public Operation()
        {
            // The Unix milliseconds taken here double as the key, so two operations created in the
            // same millisecond share a key and storing the second replaces the first. On reload,
            // Json.NET runs this constructor and then overwrites Timestamp with the stored value.
            this.Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds();
        }

        public virtual String GetKey()
        {
            return Timestamp.ToString();
        }

        [JsonIgnore]
        public bool IsRemovalOperation => OperationType == OperationType.Remove || OperationType == OperationType.ForcedRemove;

        [JsonIgnore]
        public bool IsDisassociateOperation => OperationType == OperationType.Disassociate;

        public abstract Task<bool> Perform(IRepositorySource repositorySource);
    }

    public class PlantOperation : Operation
    {
        [JsonProperty(PropertyName = "puid")]
        public string PlantUID;

        /// <summary>
        /// A parameterless constructor through which Json.NET recreates the subclass named by the
        /// stored type information.
        /// </summary>
        public PlantOperation() { }

        public PlantOperation(string plantUID)
        {
            this.PlantUID = plantUID;
        }

        public PlantOperation(Plant plant)
        {
            this.PlantUID = plant.PlantUID;
            // Stores a JSON snapshot of the plant as parameter 0, so later changes to the plant
            // object do not reach the queued operation.
            this.OperationParameters.Add(JsonConvert.SerializeObject(plant));
        }

        public override async Task<bool> Perform(IRepositorySource repositorySource)
        {
            // The parameters are written to the log only when PrivateLoggingEnabled is false.
            if (!PCLLogger.PrivateLoggingEnabled)
            {
                PCLLogger.Info($"Perform {OperationType.ToString()} plant operation on {PlantUID} with parameters {JsonConvert.SerializeObject(OperationParameters)}", true);
            }
            else
            {
                PCLLogger.Info($"Perform {OperationType.ToString()} plant operation on {PlantUID}", false);
            }

            OperationQueueRepository operationsRepository = repositorySource.OperationQueueRepository;
            VCloudDataService cloudDataService = VCloudDataService.Instance;
            ApplicationUser user = AuthenticationManager.User;

            try
            {
                if (this.OperationType == OperationType.Disassociate)
                {
                    await cloudDataService.DisassociatePlant(this.PlantUID);
                }
                else if (this.IsRemovalOperation)
                {
                    await cloudDataService.RemovePlant(this.PlantUID);
                }
                else if (this.OperationType == OperationType.Update)
                {
                    if (this.OperationParameters != null && this.OperationParameters.Count > 0)
                    {
                        await cloudDataService.UpdatePlant(JsonConvert.DeserializeObject<Plant>((string)this.OperationParameters[0]));
                    }
                    else
                    {
                        PCLLogger.Error($"Invalid plant operation for plant {this.PlantUID}, operation type: {OperationType.ToString()}");
                    }
                }
                else if (this.OperationType == OperationType.Associate)
                {
                    if (this.OperationParameters != null && this.OperationParameters.Count > 0)
                    {
                        await cloudDataService.AssociatePlant(JsonConvert.DeserializeObject<Plant>((string)this.OperationParameters[0]));
                    }
                    else
                    {
                        PCLLogger.Error($"Invalid plant operation for plant {this.PlantUID}, operation type: {OperationType.ToString()}");
                    }
                }
                else
                {
                    // Any other type, including Unknown, is sent as a plant creation.
                    if (this.OperationParameters != null && this.OperationParameters.Count > 0)
                    {
                        await cloudDataService.CreatePlant(JsonConvert.DeserializeObject<Plant>((string)this.OperationParameters[0]));
                    }
                    else
                    {
                        PCLLogger.Error($"Invalid plant operation for plant {this.PlantUID}, operation type: {OperationType.ToString()}");
                    }
                }
                // Also reached when parameters were missing and only an error was logged, so such
                // an operation is dropped from the queue and reported as done.
                await operationsRepository.SetObjectSynchronized(user, this);
                PCLLogger.Info($"Completed plant operation for plant {this.PlantUID}, operation type: {this.OperationType.ToString()}");
                return true;
            }
            catch (DataServiceException ex)
            {
                // Unauthorized errors leave the operation queued and propagate as
                // UnauthorizedException.
                if (ex.IsUnauthorizedException())
                {
                    throw new UnauthorizedException();
                }
                else if (ex.ShouldBeTreatedAsFailure())
                {
                    // Network error, etc.
                    PCLLogger.Info($"Failed plant operation for plant {this.PlantUID}, operation type: {this.OperationType.ToString()}");
                }
                else
                {
                    // Server error, this operation can't be done
                    await operationsRepository.SetObjectSynchronized(user, this);
                    PCLLogger.Info($"Completed plant operation for plant {this.PlantUID}, operation type: {this.OperationType.ToString()}");
                }
                // Returns true for errors the service treats as final, whose operation was just
                // removed, and false for transient ones, which stay queued for a later replay.
                return !ex.ShouldBeTreatedAsFailure();
            }
            catch (Exception)
            {
                // Unknown error, don't remove operation
                PCLLogger.Info($"Failed plant operation for plant {this.PlantUID}, operation type: {this.OperationType.ToString()}");
                // Any other exception is logged and reported as a failure.
                return false;
            }
        }
    }
}
