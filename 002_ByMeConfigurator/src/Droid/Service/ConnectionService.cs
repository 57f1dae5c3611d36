using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;
using LibIpConnector.Model;

namespace ByMeConfigurator.Droid.Service
{
    /// <summary>
    /// Keeps one gateway connection for the screens bound to it: local when the gateway was
    /// discovered on the LAN, through the cloud relay otherwise.
    /// </summary>
    public abstract class BaseConnectionService : Android.App.Service
    {
        private static readonly ILogger Logger = new PCLLoggerAdapter();

        public BaseIpConnectorConnection Connection { get; private set; }

        /// <summary>
        /// The screen whose BoundDoConnect prepared the current connection.
        /// </summary>
        internal IConnectionServiceManager Owner { get; set; }

        public string ConnectedDeviceUID => Connection?.TargetDevice?.DeviceUID;

        public override IBinder OnBind(Intent intent)
        {
            return new ConnectionServiceBinder(this);
        }

        public BaseIpConnectorConnection PrepareConnection(string deviceUID)
        {
            var application = ByMeApplication.GetInstance(this);
            var user = AuthenticationManager.User;
            var ipConnectorUser = new IpConnectorUser { UserUID = user.UserUID, Username = user.Email };
            // Without an association the gateway hands out a new password on attach.
            if (application.AssociationRepository.IsAssociated(user, deviceUID))
            {
                ipConnectorUser.Password = application.AssociationRepository.GetAssociation(user, deviceUID).Password;
            }

            var localDevice = IpConnectorManager.Instance.GetDiscoveredDevice(deviceUID);
            if (localDevice != null)
            {
                // The gateway's certificate is checked against the bundled CA, not the system's.
                var localConnection = new LocalIpConnectorConnection(ipConnectorUser, application.ViewProApplicationInfo, localDevice, Logger, true);
                localConnection.WebserverCustomValidationRequested = certificate => CustomServerCertificateTrustManager.IsTrusted((X509Certificate2)certificate, application);
                Connection = localConnection;
            }
            else
            {
                Connection = new VCloudIpConnectorConnection(ipConnectorUser, application.ViewProApplicationInfo, CreateRemoteDevice(deviceUID), Logger, RefreshRemoteDevice);
            }
            return Connection;
        }

        private VCloudIpConnectorDevice CreateRemoteDevice(string deviceUID)
        {
            var gateway = ByMeApplication.GetInstance(this).GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
            return new VCloudIpConnectorDevice(deviceUID, VCloudDataService.BaseUrl, AuthenticationManager.User.Token, gateway.Model);
        }

        /// <summary>
        /// Called when the relay refuses the token: a fresh token gives a new device to retry with,
        /// null ends the connection.
        /// </summary>
        private async Task<VCloudIpConnectorDevice> RefreshRemoteDevice(string deviceUID)
        {
            try
            {
                await VCloudDataService.Instance.CheckIfExpiredAndRefreshToken(false);
                return CreateRemoteDevice(deviceUID);
            }
            catch (Exception e)
            {
                PCLLogger.Error(e);
                return null;
            }
        }

        public void DiscoverSystemFunctions(string category)
        {
            Connection?.DiscoverSystemFunctions(category);
        }

        /// <summary>
        /// False when there is no connection to that gateway; a null UID means the current one.
        /// </summary>
        public bool Disconnect(string deviceUID)
        {
            if (Connection == null || (deviceUID != null && deviceUID != ConnectedDeviceUID))
            {
                return false;
            }
            Connection.CloseConnection();
            return true;
        }

        public void DetachAndRemove(string deviceUID)
        {
            if (Connection != null && deviceUID == ConnectedDeviceUID)
            {
                Connection.CloseConnection(true);
            }
        }

        /// <summary>
        /// The detach that a screen posts on stop runs 30 s later, when the current connection
        /// may be another's: it is closed only when no screen still uses it.
        /// </summary>
        public bool DetachOnStop(out string deviceUID)
        {
            deviceUID = ConnectedDeviceUID;
            return !IsInUse() && Disconnect(deviceUID);
        }

        /// <summary>
        /// A connection is in use while the screen that prepared it is resumed, so the detach of a
        /// screen stopped earlier leaves a newer screen's connection alone. MainActivity also lends
        /// its connection to the screens in front of it (IConnectionController.GetConnectionOrDefault):
        /// that one is in use while any screen of the app is in front.
        /// </summary>
        private bool IsInUse()
        {
            if (Owner is AndroidX.Fragment.App.Fragment fragment)
            {
                return fragment.IsResumed;
            }
            var process = new Android.App.ActivityManager.RunningAppProcessInfo();
            Android.App.ActivityManager.GetMyMemoryState(process);
            return process.Importance == Android.App.Importance.Foreground;
        }

        public void Stop()
        {
            StopSelf();
        }
    }

    [Android.App.Service]
    public class MainConnectionService : BaseConnectionService
    {
    }

    [Android.App.Service]
    public class UtilityConnectionService : BaseConnectionService
    {
    }

    [Android.App.Service]
    public class ForegroundConnectionService : BaseConnectionService
    {
    }

    public class ConnectionServiceBinder : Binder
    {
        public ConnectionServiceBinder(BaseConnectionService service)
        {
            Service = service;
        }

        public BaseConnectionService Service { get; }
    }

    /// <summary>
    /// Hands the bound service to its manager, which then connects to the gateway.
    /// </summary>
    public class ConnectionServiceConnection : Java.Lang.Object, IServiceConnection
    {
        private readonly IConnectionServiceManager manager;
        private readonly string deviceUID;

        public ConnectionServiceConnection(IConnectionServiceManager manager, string deviceUID = null)
        {
            this.manager = manager;
            this.deviceUID = deviceUID;
        }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            var binder = (ConnectionServiceBinder)service;
            manager.ServiceBinder = binder;
            manager.IsBound = true;
            manager.BoundDoConnect(deviceUID);
            binder.Service.Owner = manager;
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            manager.IsBound = false;
        }
    }

    /// <summary>
    /// The library's log goes to the app's log; lines the library marks private are left out while
    /// private logging (privacy) is on.
    /// </summary>
    internal class PCLLoggerAdapter : ILogger
    {
        public bool IsPrivateLoggingEnabled() => PCLLogger.PrivateLoggingEnabled;

        private bool Writes(bool isPrivate) => !isPrivate || !IsPrivateLoggingEnabled();

        public void Debug(string message, bool isPrivate = false)
        {
            if (Writes(isPrivate))
            {
                PCLLogger.Debug(message);
            }
        }

        public void Info(string message, bool isPrivate = false)
        {
            if (Writes(isPrivate))
            {
                PCLLogger.Info(message);
            }
        }

        public void Warn(string message, bool isPrivate = false)
        {
            if (Writes(isPrivate))
            {
                PCLLogger.Warn(message);
            }
        }

        public void Error(string message, bool isPrivate = false)
        {
            if (Writes(isPrivate))
            {
                PCLLogger.Error(message);
            }
        }

        public void Error(Exception e, bool isPrivate = false)
        {
            if (Writes(isPrivate))
            {
                PCLLogger.Error(e);
            }
        }

        public void Fatal(string message, bool isPrivate = false) => Error(message, isPrivate);

        public void Fatal(Exception e, bool isPrivate = false) => Error(e, isPrivate);
    }
}
