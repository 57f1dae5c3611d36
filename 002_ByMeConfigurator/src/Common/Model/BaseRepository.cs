using Newtonsoft.Json;
using PCLStorage;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ByMeConfigurator.Common.Model
{
    // DataType: the class that represents what we want to store and access: plants or gateways.
    // UserDataType: the class that represents each user to store.
    public abstract class BaseRepository<DataType, UserDataType> where UserDataType : UserData<DataType>, new()
    {
        /// <summary>
        /// Static, so every private repository shares one crypto service, and each private Load
        /// replaces it with one built from that repository's password.
        /// </summary>
        private static Aes256CryptoService cryptoService;
        private SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

        // ex: dataStorage.json, lessonsStorage.json, secureStorage.json, etc.
        protected abstract string StorageFile { get; }

        // Still not there, but might evolve to something user specific.
        // Here, we use constants for the moment but this can become a folder per user
        // and filenames per data type per user.
        protected string StorageFolder => "repositories";

        protected virtual bool IsPrivate => false;

        protected string StoragePassword { get; private set; }

        /// <summary>
        /// Maps a user UID to that user's data; reads and writes of the dictionary are guarded by
        /// dataLock.
        /// </summary>
        private Dictionary<string, UserDataType> data = new Dictionary<string, UserDataType>();
        private readonly object dataLock = new object();


        /// <summary>
        /// Reads the repository file into memory for every user. A missing folder or file leaves
        /// the current data as it is; an undecryptable or unparsable file is only logged, so
        /// loading never fails for those reasons.
        /// </summary>
        protected async Task Load(string password = null)
        {
            this.StoragePassword = password;
            if (IsPrivate)
            {
                // The crypto service is created before the password check, so a private Load with
                // a blank password still replaces the shared service before it throws.
                cryptoService = new Aes256CryptoService(this.StoragePassword);
            }

            if (this.IsPrivate && string.IsNullOrWhiteSpace(this.StoragePassword))
            {
                throw new Exception("Cannot load a private repository without a valid password!");
            }

            IFolder rootFolder = FileSystem.Current.LocalStorage;
            // Only create the folder if there is a list to persist (else create on write)
            if (await rootFolder.CheckExistsAsync(this.StorageFolder) == ExistenceCheckResult.FolderExists)
            {
                IFolder folder = await rootFolder.GetFolderAsync(this.StorageFolder);
                if (await folder.CheckExistsAsync(this.StorageFile) == ExistenceCheckResult.FileExists)
                {
                    IFile dataFile = await folder.GetFileAsync(this.StorageFile);
                    string serializedData = await dataFile.ReadAllTextAsync();
                    if (IsPrivate)
                    {
                        try
                        {
                            // If decryption fails, serializedData keeps the encrypted text, and
                            // the deserialization below then fails and is logged.
                            serializedData = cryptoService.DecryptBase64String(serializedData);
                        }
                        catch (Exception ex)
                        {
                            // We cannot decrypt the database, this may happen after an app update when the encryption method has changed
                            PCLLogger.Debug($"Cannot decrypt file {this.StorageFile}, probably it was made with an older app version...");
                            PCLLogger.Error($"Cannot decrypt file, this is normal after an app update: ", ex);
                        }
                    }
                    try
                    {
                        // Deserialize only if there is something interesting in the file
                        Dictionary<string,UserDataType> deserializedData = JsonConvert.DeserializeObject<Dictionary<string, UserDataType>>(serializedData, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto });
                        if (deserializedData != null)
                        {
                            lock (dataLock)
                            {
                                // The whole dictionary is replaced, so in-memory changes that were
                                // never persisted are lost on reload.
                                this.data = deserializedData;
                                // Once the data has been deserialized, the UserData objects have to call their Init() methods
                                foreach (UserDataType userData in this.data.Values)
                                {
                                    userData.Init();
                                }
                            }
                        }
                        else
                        {
                            PCLLogger.Debug($"{this.StorageFile} contains no data!");
                        }
                    }
                    catch (Exception ex)
                    {
                        PCLLogger.Error($"Cannot deserialize file {this.StorageFile}...", ex);
                    }
                }
                else
                {
                    PCLLogger.Debug($"{this.StorageFile} not found (this is normal before first writes)");
                }
            }
        }

        /// <summary>
        /// Serializes every user's data into one file. The snapshot is taken under dataLock and
        /// inside writeLock, so overlapping calls write their snapshots in the order they took them.
        /// </summary>
        protected async Task Persist()
        {
            await this.writeLock.WaitAsync();
            try
            {
                string serializedData;
                lock (this.dataLock)
                {
                    serializedData = JsonConvert.SerializeObject(this.data, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto });
                }
                if (IsPrivate)
                {
                    serializedData = cryptoService.EncryptString(serializedData);
                }

                IFolder rootFolder = FileSystem.Current.LocalStorage;
                IFolder folder = await rootFolder.CreateFolderAsync(this.StorageFolder, CreationCollisionOption.OpenIfExists);
                // ReplaceExisting rewrites the whole file each time; there are no partial updates.
                IFile dataFile = await folder.CreateFileAsync(this.StorageFile, CreationCollisionOption.ReplaceExisting);
                await dataFile.WriteAllTextAsync(serializedData);
            }
            finally
            {
                // Released also when the write throws, so later writes are not blocked.
                this.writeLock.Release();
            }
        }

        /// <summary>
        /// Returns null for a null user or a blank UID. Otherwise it creates and stores empty data
        /// for an unknown user, so even reads add entries. It does not lock, so callers that write
        /// should hold dataLock.
        /// </summary>
        protected UserDataType GetUserData(ApplicationUser user)
        {
            if (user == null || string.IsNullOrWhiteSpace(user.UserUID))
            {
                return null;
            }

            UserDataType userData;
            if (this.data.ContainsKey(user.UserUID))
            {
                userData = this.data[user.UserUID];
            }
            else
            {
                // If the user does not exist yet, create their user data and store it within our data structure
                userData = new UserDataType();
                this.data[user.UserUID] = userData;
            }
            return userData;
        }

        /// <summary>
        /// Set data for the specified user (replace or add data for the specified id).
        /// </summary>
        internal async Task Update(ApplicationUser user, DataType item)
        {
            lock (this.dataLock)
            {
                // A null result from GetUserData makes UpdateData throw a NullReferenceException;
                // callers must pass a user with a UID.
                UserDataType userData = GetUserData(user);
                userData.UpdateData(item);
            }
            await Persist();
        }

        /// <summary>
        /// Set data for the specified user, all items that don't match either existing items in the list
        /// or local items will be removed.
        /// </summary>
        internal async Task Update(ApplicationUser user, List<DataType> items)
        {
            lock (this.dataLock)
            {
                UserDataType userData = GetUserData(user);
                userData.UpdateData(items);
            }
            await Persist();
        }

        internal async Task Remove(ApplicationUser user, string itemID)
        {
            lock (this.dataLock)
            {
                UserDataType userData = GetUserData(user);
                userData.RemoveData(itemID);
            }
            await Persist();
        }

        internal async Task Remove(ApplicationUser user, DataType item)
        {
            lock (this.dataLock)
            {
                UserDataType userData = GetUserData(user);
                userData.RemoveData(item);
            }
            await Persist();
        }

        internal async Task Remove(ApplicationUser user, List<string> itemIDs)
        {
            lock (this.dataLock)
            {
                UserDataType userData = GetUserData(user);
                // A null itemIDs list throws inside the lock, before anything is persisted.
                foreach (string itemID in itemIDs)
                {
                    userData.RemoveData(itemID);
                }
            }
            await Persist();
        }

        /// <summary>
        /// Clears this user's items in memory, deletes the whole file, which holds every user's
        /// data, and then writes the other users' entries back.
        /// </summary>
        internal async Task RemoveAllUserData(ApplicationUser user)
        {
            UserDataType userData;
            lock (this.dataLock)
            {
                userData = GetUserData(user);
                userData.RemoveAllData();
            }
            IFolder rootFolder = FileSystem.Current.LocalStorage;
            IFolder folder = await rootFolder.CreateFolderAsync(this.StorageFolder, CreationCollisionOption.OpenIfExists);
            await this.writeLock.WaitAsync();
            try
            {
                if (await folder.CheckExistsAsync(this.StorageFile) == ExistenceCheckResult.FileExists)
                {
                    IFile dataFile = await folder.GetFileAsync(this.StorageFile);
                    await dataFile.DeleteAsync();
                }
            }
            finally
            {
                this.writeLock.Release();
            }
            await Persist();
        }
    }
}
