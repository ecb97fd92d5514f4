using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Belveza.Security
{
    public static class CertificateTools
    {
        /// <summary>
        /// The certificate of a PFX file that holds the private key, the key exportable.
        /// </summary>
        public static X509Certificate2 OpenPFX(string fileName, string password)
        {
            return new X509Certificate2(fileName, password, X509KeyStorageFlags.Exportable);
        }

        public static void ExportToPEM(X509Certificate2 certificate, string fileName)
        {
            WritePEM(DotNetUtilities.FromX509Certificate(certificate), fileName);
        }

        public static void ExportKeyToPEM(X509Certificate2 certificate, string fileName)
        {
            WritePEM(DotNetUtilities.GetRsaKeyPair(certificate.GetRSAPrivateKey()).Private, fileName);
        }

        /// <summary>
        /// The expiry date of a PFX file, or of a DER or PEM certificate file.
        /// </summary>
        public static DateTime GetValidUntil(string fileName, string password)
        {
            using (X509Certificate2 certificate = new X509Certificate2(fileName, password))
            {
                return certificate.NotAfter;
            }
        }

        private static void WritePEM(object value, string fileName)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                new PemWriter(writer).WriteObject(value);
            }
        }
    }
}
