using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Belveza.Security
{
    /// <summary>
    /// Reads the TLS certificate of an https:// or ldaps:// endpoint, whatever its trust.
    /// </summary>
    public class CertificateExporter
    {
        public CertificateExporter(string url, string userName, string password, bool useDefaultCredentials)
        {
            Url = url;
            UserName = userName;
            Password = password;
            UseDefaultCredentials = useDefaultCredentials;
        }

        public string Url { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public bool UseDefaultCredentials { get; private set; }

        public Exception ConnectionException { get; private set; }

        /// <summary>
        /// The server's certificate; on a connection error null, with the error in ConnectionException, or thrown where throwOnError.
        /// </summary>
        public X509Certificate2 GetCertificate(bool throwOnError)
        {
            try
            {
                Uri uri = new Uri(Url);
                int port = uri.IsDefaultPort ? (uri.Scheme == Uri.UriSchemeHttps ? 443 : 636) : uri.Port;
                using (TcpClient client = new TcpClient(uri.Host, port))
                using (SslStream stream = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
                {
                    stream.AuthenticateAsClient(uri.Host);
                    return new X509Certificate2(stream.RemoteCertificate);
                }
            }
            catch (Exception ex)
            {
                ConnectionException = ex;
                if (throwOnError)
                    throw;
                return null;
            }
        }
    }
}
