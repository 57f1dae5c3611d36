/*
 * Per-user store of the installer's gateway associations, kept in associations.json and marked
 * private. It is reloaded with a password each time the instance is fetched. Lookups are keyed by
 * DeviceUID through the given user's data.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ByMeConfigurator.Common.Model
{
    public class GatewayAssociationRepository : BaseRepository<GatewayAssociation, GatewayAssociationUserData>
    {
        private static GatewayAssociationRepository _instance;
        private static readonly SemaphoreSlim singletonLock = new SemaphoreSlim(1, 1);

        protected override bool IsPrivate => true;

        protected override string StorageFile => "associations.json";

        /// <summary>
        /// One semaphore serializes creation and Load. Each call reloads the shared instance with
        /// the given password before returning it, and the lock is released even if Load throws.
        /// </summary>
        public static async Task<GatewayAssociationRepository> GetInstanceAsync(string password)
        {
            await singletonLock.WaitAsync();
            if (_instance == null)
            {
                _instance = new GatewayAssociationRepository();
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

        public bool IsAssociated(ApplicationUser user, string deviceUID)
        {
            GatewayAssociationUserData userData = GetUserData(user);
            // Checks the user data and the id for null first, so an unknown user or a null id
            // answers false.
            return userData != null && deviceUID != null && userData.Contains(deviceUID);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a gateway that is not associated.
        /// </summary>
        public GatewayAssociation GetAssociation(ApplicationUser user, string deviceUID)
        {
            return GetUserData(user).GetAssociation(deviceUID);
        }
    }

    public class GatewayAssociationUserData : UserData<GatewayAssociation>
    {
        protected override string GetItemKey(GatewayAssociation item)
        {
            return item?.DeviceUID;
        }

        internal bool Contains(string deviceUID)
        {
            return this.data.ContainsKey(deviceUID);
        }

        internal GatewayAssociation GetAssociation(string deviceUID)
        {
            // This is an indexer lookup, so an id that is not stored throws rather than returning
            // null; call Contains or IsAssociated first.
            return this.data[deviceUID];
        }
    }
}
