/*
 * Declares access to a local root X.509 certificate and a local intermediate X.509 certificate.
 */
using System.Security.Cryptography.X509Certificates;

namespace ByMeConfigurator.Common.Service
{
    public interface ICertificateProvider
    {
        X509Certificate2 GetLocalRootCertificate();
        X509Certificate2 GetLocalIntermediateCertificate();
    }
}
