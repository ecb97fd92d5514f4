/*
 * Tests the module's certificate cmdlets by running them through PowerShellHost.Run and checking
 * the files and objects they produce with the .NET X509 classes. Every test reads from one
 * certificate authority directory. It is built the first time Authority.Value is read and reused
 * for the rest of the run, so the tests share its files. Some tests also write into it: the first
 * test adds web2 files and the export test adds a web1 folder. The endpoint test instead serves
 * certificates from a local TLS listener and checks the CertificateValidationResult the cmdlet
 * returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BriroTor.Certificate;
using Xunit;

namespace BelveZa.Security.Tests
{
    public class CertificateTests
    {
        /// <summary>
        /// A CA with two intermediates and the device web1, issued by the second; made once for these tests.
        /// </summary>
        private static readonly Lazy<string> Authority = new Lazy<string>(() =>
        {
            // Lazy<T> in its default mode runs this factory once, even if two tests read Value at
            // the same time. The CA goes into a "ca" subfolder of a new temporary directory.
            string directory = Path.Combine(PowerShellHost.NewDirectory(), "ca");
            // IntermediateIndex is zero-based: index 1 is the second intermediate. Its file is
            // intermediate1.cer and its subject is "Test CA Intermediate 2", which the chain
            // assertion below expects.
            PowerShellHost.Run($"$ca = New-CACertAuthority -Directory '{directory}' -Name 'Test CA' -IntermediateCount 2; New-CADeviceCertificate -Authority $ca -DeviceName web1 -IntermediateIndex 1");
            return directory;
        });

        [Fact]
        public void CACertAuthorityIssuesDeviceCertificatesThroughTheChosenIntermediateAndIsLoadedAgain()
        {
            X509Certificate2Collection pfx = new X509Certificate2Collection();
            // The PFX has an empty password and holds the device certificate together with CA
            // certificates.
            pfx.Import(Path.Combine(Authority.Value, "web1.pfx"), string.Empty, X509KeyStorageFlags.DefaultKeySet);
            // Single throws unless exactly one certificate in the PFX carries a private key, which
            // is the device certificate.
            X509Certificate2 device = pfx.Single(i => i.HasPrivateKey);
            using (X509Chain chain = new X509Chain())
            {
                // CustomRootTrust trusts only root.cer, added below, so the chain builds without
                // installing the test root in any machine or user store.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                // With revocation checks off, Build's result depends only on signatures, dates and
                // trust.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.CustomTrustStore.Add(new X509Certificate2(Path.Combine(Authority.Value, "root.cer")));
                // The intermediates are taken from the PFX itself, so a true result also shows
                // that the PFX carries the path to the root.
                chain.ChainPolicy.ExtraStore.AddRange(pfx);
                Assert.True(chain.Build(device));
                // ChainElements run from the leaf up to the root, so web1 is followed by the
                // intermediate chosen at creation and then by the CA.
                Assert.Equal(new[] { "CN=web1", "CN=Test CA Intermediate 2", "CN=Test CA" }, chain.ChainElements.Select(i => i.Certificate.Subject));
            }
            Assert.Equal(new[] { "web1" }, new X509SubjectAlternativeNameExtension(device.Extensions["2.5.29.17"].RawData).EnumerateDnsNames());

            // Called with just the directory of an existing CA, the cmdlet is expected to load
            // that CA rather than make a new one. The matching root thumbprint is what proves
            // this. BaseObject unwraps the PSObject.
            var loaded = (Belveza.Security.Certificates.CACertificateAuthority)PowerShellHost.Run($"New-CACertAuthority -Directory '{Authority.Value}'").Single().BaseObject;
            Assert.Equal(new X509Certificate2(Path.Combine(Authority.Value, "root.cer")).Thumbprint, loaded.RootCertificate.Thumbprint);
            Assert.Equal(2, loaded.IntermediateCertificates.Count);
            Assert.Equal("Test CA", loaded.Name);

            // With no -Authority and no -IntermediateIndex, the cmdlet is expected to find the CA
            // in the current location and issue from the first intermediate. That intermediate has
            // the subject "Intermediate 1".
            PowerShellHost.Run($"Set-Location '{Authority.Value}'; New-CADeviceCertificate -DeviceName web2");
            Assert.Equal("CN=Test CA Intermediate 1", new X509Certificate2(Path.Combine(Authority.Value, "web2.cer")).Issuer);
        }

        [Fact]
        public void ExportPFXCertificatesWritesCertificateKeyAndChain()
        {
            string pfx = Path.Combine(Authority.Value, "web1.pfx");
            X509Certificate2 root = new X509Certificate2(Path.Combine(Authority.Value, "root.cer"));
            X509Certificate2 intermediate = new X509Certificate2(Path.Combine(Authority.Value, "intermediate1.cer"));
            // The root and intermediate are put into the current user's stores so that
            // Export-PFXCertificates -Chain can build the chain from them.
            using (X509Store rootStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            using (X509Store caStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser))
            {
                rootStore.Open(OpenFlags.ReadWrite);
                caStore.Open(OpenFlags.ReadWrite);
                rootStore.Add(root);
                caStore.Add(intermediate);
                try
                {
                    PowerShellHost.Run($"Export-PFXCertificates -PFXFileName '{pfx}' -Certificate -PrivateKey -Chain");
                }
                finally
                {
                    rootStore.Remove(root);
                    caStore.Remove(intermediate);
                }
            }

            // The export goes into a folder named after the PFX file without its extension, placed
            // beside it.
            string exported = Path.Combine(Authority.Value, "web1");
            Assert.True(X509Certificate2.CreateFromPemFile(Path.Combine(exported, "cert.cer"), Path.Combine(exported, "key.pem")).HasPrivateKey);
            // Chain files are numbered upward from the device: chain1 is its issuer,
            // intermediate1.cer, and chain2 is the root.
            Assert.Equal(intermediate.Thumbprint, new X509Certificate2(Path.Combine(exported, "chain1.cer")).Thumbprint);
            Assert.Equal(root.Thumbprint, new X509Certificate2(Path.Combine(exported, "chain2.cer")).Thumbprint);
            X509Certificate2Collection full = new X509Certificate2Collection();
            full.Import(Path.Combine(exported, "full.pfx"), string.Empty, X509KeyStorageFlags.DefaultKeySet);
            // Three certificates: the device, the intermediate and the root. Only the device
            // certificate carries the key.
            Assert.Equal(3, full.Count);
            Assert.Equal("CN=web1", full.Single(i => i.HasPrivateKey).Subject);
        }

        [Fact]
        public void GetCertificateValidUntilReadsPFXAndCERFilesAndWarnsOnAMissingOne()
        {
            // One script gives three outputs: the PFX date, the root date and the warning count.
            // The missing file adds nothing to the output. SilentlyContinue hides its warning, but
            // -WarningVariable still collects it.
            var results = PowerShellHost.Run($@"
                Get-CertificateValidUntil -FileName '{Authority.Value}/web1.pfx' -Password ''
                Get-CertificateValidUntil -FileName '{Authority.Value}/root.cer'
                Get-CertificateValidUntil -FileName '{Authority.Value}/missing.cer' -WarningVariable w -WarningAction SilentlyContinue
                $w.Count").Select(i => i.BaseObject).ToList();

            // Only the date part is compared. The device certificate lasts 730 days from creation
            // and the root 3650 days.
            Assert.Equal(DateTime.Now.AddDays(730).Date, ((DateTime)results[0]).Date);
            Assert.Equal(DateTime.Now.AddDays(3650).Date, ((DateTime)results[1]).Date);
            Assert.Equal(1, results[2]);
        }

        [Fact]
        public void JoinPFXCertificatesAddsTheFolderCertificatesOnceAndKeepsTheKey()
        {
            // A fresh directory with a copy of the PFX leaves the shared web1.pfx unchanged.
            string directory = PowerShellHost.NewDirectory();
            string pfx = Path.Combine(directory, "join.pfx");
            File.Copy(Path.Combine(Authority.Value, "web1.pfx"), pfx);
            Directory.CreateDirectory(Path.Combine(directory, "certs"));
            File.Copy(Path.Combine(Authority.Value, "root.cer"), Path.Combine(directory, "certs", "root.cer"));
            // The .crt extension checks that such files are picked up too. intermediate0.cer holds
            // "Intermediate 1", which web1's chain does not need.
            File.Copy(Path.Combine(Authority.Value, "intermediate0.cer"), Path.Combine(directory, "certs", "other.crt"));

            // The runspace's location is not changed to directory, so the relative "certs" must be
            // resolved beside the PFX file.
            PowerShellHost.Run($"Join-PFXCertificates -PFXFileName '{pfx}' -PFXPassword '' -CertificateDirectory certs");

            X509Certificate2Collection joined = new X509Certificate2Collection();
            joined.Import(pfx, string.Empty, X509KeyStorageFlags.DefaultKeySet);
            // The sorted subjects hold no duplicate. So root.cer ends up in the PFX only once, and
            // other.crt adds Intermediate 1.
            Assert.Equal(new[] { "CN=Test CA", "CN=Test CA Intermediate 1", "CN=Test CA Intermediate 2", "CN=web1" }, joined.Select(i => i.Subject).OrderBy(i => i));
            Assert.True(joined.Single(i => i.Subject == "CN=web1").HasPrivateKey);
            // Catching inside the script turns the exception into output (its type name) instead
            // of letting Invoke throw a wrapping exception.
            Assert.Equal("FileNotFoundException", PowerShellHost.Run($"try {{ Join-PFXCertificates -PFXFileName '{directory}/missing.pfx' -PFXPassword '' }} catch {{ $_.Exception.GetType().Name }}").Single().ToString());
        }

        [Fact]
        public void TestEndpointCertificateChecksTheServerCertificateAndReportsConnectionErrors()
        {
            // Assigned by each Serve call and reused at the end, after the last listener has
            // stopped.
            int port = 0;
            // Serves one TLS handshake with the given certificate on a free loopback port and
            // returns what Test-EndpointCertificate reports about it.
            CertificateValidationResult Serve(X509Certificate2 serverCertificate)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Task server = Task.Run(() =>
                {
                    // Only one connection is accepted, so the cmdlet must connect exactly once per
                    // call.
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (SslStream stream = new SslStream(client.GetStream()))
                    {
                        stream.AuthenticateAsServer(serverCertificate);
                    }
                });
                var served = (CertificateValidationResult)PowerShellHost.Run($"Test-EndpointCertificate -URL https://127.0.0.1:{port}").Single().BaseObject;
                // Wait rethrows any failure of the server task. The listener stops only after its
                // single connection is done.
                server.Wait();
                listener.Stop();
                return served;
            }

            X509Certificate2 web1 = new X509Certificate2(Path.Combine(Authority.Value, "web1.pfx"), string.Empty);
            var result = Serve(web1);
            // Nothing trusts web1's test root, so verification fails. The certificate is within
            // its dates, so DateFail is not set.
            Assert.Equal(CertificateValidationCode.VerificationFail, result.Code);
            Assert.Equal(web1.Thumbprint, new X509Certificate2(result.Certificate).Thumbprint);
            // 730 days, with a day either side for the time of day and rounding.
            Assert.InRange(result.ValidForNextNDays, 729, 731);

            using (RSA key = RSA.Create(2048))
            {
                // Valid from ten days ago until yesterday, so the certificate has already expired.
                var expired = Serve(new CertificateRequest("CN=expired", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-10), DateTimeOffset.Now.AddDays(-1)));
                Assert.Equal(CertificateValidationCode.VerificationFail | CertificateValidationCode.DateFail, expired.Code);
                // Code is a flag set. A bad certificate gives verification flags, not the Error
                // code used for connection failures.
                Assert.NotEqual(CertificateValidationCode.Error, expired.Code);
            }

            // Nothing listens on the last port any more, so the connection is refused. The cmdlet
            // returns Error and the SocketException rather than throwing.
            var refused = (CertificateValidationResult)PowerShellHost.Run($"Test-EndpointCertificate -URL https://127.0.0.1:{port} -UserName u -Password p -UseDefaultCredentials").Single().BaseObject;
            Assert.Equal(CertificateValidationCode.Error, refused.Code);
            Assert.IsType<SocketException>(refused.Exception);
        }
    }
}
