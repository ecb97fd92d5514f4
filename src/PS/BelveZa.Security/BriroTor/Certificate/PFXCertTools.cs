/*
 * These cmdlets work on PFX and certificate files and leave the cryptographic work to
 * CertificateTools, CertificateJoiner and CACertificateAuthority. Export-PFXCertificates opens a
 * PFX and writes the selected parts as PEM into a folder named after the file. It can also rebuild
 * a full PFX with the chain through BouncyCastle and then hand that PFX to the Java keytool to
 * create a key store. Get-CertificateValidUntil reports a file's expiry date. Join-PFXCertificates
 * gathers certificate files from a list and a directory and passes them with the PFX to
 * CertificateJoiner. The two New-CA cmdlets create an authority and issue a device certificate
 * from it.
 */
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Belveza.Security;
using Belveza.Security.Certificates;
using BriroTor.Jvm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Diagnostics;

namespace BriroTor.Certificate
{
    [Cmdlet(VerbsData.Export, "PFXCertificates")]
    public class ExportPFXCertificatesCmd : PSCmdlet
    {
        [Parameter(Mandatory = false, HelpMessage = "Name of the PFX file")]
        public string PFXFileName { get; set; }
        [Parameter(Mandatory = false, HelpMessage = "Password of the PFX file")]
        public string Password { get; set; }
        [Parameter(Mandatory = false, HelpMessage = "Export private key file")]
        public SwitchParameter PrivateKey { get; set; }
        [Parameter(Mandatory = false, HelpMessage = "Export certificate file")]
        public SwitchParameter Certificate { get; set; }
        [Parameter(Mandatory = false, HelpMessage = "Export the certificate chain")]
        public SwitchParameter Chain { get; set; }
        [Parameter(Mandatory = false, HelpMessage = "Java key store")]
        public string KeyStore { get; set; }
        [Parameter(Mandatory = false, HelpMessage = "Java key store password")]
        public string KeyStorePass { get; set; }
        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            X509Certificate2 cert = CertificateTools.OpenPFX(PFXFileName, Password);
            // Example: C:\certs\site.pfx gives the folder C:\certs\site, which holds cert.cer,
            // key.pem, the chain files and full.pfx.
            string destinationDir = Path.Combine(Path.GetDirectoryName(PFXFileName), Path.GetFileNameWithoutExtension(PFXFileName));
            string filePath = Path.Combine(destinationDir, "cert.cer");
            string pkeyPath = Path.Combine(destinationDir, "key.pem");
            // The simple name becomes the alias of the key entry in full.pfx.
            string name = cert.GetNameInfo(X509NameType.SimpleName, false);
            List<string> certFiles = new List<string>();

            // Created before any export because every output file is written inside this folder.
            if (!Directory.Exists(destinationDir))
                Directory.CreateDirectory(destinationDir);

            if (Certificate.ToBool())
            {
                CertificateTools.ExportToPEM(cert, filePath);
            }
            if (PrivateKey.ToBool())
            {
                CertificateTools.ExportKeyToPEM(cert, pkeyPath);
            }
            if (Chain.ToBool())
            {
                // The chain is built from the loaded certificate toward its root, and online
                // revocation checking may contact the network while building it.
                X509Chain chain = new X509Chain();
                List<X509CertificateEntry> chainEntries = new List<X509CertificateEntry>();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.Build(cert);

                // Element 0 is the loaded certificate itself and is not written again, so the
                // issuers become chain1.cer, chain2.cer and so on.
                int i = 0;
                foreach (X509ChainElement chainElement in chain.ChainElements)
                {
                    if (i != 0)
                    {
                        filePath = Path.Combine(destinationDir, "chain" + i + ".cer");
                        CertificateTools.ExportToPEM(chainElement.Certificate, filePath);
                    }
                    i++;

                    // For element 0, filePath still holds the cert.cer path set earlier, so that
                    // entry refers to the leaf file.
                    certFiles.Add(filePath);
                    // Entries are converted to BouncyCastle form in chain order, leaf first, and
                    // that order becomes the key entry's chain.
                    chainEntries.Add(new X509CertificateEntry(DotNetUtilities.FromX509Certificate(chainElement.Certificate)));
                }
                string outfile = Path.Combine(destinationDir, "full.pfx");

                Pkcs12StoreBuilder storeBuilder = new Pkcs12StoreBuilder();
                storeBuilder.SetUseDerEncoding(true);
                Pkcs12Store store = storeBuilder.Build();

                // Only an RSA private key is read here, so the rebuilt store carries an RSA key
                // pair.
                var keyPair = DotNetUtilities.GetRsaKeyPair(cert.GetRSAPrivateKey());
                store.SetKeyEntry(name, new AsymmetricKeyEntry(keyPair.Private), chainEntries.ToArray());

                using (var fout = new FileStream(outfile, FileMode.Create, FileAccess.Write))
                {
                    // The store is protected with the source PFX password, or with an empty
                    // password when none was given.
                    store.Save(fout, (Password ?? string.Empty).ToCharArray(), new SecureRandom());
                }
                // The cmdlet's own file name is switched to full.pfx, so a keytool import below
                // reads the rebuilt file with its chain and not the original.
                PFXFileName = outfile;
            }

