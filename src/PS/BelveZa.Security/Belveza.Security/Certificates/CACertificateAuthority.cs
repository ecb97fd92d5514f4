using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Belveza.Security.Certificates
{
    /// <summary>
    /// An own certificate authority in a folder: a self-signed root CA, intermediate CAs signed by it and device
    /// certificates signed by an intermediate, each kept as name.pfx (key and chain) and name.cer.
    /// </summary>
    public class CACertificateAuthority
    {
        private const string RootFileName = "root";
        private const string IntermediateFileName = "intermediate";

        private readonly string password;

        /// <param name="password">The password of the PFX files; null gives none.</param>
        public CACertificateAuthority(string directory, string name, string password)
        {
            Directory = directory;
            Name = name;
            this.password = password ?? string.Empty;
        }

        public string Directory { get; private set; }

        public string Name { get; private set; }

        public X509Certificate2 RootCertificate { get; private set; }

        public List<X509Certificate2> IntermediateCertificates { get; } = new List<X509Certificate2>();

        /// <summary>
        /// Loads the CA that the folder holds, or, where it holds none or overwrite is set, creates a root CA
        /// and intermediateCount (null gives 1) intermediate CAs signed by it.
        /// </summary>
        public void Init(int? intermediateCount, bool overwrite)
        {
            IntermediateCertificates.Clear();
            if (!overwrite && File.Exists(FilePath(RootFileName, ".pfx")))
            {
                RootCertificate = CertificateTools.OpenPFX(FilePath(RootFileName, ".pfx"), password);
                for (int i = 0; File.Exists(FilePath(IntermediateFileName + i, ".pfx")); i++)
                {
                    IntermediateCertificates.Add(CertificateTools.OpenPFX(FilePath(IntermediateFileName + i, ".pfx"), password));
                }
            }
            else
            {
                System.IO.Directory.CreateDirectory(Directory);
                string rootName = string.IsNullOrEmpty(Name) ? new DirectoryInfo(Directory).Name : Name;
                RootCertificate = Create(RootFileName, rootName, true, 3650, password);
                for (int i = 0; i < (intermediateCount ?? 1); i++)
                {
                    IntermediateCertificates.Add(Create(IntermediateFileName + i, rootName + " Intermediate " + (i + 1), true, 1825, password, RootCertificate));
                }
            }
            Name = RootCertificate.GetNameInfo(X509NameType.SimpleName, false);
        }

        /// <summary>
        /// A server and client certificate for the device, signed by the intermediate CA at intermediateIndex
        /// (null gives the first; the root where there is none), saved as device.pfx with its chain and device.cer.
        /// An existing device certificate is returned as it is unless overwrite is set.
        /// </summary>
        /// <param name="password">The password of the device's PFX file; null gives the CA's.</param>
        /// <param name="validDays">How many days the certificate is valid; null gives 730.</param>
        public X509Certificate2 MakeDeviceCertificate(string deviceName, int? intermediateIndex, string password, int? validDays, bool overwrite)
        {
            string pfxPassword = password ?? this.password;
            if (!overwrite && File.Exists(FilePath(deviceName, ".pfx")))
                return CertificateTools.OpenPFX(FilePath(deviceName, ".pfx"), pfxPassword);
            List<X509Certificate2> issuers = new List<X509Certificate2>();
            if (IntermediateCertificates.Count > 0)
                issuers.Add(IntermediateCertificates[intermediateIndex ?? 0]);
            issuers.Add(RootCertificate);
            return Create(deviceName, deviceName, false, validDays ?? 730, pfxPassword, issuers.ToArray());
        }

        /// <param name="issuers">The issuer first, then the chain up to the root; none for a self-signed certificate.</param>
        private X509Certificate2 Create(string fileName, string commonName, bool authority, int validDays, string pfxPassword, params X509Certificate2[] issuers)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();
            X509Name subject = new X509Name(new List<DerObjectIdentifier> { X509Name.CN }, new List<string> { commonName });
            X509CertificateEntry[] chain = issuers.Select(i => new X509CertificateEntry(DotNetUtilities.FromX509Certificate(i))).ToArray();

            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            generator.SetIssuerDN(chain.Length == 0 ? subject : chain[0].Certificate.SubjectDN);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(validDays));
            generator.SetPublicKey(keys.Public);
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(keys.Public));
            if (chain.Length > 0)
                generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(chain[0].Certificate));
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(authority));
            if (authority)
            {
                generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            }
            else
            {
                generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth, KeyPurposeID.id_kp_clientAuth));
                generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, commonName)));
            }
            AsymmetricKeyParameter signingKey = issuers.Length == 0 ? keys.Private : DotNetUtilities.GetRsaKeyPair(issuers[0].GetRSAPrivateKey()).Private;
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signingKey, random));

            Pkcs12Store store = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            store.SetKeyEntry(commonName, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) }.Concat(chain).ToArray());
            using (FileStream stream = File.Create(FilePath(fileName, ".pfx")))
            {
                store.Save(stream, pfxPassword.ToCharArray(), random);
            }
            File.WriteAllBytes(FilePath(fileName, ".cer"), certificate.GetEncoded());
            return CertificateTools.OpenPFX(FilePath(fileName, ".pfx"), pfxPassword);
        }

        private string FilePath(string fileName, string extension)
        {
            return Path.Combine(Directory, fileName + extension);
        }
    }
}
