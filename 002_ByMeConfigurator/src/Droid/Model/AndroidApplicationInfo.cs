using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Android.Content;
using Android.OS;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Model;

namespace ByMeConfigurator.Droid.Model
{
    /// <summary>
    /// The app and the phone as the cloud and the gateways see them, read from the Context.
    /// </summary>
    public class AndroidApplicationInfo : BaseApplicationInfo
    {
        private readonly long versionCode;

        public AndroidApplicationInfo(Context context)
        {
            var packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
            versionCode = packageInfo.LongVersionCode;
            ApplicationVersion = packageInfo.VersionName;
            ApplicationName = context.GetString(Resource.String.app_name);
            ApplicationPackageName = context.PackageName;
            LanguageCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            LongLanguageCode = CultureInfo.CurrentUICulture.Name;
            IpAddress = NetworkUtils.GetLocalIpAddress(context);
            // The same phone and app always give the same UID, so the gateways and the cloud keep
            // recognising this installation.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName + "/" + context.PackageName));
            DeviceUID = new Guid(hash.AsSpan(0, 16)).ToString();
        }

        public override string SystemInfoString => $"{UserAgent} - {OperatingSystem} API {(int)Build.VERSION.SdkInt} - {LongLanguageCode}";

        public override string OperatingSystem => "Android";

        public override string ApplicationBuild => versionCode.ToString();
    }
}