            if (!string.IsNullOrEmpty(KeyStore))
            {
                // A relative key store path is placed inside the export folder, not the current
                // directory.
                if (!Path.IsPathRooted(KeyStore))
                    KeyStore = Path.Combine(destinationDir, KeyStore);

                // When no keytool path is found, the key store step is skipped with no message.
                string keytoolPath = ELOPasswordGeneratorStub.GetJavaKeyToolPath();
                if (!string.IsNullOrEmpty(keytoolPath))
                {
                    // The store password falls back to the PFX password and is used for both the
                    // store and the key.
                    if (string.IsNullOrEmpty(KeyStorePass))
                        KeyStorePass = Password;

                    // convertParams carries the real passwords for the process, while loggedParams
                    // is the same text with the passwords masked, for verbose output only.
                    string convertParams = $"-importkeystore -deststorepass {QuoteArgument(KeyStorePass)} -destkeypass {QuoteArgument(KeyStorePass)} -destkeystore {QuoteArgument(KeyStore)} -srckeystore {QuoteArgument(PFXFileName)} -srcstoretype PKCS12 -srcstorepass {QuoteArgument(Password)}";
                    string loggedParams = $"-importkeystore -deststorepass **** -destkeypass **** -destkeystore {QuoteArgument(KeyStore)} -srckeystore {QuoteArgument(PFXFileName)} -srcstoretype PKCS12 -srcstorepass ****";
                    WriteVerbose("Key-Tool: " + keytoolPath);
                    WriteVerbose("Key-Tool-PKCS-Convert: " + loggedParams);

                    // keytool runs directly without a shell and with no visible window, and its
                    // output is not redirected.
                    ProcessStartInfo processInfo = new ProcessStartInfo
                    {
                        FileName = keytoolPath,
                        Arguments = convertParams,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (Process process = Process.Start(processInfo))
                    {
                        // Blocks until keytool exits, and the exit code is only written to verbose
                        // output.
                        process.WaitForExit();
                        WriteVerbose("Key-Tool-EC: " + process.ExitCode);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps a value in double quotes so that the standard Windows argument parser reads it
        /// back unchanged. Null or empty becomes "". Examples: a"b becomes "a\"b", and C:\dir\
        /// becomes "C:\dir\\" so that the trailing backslash does not escape the closing quote.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "\"\"";

            StringBuilder quoted = new StringBuilder("\"");
            // Counts the run of backslashes that has not been written yet, because how many to
            // emit depends on the next character.
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Doubling the run and adding one makes each backslash literal and escapes the
                    // quote.
                    quoted.Append('\\', backslashes * 2 + 1);
                    quoted.Append('"');
                }
                else
                {
                    // Backslashes before any other character are literal and are written
                    // unchanged.
                    quoted.Append('\\', backslashes);
                    quoted.Append(c);
                }
                backslashes = 0;
            }
            // A trailing run is doubled so that it is not read as escaping the closing quote.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }

    [Cmdlet(VerbsCommon.Get, "CertificateValidUntil")]
    public class GetCertificateValidUntilCmd : PSCmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "Name of the PFX or CER file")]
        public string FileName { get; set; }
        [Parameter(Mandatory = false, HelpMessage = "PFX file password")]
        public string Password { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            // A missing file produces a warning and no output object rather than an error.
            if (File.Exists(FileName))
            {
                DateTime expDate = CertificateTools.GetValidUntil(FileName, Password);
                WriteObject(expDate);
            }
            else
            {
                WriteWarning("Cannot file certificate file " + FileName);
            }

        }
    }

