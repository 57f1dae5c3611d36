/*
 * Checks a server certificate against a root and an intermediate certificate supplied by an
 * ICertificateProvider. VerifyCertificate first adds both to the current user's Root and
 * CertificateAuthority stores so that chain building can find them. It then builds the chain with
 * revocation checking off and name mismatches ignored.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Common;
using Java.IO;

namespace ByMeConfigurator.Common.Service
{
    public class CertificateManager
    {
        public static bool VerifyCertificate(X509Certificate2 serverCert, ICertificateProvider certProvider)
        {
            PCLLogger.Debug("Start self signed certificate validation");
            
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certProvider.GetLocalRootCertificate()); // rc is our ca root cert
            }

            using (var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certProvider.GetLocalIntermediateCertificate());
            }

            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreInvalidName;
            bool isValid = chain.Build(serverCert);
            
            PCLLogger.Debug("Certificate " + serverCert.IssuerName.Name + " seems " + (isValid ? "valid!" : "INVALID!"));

            // On failure, each chain status is logged and an exception is thrown, so the method
            // either returns true or throws; it never returns false.
            if (!isValid)
            {
                foreach (var chainStatus in chain.ChainStatus)
                {
                    PCLLogger.Warn("Invalid chain: " + chainStatus.Status.ToString() + " " + chainStatus.StatusInformation);
                }
                throw new Exception ("Invalid certificate");
            }

            return isValid;
            
        }
    }  
}
