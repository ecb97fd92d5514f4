using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Belveza.Security.Certificates
{
    public static class CertificateJoiner
    {
        /// <summary>
        /// Adds the certificate files (DER or PEM) to the PFX file, keeping its key and certificates (each once), with the same password.
        /// </summary>
        public static void JoinCertificates(string pfxFileName, string[] certificateFiles, string password)
        {
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            certificates.Import(pfxFileName, password, X509KeyStorageFlags.Exportable);
            foreach (string certificateFile in certificateFiles)
            {
                X509Certificate2 certificate = new X509Certificate2(certificateFile);
                if (!certificates.Contains(certificate))
                    certificates.Add(certificate);
            }
            File.WriteAllBytes(pfxFileName, certificates.Export(X509ContentType.Pkcs12, password));
        }
    }
}