    [Cmdlet(VerbsCommon.Join, "PFXCertificates")]
    public class JoinPFXCertificatesCmd : PSCmdlet
    {
        [Parameter]
        public string PFXFileName { get; set; }

        [Parameter]
        public string PFXPassword { get; set; }

        [Parameter]
        public string[] CertificateFiles { get; set; }

        [Parameter]
        public string CertificateDirectory { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            var convertedCertificateFiles = new List<string>();

            // Explizit angegebene Zertifikatsdateien übernehmen
            if (CertificateFiles != null)
            {
                // Explicit files come first and are kept exactly as given, including relative
                // paths.
                convertedCertificateFiles.AddRange(CertificateFiles);
            }

            if (File.Exists(PFXFileName))
            {
                if (!string.IsNullOrEmpty(CertificateDirectory))
                {
                    // Wenn der Pfad nicht absolut ist, kombinieren mit dem PFX-Dateipfad
                    if (!Path.IsPathRooted(CertificateDirectory))
                    {
                        // A relative directory is resolved against the folder of the PFX, not the
                        // current location.
                        CertificateDirectory = Path.Combine(Path.GetDirectoryName(PFXFileName), CertificateDirectory);
                    }

                    // Prüfen, ob das Verzeichnis existiert
                    if (Directory.Exists(CertificateDirectory))
                    {
                        // Alle CER-Dateien aus dem Verzeichnis einlesen
                        foreach (var file in Directory.GetFiles(CertificateDirectory))
                        {
                            // The extension check is case-insensitive, so .CER and .Pem are
                            // included too.
                            string extension = Path.GetExtension(file).ToLowerInvariant();
                            if (extension == ".cer" || extension == ".crt" || extension == ".pem")
                            {
                                // Sicherstellen, dass die Datei nicht doppelt hinzugefügt wird
                                if (!convertedCertificateFiles.Contains(file))
                                {
                                    convertedCertificateFiles.Add(file);
                                }
                            }
                        }
                    }
                }

                // Methode zum Verbinden des Zertifikats mit der PFX-Datei aufrufen
                CertificateJoiner.JoinCertificates(PFXFileName, convertedCertificateFiles.ToArray(), PFXPassword);
            }
            else
            {
                // Thrown whenever the PFX is missing, even when certificate files were supplied.
                throw new FileNotFoundException("The specified PFX file does not exist.", PFXFileName);
            }
        }
    }

    [Cmdlet(VerbsCommon.New, "CACertAuthority")]
    [OutputType(typeof(CACertificateAuthority))]
    public class NewCACertAuthorityCmd : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Directory { get; set; }
        [Parameter(Mandatory = false)]
        public int? IntermediateCount { get; set; }
        [Parameter(Mandatory = false)]
        public string Name { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            // The authority object is written to the pipeline so that it can be passed as the
            // Authority parameter of New-CADeviceCertificate.
            CACertificateAuthority authority = new CACertificateAuthority(Directory, Name, null);
            authority.Init(IntermediateCount, false);
            WriteObject(authority);
        }

    }

    [Cmdlet(VerbsCommon.New, "CADeviceCertificate")]
    public class NewCADeviceCertificateCmd : PSCmdlet
    {
        [Parameter(Mandatory = false)]
        public string DeviceName { get; set; }
        [Parameter(Mandatory = false)]
        public CACertificateAuthority Authority { get; set; }
        [Parameter(Mandatory = false)]
        public int? IntermediateIndex { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            // An empty device name falls back to the machine name.
            if (string.IsNullOrEmpty(DeviceName))
                DeviceName = Environment.MachineName;
            if (Authority == null)
            {
                // Without an authority, one is created at the current PowerShell file system
                // location, which may differ from the process working directory.
                Authority = new CACertificateAuthority(SessionState.Path.CurrentFileSystemLocation.Path, null, null);
                Authority.Init(null, false);
            }

            // The certificate is made by the authority, and nothing is written to the pipeline.
            Authority.MakeDeviceCertificate(DeviceName, IntermediateIndex, null, null, false);
        }
    }


}
