/*
 * Signs a copy of a built assembly with a new self-signed certificate through Sign-File and checks
 * the signature with osslsigncode. A wrong PFX password must make the cmdlet fail.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace BelveZa.Security.Tests
{
    public class SignFileTests
    {
        [Fact]
        public void SignFileSignsAPEFileWithThePFXCertificate()
        {
            // Six levels up from the test output folder lies the repository root. Its stubs folder
            // is put first on this process's PATH, so programs there are found ahead of others of
            // the same name. The change lasts for the rest of the test process.
            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            string directory = PowerShellHost.NewDirectory();
            string pfx = Path.Combine(directory, "signer.pfx");
            string pem = Path.Combine(directory, "signer.pem");
            string file = Path.Combine(directory, "x.dll");
            // Any PE file will do. A copy is signed so the built assembly itself stays unchanged.
            File.Copy(typeof(Belveza.Security.SignTool).Assembly.Location, file);
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=Test Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Starting a day early keeps the certificate valid at signing time.
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30)))
                {
                    File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "secret"));
                    // The certificate alone, as PEM, serves as the trust anchor for osslsigncode's
                    // verify, since it is self-signed.
                    File.WriteAllText(pem, certificate.ExportCertificatePem());
                }
            }

            PowerShellHost.Run($"Sign-File -InputFile '{file}' -PFXFileName '{pfx}' -PFXPassword secret");

            Assert.Contains("Subject: /CN=Test Signer", PowerShellHost.RunTool("osslsigncode", "verify", "-CAfile", pem, "-in", file));
            // ThrowsAny accepts both an exception thrown by Invoke and the
            // InvalidOperationException PowerShellHost raises for errors written to the error
            // stream.
            Exception error = Assert.ThrowsAny<Exception>(() => PowerShellHost.Run($"Sign-File -InputFile '{file}' -PFXFileName '{pfx}' -PFXPassword wrong"));
            Assert.Contains("Failed to parse PKCS#12", error.Message);
        }
    }
}
