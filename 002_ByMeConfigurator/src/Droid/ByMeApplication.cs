/*
 * Application object that wires process-wide services at startup. OnCreate records device info for
 * the cloud data service and trims the log folder. It then installs a TLS context built on
 * CustomServerCertificateTrustManager as the Java default and registers a network callback. It
 * also acts as the ICertificateProvider: it hands the bundled root and intermediate certificates
 * to the trust manager and to code that reaches it through GetInstance. The repository properties
 * are shared state, and their setters are internal, so code outside this assembly can only read
 * them.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using AndroidX.Core.Content;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.Model;
using Java.Security;
using Java.Security.Cert;
using Javax.Net.Ssl;

namespace ByMeConfigurator.Droid
{
    [Application(Theme = "@style/AppTheme")]
    public class ByMeApplication : Application, IRepositorySource, ICertificateProvider
    {
        public IConnectionController MainConnectionController { get; set; }
        public AndroidApplicationInfo ViewProApplicationInfo { get; private set; }
        public PlantRepository PlantRepository { get; internal set; }
        public GatewayAssociationRepository AssociationRepository { get; internal set; }
        public ByMeGatewayRepository GatewayRepository { get; internal set; }
        public DeviceConnectionRestoreRepository DeviceConnectionRestoreRepository { get; internal set; }
        public OperationQueueRepository OperationQueueRepository { get; internal set; }
        public bool IsInUnsafeMode { get; set; }

        public override void OnLowMemory()
        {
            PCLLogger.Info("APP LIFECYCLE: OnLowMemory()");
            base.OnLowMemory();
        }

        /// <summary>
        /// Xamarin needs this handle constructor so Android can create the managed application
        /// object from Java.
        /// </summary>
        public ByMeApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownerShip) : base(handle, ownerShip)
        {
        }

        /// <summary>
        /// Because OnCreate is async void, Android sees it as returned at the first await that does
        /// not complete at once, so the SSL setup and network registration below may run after
        /// activities have started.
        /// </summary>
        public override async void OnCreate()
        {
            base.OnCreate();
            Websockets.Droid.WebsocketConnection.Link();

            ViewProApplicationInfo = new AndroidApplicationInfo(this);
            VCloudDataService.DeviceAUID = ViewProApplicationInfo.UserAgent;

            await PCLLogger.CleanLogsFolder(7 * 24);

            PCLLogger.Info(ViewProApplicationInfo.SystemInfoString);

            ConfigureSSL();

            // Register to Network State Changed
            NetworkRequest request = new NetworkRequest.Builder().Build();
            ConnectivityManager connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            connectivityManager.RegisterNetworkCallback(request, new PendingUploadsNetworkCallback(this));
        }

        /// <summary>
        /// The cast throws InvalidCastException unless the process's application object is this
        /// class.
        /// </summary>
        public static ByMeApplication GetInstance(Context context)
        {
            return (ByMeApplication)context.ApplicationContext;
        }

        /// <summary>
        /// Parses the bundled raw resource with Java's X.509 factory, then rebuilds it as a .NET
        /// certificate from the encoded bytes; the intermediate variant below differs only in the
        /// resource it reads.
        /// </summary>
        public X509Certificate2 GetLocalRootCertificate()
        {
            var certFactory = CertificateFactory.GetInstance("X.509");
            Certificate cert;
            using (var stream = Application.Context.Resources.OpenRawResource(Resource.Raw.ViewProCA))
            {
                cert = certFactory.GenerateCertificate(stream);
            }
            return new X509Certificate2(cert.GetEncoded());
        }

        public X509Certificate2 GetLocalIntermediateCertificate()
        {
            var certFactory = CertificateFactory.GetInstance("X.509");
            Certificate cert;
            using(var stream = Application.Context.Resources.OpenRawResource(Resource.Raw.ViewProCAInt))
            {
                cert = certFactory.GenerateCertificate(stream);
            }
            return new X509Certificate2(cert.GetEncoded());
        }

        /// <summary>
        /// Replaces the Java default SSL context and the HttpsURLConnection socket factory, so Java
        /// HTTPS connections created afterwards check servers through the custom trust manager; no
        /// client key managers are supplied.
        /// </summary>
        void ConfigureSSL()
        {
            ITrustManager tm = new Service.CustomServerCertificateTrustManager(this);
            SSLContext sc = SSLContext.GetInstance("TLS");
            sc.Init(null, new ITrustManager[] { tm }, null);
            SSLContext.Default = sc;
            HttpsURLConnection.DefaultSSLSocketFactory = sc.SocketFactory;
        }
    }

    class PendingUploadsNetworkCallback : ConnectivityManager.NetworkCallback
    {
        readonly Context context;

        const int PendingUploadsJobId = 48;

        internal PendingUploadsNetworkCallback(Context context)
        {
            this.context = context;
        }

        public override void OnLost(Network network)
        {
            base.OnLost(network);
        }
    }
}
