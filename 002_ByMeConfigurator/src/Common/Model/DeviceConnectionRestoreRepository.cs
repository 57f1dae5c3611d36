/*
 * Remembers, for each user, the last device UID connected to, in unencrypted
 * connectionrestore.json, so GetLastDeviceUID can return it for up to two hours. Every entry uses
 * the key "lastseen", so each user holds at most one record and a new put replaces the old one.
 * Reading the value through GetLastDeviceUID consumes it.
 */
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ByMeConfigurator.Common.Model
{
    public class DeviceConnectionRestoreRepository : BaseRepository<DeviceConnectionRestore, DeviceConnectionRestoreUserData>
    {
        private static DeviceConnectionRestoreRepository _instance;
        private static readonly SemaphoreSlim singletonLock = new SemaphoreSlim(1, 1);

        protected override string StorageFile => "connectionrestore.json";

        public static async Task<DeviceConnectionRestoreRepository> GetInstanceAsync()
        {
            // Every call, not just the first, reloads the file under the lock, replacing the
            // in-memory data when the file deserializes.
            await singletonLock.WaitAsync();
            if (_instance == null)
            {
                _instance = new DeviceConnectionRestoreRepository();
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

        public string GetLastDeviceUID(ApplicationUser user)
        {
            if (user == null || string.IsNullOrWhiteSpace(user.UserUID))
            {
                return null;
            }

            DeviceConnectionRestoreUserData userData = GetUserData(user);
            return userData.GetLastDeviceUID();
        }

        public Task PutLastDeviceUID(ApplicationUser user, string deviceUID)
        {
            if (deviceUID == null)
            {
                // A null UID clears the user's record instead of storing one.
                return Remove(user, DeviceConnectionRestoreUserData.Key);
            }
            return Update(user, new DeviceConnectionRestore(deviceUID));
        }
    }

    public class DeviceConnectionRestoreUserData : UserData<DeviceConnectionRestore>
    {
        internal const string Key = "lastseen";

        protected override string GetItemKey(DeviceConnectionRestore item)
        {
            return Key;
        }

        internal string GetLastDeviceUID()
        {
            if (this.data.ContainsKey(Key))
            {
                DeviceConnectionRestore mostRecentDeviceConnection = this.data[Key];

                // The entry is removed from memory whether or not it is still valid, so a second
                // call returns null; the removal reaches disk only on a later Persist.
                Unset(Key);
                if (mostRecentDeviceConnection.IsValid)
                {
                    return mostRecentDeviceConnection.DeviceUID;
                }
            }
            return null;
        }
    }

    public class DeviceConnectionRestore
    {
        private static readonly TimeSpan RestoreValiditySpan = TimeSpan.FromHours(2);

        [JsonProperty(PropertyName = "duid")]
        public string DeviceUID { get; private set; }

        [JsonProperty(PropertyName = "lastseen")]
        private DateTime LastSeen { get; set; }

        [JsonIgnore]
        public bool IsValid => DateTime.UtcNow < this.LastSeen.Add(RestoreValiditySpan);

        internal DeviceConnectionRestore(string deviceUID)
        {
            this.DeviceUID = deviceUID;
            this.LastSeen = DateTime.UtcNow;
        }

        /// <summary>
        /// Lets Json.NET build instances and then fill the private setters marked with
        /// JsonProperty.
        /// </summary>
        [JsonConstructor]
        private DeviceConnectionRestore() { }
    }
}
