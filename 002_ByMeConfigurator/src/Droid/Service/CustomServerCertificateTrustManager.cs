/*
 * Lets Java TLS code judge a server chain by converting its first certificate to a .NET
 * X509Certificate2 from its encoded bytes and passing it to CertificateManager, with the
 * application as certificate provider. Client certificates are always refused. The gateway
 * connection's custom validation also calls IsTrusted, so both paths share one decision. Any
 * exception from the verifier becomes false plus a warning in the log.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Android.Content;
using Android.Net.Http;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Service;
using Java.Security.Cert;
using Javax.Net.Ssl;

namespace ByMeConfigurator.Droid.Service
{
    /// <summary>
    /// Trusts a server whose certificate chains to the system roots or to the bundled gateway CA
    /// (CertificateManager).
    /// </summary>
    public class CustomServerCertificateTrustManager : Java.Lang.Object, IX509TrustManager
    {
        private readonly Context context;

        public CustomServerCertificateTrustManager(Context context)
        {
            this.context = context;
        }

        public void CheckClientTrusted(Java.Security.Cert.X509Certificate[] chain, string authType)
        {
            throw new CertificateException("Client certificates are not accepted");
        }

        public void CheckServerTrusted(Java.Security.Cert.X509Certificate[] chain, string authType)
        {
            // The leaf certificate, chain[0], is the one verified; throwing is how an
            // IX509TrustManager refuses a chain.
            if (!IsTrusted(X509CertificateLoader.LoadCertificate(chain[0].GetEncoded()), ByMeApplication.GetInstance(context)))
            {
                throw new CertificateException("Server certificate not trusted");
            }
        }

        public Java.Security.Cert.X509Certificate[] GetAcceptedIssuers()
        {
            return new Java.Security.Cert.X509Certificate[0];
        }

        /// <summary>
        /// Re-encodes Android's SslCertificate as DER bytes and loads them into a .NET certificate
        /// that IsTrusted accepts.
        /// </summary>
        public static X509Certificate2 ConvertFromSslCertificate(SslCertificate certificate)
        {
            return X509CertificateLoader.LoadCertificate(certificate.X509Certificate.GetEncoded());
        }

        /// <summary>
        /// CertificateManager throws on an untrusted chain; here that is a plain false.
        /// </summary>
        internal static bool IsTrusted(X509Certificate2 certificate, ICertificateProvider certificateProvider)
        {
            try
            {
                return CertificateManager.VerifyCertificate(certificate, certificateProvider);
            }
            catch (Exception e)
            {
                PCLLogger.Warn("Certificate refused: " + e.Message);
                return false;
            }
        }
    }
}
