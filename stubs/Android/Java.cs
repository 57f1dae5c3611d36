// Stand-in for the Java.* / Javax.* bindings of Mono.Android: the objects, text, files, certificates and HTTPS connection the app uses, over the BCL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>
    /// Java and Javax types modelled over .NET. Object here holds no JNI handle: the constructor
    /// that takes one ignores it, and Dispose does nothing. Class.Name gives the .NET type name,
    /// not the Java one.
    /// </summary>
    public class Object : IDisposable
    {
        public Object() { }

        public Object(IntPtr handle, JniHandleOwnership transfer) { }

        public Class Class => new Class(GetType());

        public virtual void Dispose() { }

        public T[] ToArray<T>() => ((ArrayObject)this).Items.Cast<T>().ToArray();

        public static Object FromArray<T>(T[] items) => new ArrayObject { Items = items.Cast<object>().ToArray() };

        // A .NET value carried where Android keeps a Java object (adapter items, Bundle values).
        internal static Object Wrap(object value) => value as Object ?? (value is string s ? new String(s) : value == null ? null : new ValueObject { Value = value });

        public static implicit operator Object(string value) => value == null ? null : new String(value);

        public static explicit operator string(Object value) => value?.ToString();

        class ArrayObject : Object
        {
            public object[] Items;
        }

        class ValueObject : Object
        {
            public object Value;
            public override string ToString() => Value.ToString();
            public override bool Equals(object obj) => obj is ValueObject o && Equals(Value, o.Value);
            public override int GetHashCode() => Value.GetHashCode();
        }
    }

    public sealed class Class : Object
    {
        readonly Type type;
        internal Class(Type type) { this.type = type; }
        public string Name => type.FullName;
    }

    public interface ICharSequence : IEnumerable<char>, IDisposable
    {
        char CharAt(int index);
        int Length();
        string ToString();
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string value;
        public String(string value) { this.value = value ?? ""; }
        public char CharAt(int index) => value[index];
        public int Length() => value.Length;
        public override string ToString() => value;
        public override bool Equals(object obj) => obj is String s && s.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public IEnumerator<char> GetEnumerator() => value.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum CharacterType
    {
        Surrogate = 19,
        OtherSymbol = 28,
    }

    public static class Character
    {
        public const int Surrogate = 19;
        public const int OtherSymbol = 28;

        // Java's general category numbers, from .NET's Unicode categories.
        static readonly int[] JavaTypes = { 1, 2, 3, 4, 5, 6, 8, 7, 9, 10, 11, 12, 13, 14, 15, 16, 19, 18, 23, 20, 21, 22, 29, 30, 24, 25, 26, 27, 28, 0 };

        public static int GetType(char c) => JavaTypes[(int)char.GetUnicodeCategory(c)];
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string path;
        public File(string path) { this.path = path; }
        public string Name => System.IO.Path.GetFileName(path);
        public bool Exists() => System.IO.File.Exists(path) || Directory.Exists(path);
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        static Locale current = new Locale(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        public Locale(string language) { Language = language.ToLowerInvariant(); }

        public string Language { get; }

        public static Locale Default
        {
            get => current;
            set => current = value;
        }

        public override string ToString() => Language;
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Java.Security
{
    public class SecureRandom : Java.Lang.Object { }
}

namespace Java.Security.Cert
{
    public class CertificateException : Exception
    {
        public CertificateException(string message) : base(message) { }
    }

    public abstract class Certificate : Java.Lang.Object
    {
        public abstract byte[] GetEncoded();
    }

    public class X509Certificate : Certificate
    {
        internal X509Certificate(X509Certificate2 certificate) { Certificate2 = certificate; }
        internal X509Certificate2 Certificate2 { get; }
        public override byte[] GetEncoded() => Certificate2.RawData;
    }

    public sealed class CertificateFactory : Java.Lang.Object
    {
        CertificateFactory() { }

        public static CertificateFactory GetInstance(string type)
        {
            if (type != "X.509")
            {
                throw new CertificateException(type + " not found");
            }
            return new CertificateFactory();
        }

        // PEM or DER, as Android's X.509 factory reads.
        public Certificate GenerateCertificate(Stream inStream)
        {
            var memory = new MemoryStream();
            inStream.CopyTo(memory);
            var bytes = memory.ToArray();
            var text = Encoding.ASCII.GetString(bytes);
            try
            {
                return new X509Certificate(text.Contains("-----BEGIN CERTIFICATE-----")
                    ? X509Certificate2.CreateFromPem(text)
                    : X509CertificateLoader.LoadCertificate(bytes));
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new CertificateException(e.Message);
            }
        }
    }
}

namespace Java.Net
{
    public class URL : Java.Lang.Object
    {
        readonly Uri uri;
        public URL(string spec) { uri = new Uri(spec); }

        /// <summary>
        /// Any scheme but https gets an HTTP connection here, where Java picks a handler per
        /// scheme. A malformed spec throws UriFormatException in the constructor rather than
        /// MalformedURLException.
        /// </summary>
        public URLConnection OpenConnection() => uri.Scheme == "https" ? new Javax.Net.Ssl.HttpsURLConnection(uri) : new HttpURLConnection(uri);
    }

    public abstract class URLConnection : Java.Lang.Object
    {
        protected URLConnection(Uri uri) { Url = uri; }
        internal Uri Url { get; }
        internal readonly List<KeyValuePair<string, string>> RequestProperties = new List<KeyValuePair<string, string>>();
        public bool AllowUserInteraction { get; set; }
        public void AddRequestProperty(string key, string value) => RequestProperties.Add(new KeyValuePair<string, string>(key, value));
        public abstract void Connect();
        public abstract Stream InputStream { get; }
    }

    // One request over HttpClient; the HTTPS subclass checks the server through the installed trust managers.
    public class HttpURLConnection : URLConnection
    {
        HttpClient client;
        HttpResponseMessage response;

        internal HttpURLConnection(Uri uri) : base(uri) { }

        public bool InstanceFollowRedirects { get; set; } = true;
        /// <summary>
        /// Any string is accepted as the method, where Java's setter throws ProtocolException for
        /// one it does not know.
        /// </summary>
        public string RequestMethod { get; set; } = "GET";

        public override void Connect()
        {
            if (response != null)
            {
                return;
            }
            var handler = new HttpClientHandler { AllowAutoRedirect = InstanceFollowRedirects, UseCookies = false };
            ConfigureHandler(handler);
            client = new HttpClient(handler);
            var request = new HttpRequestMessage(new HttpMethod(RequestMethod), Url);
            foreach (var p in RequestProperties)
            {
                request.Headers.TryAddWithoutValidation(p.Key, p.Value);
            }
            try
            {
                response = client.Send(request);
            }
            catch (HttpRequestException e)
            {
                throw new IOException(e.Message, e);
            }
        }

        internal virtual void ConfigureHandler(HttpClientHandler handler) { }

        public int ResponseCode
        {
            get
            {
                Connect();
                return (int)response.StatusCode;
            }
        }

        public override Stream InputStream
        {
            get
            {
                Connect();
                if ((int)response.StatusCode >= 400)
                {
                    // Java throws FileNotFoundException for 404 and 410; this stub throws
                    // IOException for every code from 400.
                    throw new IOException("Server returned HTTP response code: " + (int)response.StatusCode + " for URL: " + Url);
                }
                return response.Content.ReadAsStream();
            }
        }

        public void Disconnect()
        {
            response?.Dispose();
            client?.Dispose();
        }
    }
}

namespace Javax.Net.Ssl
{
    public interface ITrustManager { }

    public interface IX509TrustManager : ITrustManager
    {
        void CheckClientTrusted(Java.Security.Cert.X509Certificate[] chain, string authType);
        void CheckServerTrusted(Java.Security.Cert.X509Certificate[] chain, string authType);
        Java.Security.Cert.X509Certificate[] GetAcceptedIssuers();
    }

    public interface IKeyManager { }

    public interface ISSLSession { }

    public interface IHostnameVerifier
    {
        bool Verify(string hostname, ISSLSession session);
    }

    public class SSLSocketFactory : Java.Lang.Object
    {
        internal SSLSocketFactory(SSLContext context) { Context = context; }
        internal SSLContext Context { get; }
    }

    public class SSLContext : Java.Lang.Object
    {
        static SSLContext defaultContext = new SSLContext();
        internal ITrustManager[] TrustManagers;

        SSLContext() { }

        /// <summary>
        /// The protocol name is ignored, where Java throws NoSuchAlgorithmException for an unknown
        /// one.
        /// </summary>
        public static SSLContext GetInstance(string protocol) => new SSLContext();

        public static SSLContext Default
        {
            get => defaultContext;
            set => defaultContext = value;
        }

        public void Init(IKeyManager[] km, ITrustManager[] tm, Java.Security.SecureRandom random)
        {
            // Key managers and the random source are dropped; only the trust managers are kept,
            // for HTTPS connections to read.
            TrustManagers = tm;
        }

        public SSLSocketFactory SocketFactory => new SSLSocketFactory(this);
    }

    public class HttpsURLConnection : Java.Net.HttpURLConnection
    {
        sealed class Session : ISSLSession { }

        internal HttpsURLConnection(Uri uri) : base(uri) { }

        public static SSLSocketFactory DefaultSSLSocketFactory { get; set; } = SSLContext.Default.SocketFactory;

        public IHostnameVerifier HostnameVerifier { get; set; }

        // Without trust managers the platform's roots decide; with them, the X509 trust manager decides the chain, and the hostname verifier the name.
        internal override void ConfigureHandler(HttpClientHandler handler)
        {
            var trustManagers = DefaultSSLSocketFactory.Context.TrustManagers;
            var verifier = HostnameVerifier;
            handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
            {
                // The verifier gets an empty session, so unlike on Android it cannot read the
                // peer's certificates.
                if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 && (verifier == null || !verifier.Verify(request.RequestUri.Host, new Session())))
                {
                    return false;
                }
                var x509 = trustManagers?.OfType<IX509TrustManager>().FirstOrDefault();
                if (x509 == null)
                {
                    return (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == 0;
                }
                var certificates = chain != null && chain.ChainElements.Count > 0
                    ? chain.ChainElements.Select(e => new Java.Security.Cert.X509Certificate(e.Certificate)).ToArray()
                    : new[] { new Java.Security.Cert.X509Certificate(certificate) };
                try
                {
                    // The auth type is always RSA here, whereas Java passes the key exchange
                    // algorithm of the negotiated cipher suite.
                    x509.CheckServerTrusted(certificates, "RSA");
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            };
        }
    }
}
