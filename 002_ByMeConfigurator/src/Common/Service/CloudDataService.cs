/*
 * Sends or removes a device's push token through VCloudDataService and keeps the last token sent
 * in a local storage file. SendPushToken and RemovePushToken share one semaphore, so only one of
 * them runs at a time, and file writes are serialized by a second lock. Sending sets authorization
 * headers from the current user first, then stores the token only after the service call returns.
 * Removal clears the headers and the stored file whether or not the service call succeeds.
 */
using System;
using System.Net;
using System.Net.Http;
using ByMeConfigurator.Model;
using Newtonsoft.Json;
using System.Threading.Tasks;
using PCLStorage;
using System.Threading;

namespace ByMeConfigurator.Common.Service
{   
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException()
        {
        }
    }

    public class OfflineModeException : Exception
    {
        public OfflineModeException()
        {
        }
    }
    
    public static class PushTokenManager
    {
        private const string StorageFile = "pushtoken";
        /// <summary>
        /// Shared by SendPushToken and RemovePushToken with an initial count of 1, so a send and a
        /// remove never overlap.
        /// </summary>
        static SemaphoreSlim sendPushTokenSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Keeps a write and a delete of the token file from interleaving.
        /// </summary>
        static SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

        public static async Task SendPushToken(BaseApplicationInfo appDevice)
        {
            await sendPushTokenSemaphore.WaitAsync();
            try
            {
                // With no signed-in user or no device, nothing is sent and the stored token is
                // left as it was.
                if (AuthenticationManager.User != null && appDevice != null)
                {
                    VCloudDataService.Instance.SetAuthorizationHeaders(AuthenticationManager.User);
                    await VCloudDataService.Instance.SendPushToken(appDevice);
                    // Reached only if the service call did not throw, so the file holds the last
                    // token the service accepted.
                    await PersistPushToken(appDevice.PushToken);
                }
            }
            catch (DataServiceException e)
            {
                // Service and unauthorized errors are logged and swallowed; any other exception
                // propagates after the semaphore is released.
                PCLLogger.Error("ERROR sending push token: ");
                PCLLogger.Error(e);
            }
            catch (UnauthorizedException)
            {
                PCLLogger.Error("ERROR sending push token: UNAUTHORIZED");
            }
            finally
            {
                sendPushTokenSemaphore.Release();   
            }
        }

        public static async Task RemovePushToken(BaseApplicationInfo appDevice)
        {
            await sendPushTokenSemaphore.WaitAsync();
            try
            {
                try
                {
                    // A DataServiceException here is ignored so the local cleanup below still
                    // runs.
                    await VCloudDataService.Instance.RemovePushToken(appDevice);
                }
                catch (DataServiceException)
                {
                }            
            }
            finally
            {
                // Runs even if the removal call throws some other exception, so headers and the
                // stored token are always cleared.
                VCloudDataService.Instance.SetAuthorizationHeaders((string)null);
                await PersistPushToken(null);

                sendPushTokenSemaphore.Release();            
            }
        }

        static async Task<string> ReadPushToken()
        {
            var folder = FileSystem.Current.LocalStorage;
            // Returns null when no token file exists, which is the same state
            // PersistPushToken(null) leaves.
            if (await folder.CheckExistsAsync(StorageFile) == ExistenceCheckResult.FileExists)
            {
                var file = await folder.GetFileAsync(StorageFile);
                return await file.ReadAllTextAsync();
            }

            return null;
        }

        static async Task PersistPushToken(string pushToken)
        {
            var folder = FileSystem.Current.LocalStorage;
            await writeLock.WaitAsync();

            if (pushToken == null)
            {
                if (await folder.CheckExistsAsync(StorageFile) == ExistenceCheckResult.FileExists)
                {
                    var file = await folder.GetFileAsync(StorageFile);
                    await file.DeleteAsync();                    
                }                
            }
            else
            {
                // ReplaceExisting overwrites any earlier token instead of failing on the existing
                // file.
                var file = await folder.CreateFileAsync(StorageFile, CreationCollisionOption.ReplaceExisting);
                await file.WriteAllTextAsync(pushToken);            
            }

            writeLock.Release();
        }
    }
}
