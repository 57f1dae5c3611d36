// Stand-in for Android.Net (+ .Wifi, .Http): URIs, the connectivity callback registry, the Wi-Fi address and SSL errors shown to the web view.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Android.Net
{
    /// <summary>
    /// Only Scheme and Path are parsed, from the text on each read; connectivity and Wi-Fi report a
    /// fixed device, and SSL errors carry a .NET certificate.
    /// </summary>
    public abstract class Uri : Java.Lang.Object
    {
        public static Uri Parse(string uriString) => new StringUri(uriString);

        public abstract string Scheme { get; }

        public abstract string Path { get; }

        // Parsed as android.net.Uri does: "scheme:" before any '/', '?' or '#', the path after an optional "//authority".
        sealed class StringUri : Uri
        {
            readonly string text;

            public StringUri(string text) { this.text = text; }

            public override string Scheme
            {
                get
                {
                    int colon = text.IndexOf(':');
                    return colon > 0 && text.IndexOfAny(new[] { '/', '?', '#' }, 0, colon) < 0 ? text.Substring(0, colon) : null;
                }
            }

            public override string Path
            {
                get
                {
                    var rest = Scheme == null ? text : text.Substring(Scheme.Length + 1);
                    if (rest.StartsWith("//"))
                    {
                        int slash = rest.IndexOfAny(new[] { '/', '?', '#' }, 2);
                        rest = slash < 0 ? "" : rest.Substring(slash);
                    }
                    int end = rest.IndexOfAny(new[] { '?', '#' });
                    var path = end < 0 ? rest : rest.Substring(0, end);
                    // For an opaque URI such as mailto:a@b this gives a@b, while Android's getPath
                    // returns null when no '/' follows the scheme.
                    return path.Length == 0 ? null : System.Uri.UnescapeDataString(path);
                }
            }

            public override string ToString() => text;
        }
    }

    public class Network : Java.Lang.Object
    {
        internal Network() { }
    }

    public class NetworkRequest : Java.Lang.Object
    {
        NetworkRequest() { }

        public class Builder : Java.Lang.Object
        {
            public NetworkRequest Build() => new NetworkRequest();
        }
    }

    // Keeps the registered callbacks; the stand-in device's network (loopback) never changes, so none is called.
    public class ConnectivityManager : Java.Lang.Object
    {
        readonly List<NetworkCallback> callbacks = new List<NetworkCallback>();

        internal ConnectivityManager() { }

        public void RegisterNetworkCallback(NetworkRequest request, NetworkCallback networkCallback)
        {
            lock (callbacks)
            {
                callbacks.Add(networkCallback);
            }
        }

        public class NetworkCallback : Java.Lang.Object
        {
            public virtual void OnLost(Network network) { }
        }
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object
    {
        internal WifiManager() { }

        public WifiInfo ConnectionInfo => new WifiInfo();
    }

    // The stand-in device's address is the loopback one, as Android packs it (first byte lowest).
    public class WifiInfo : Java.Lang.Object
    {
        internal WifiInfo() { }

        public int IpAddress => BitConverter.ToInt32(System.Net.IPAddress.Loopback.GetAddressBytes(), 0);
    }
}

namespace Android.Net.Http
{
    /// <summary>
    /// Android also defines DATE_INVALID (4) and INVALID (5), which this stub lacks.
    /// </summary>
    public enum SslErrorType
    {
        Notyetvalid = 0,
        Expired = 1,
        Idmismatch = 2,
        Untrusted = 3,
    }

    public class SslCertificate : Java.Lang.Object
    {
        internal SslCertificate(X509Certificate2 certificate) { X509Certificate = new Java.Security.Cert.X509Certificate(certificate); }

        public Java.Security.Cert.X509Certificate X509Certificate { get; }
    }

    public class SslError : Java.Lang.Object
    {
        internal SslError(SslErrorType error, SslCertificate certificate, string url)
        {
            PrimaryError = error;
            Certificate = certificate;
            Url = url;
        }

        public SslErrorType PrimaryError { get; }

        public SslCertificate Certificate { get; }

        public string Url { get; }

        public override string ToString() => "primary error: " + (int)PrimaryError + " certificate: " + Certificate.X509Certificate.Certificate2.Subject + " on URL: " + Url;
    }
}
