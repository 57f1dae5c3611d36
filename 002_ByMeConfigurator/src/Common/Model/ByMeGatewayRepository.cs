/*
 * Per-user local store of associated gateways, persisted to gateways.json through the base
 * repository and keyed by DeviceUID. Lookups by device or by plant go through the given user's
 * data. When that data is missing, the lookup gives an empty answer instead of an error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ByMeConfigurator.Common.Model
{
    public class ByMeGatewayRepository : BaseRepository<ByMeGateway, ByMeGatewayUserData>
    {
        private static ByMeGatewayRepository _instance;
        private static readonly SemaphoreSlim singletonLock = new SemaphoreSlim(1, 1);

        protected override string StorageFile => "gateways.json";

        /// <summary>
        /// Creation and Load run under one semaphore. Concurrent callers therefore share one
        /// instance, and each call reloads it from storage before returning it. The lock is
        /// released even when Load throws.
        /// </summary>
        public static async Task<ByMeGatewayRepository> GetInstanceAsync()
        {
            await singletonLock.WaitAsync();
            if (_instance == null)
            {
                _instance = new ByMeGatewayRepository();
            }
            try
            {
                await _instance.Load();
            }
            finally
            {
                singletonLock.Release();
            }
            return _instance;
        }

        /// <summary>
        /// Returns null for an unknown gateway or an invalid user.
        /// </summary>
        public ByMeGateway GetGateway(ApplicationUser user, string deviceUID)
        {
            return GetUserData(user)?.GetGateway(deviceUID);
        }

        public List<ByMeGateway> GetGateways(ApplicationUser user, string plantUID)
        {
            ByMeGatewayUserData userData = GetUserData(user);
            // Returns a new list, so callers can change it without touching the store. Plants are
            // matched by exact, ordinal string equality.
            return userData == null ? new List<ByMeGateway>() : userData.GetGateways().FindAll(g => g.PlantUID == plantUID);
        }

        internal Task RemoveByPlant(ApplicationUser user, string plantUID)
        {
            return Remove(user, GetGateways(user, plantUID).Select(g => g.DeviceUID).ToList());
        }
    }

    public class ByMeGatewayUserData : UserData<ByMeGateway>
    {
        protected override string GetItemKey(ByMeGateway item)
        {
            return item?.DeviceUID;
        }

        internal ByMeGateway GetGateway(string deviceUID)
        {
            // A null DeviceUID gives null without a dictionary lookup.
            return deviceUID != null && this.data.TryGetValue(deviceUID, out ByMeGateway gateway) ? gateway : null;
        }

        internal List<ByMeGateway> GetGateways()
        {
            return new List<ByMeGateway>(this.data.Values);
        }
    }
}
