/*
 * Test-EndpointCertificate fetches the certificate presented at a URL through CertificateExporter,
 * checks its chain and validity dates, and writes one CertificateValidationResult for each record.
 * Failure codes are OR-combined, so a single result can report a failed verification and a date
 * failure together. A result whose code is Error alone means no certificate came back, and in that
 * case the exporter's ConnectionException is attached instead of a certificate.
 */
using Belveza.Security;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Management.Automation;

namespace BriroTor.Certificate
{
    /// <summary>
    /// Values are distinct bits that ProcessRecord combines with |, and OK is zero, so IsValid
    /// holds only when no bit was set.
    /// </summary>
    public enum CertificateValidationCode
    {
        OK = 0,
        VerificationFail = 0x01,
        DateFail = 0x02,
        Error = 0x04
    }

    public class CertificateValidationResult
    {
        public CertificateValidationCode Code { get; set; }
        public X509Certificate Certificate { get; set; }
        /// <summary>
        /// Rounded up to whole days, and left at 0 when no certificate was read or it has already
        /// expired.
        /// </summary>
        public int ValidForNextNDays { get; set; }
        public Exception Exception { get; set; }
        public bool IsValid
        {
            get { return Code == CertificateValidationCode.OK; }
        }
    }

    [Cmdlet(VerbsDiagnostic.Test, "EndpointCertificate")]
    [OutputType(typeof(CertificateValidationResult))]
    public class TestEndpointCertificateCmd : PSCmdlet
    {
        [Parameter(Mandatory = false, HelpMessage = "LDAP or HTTP URL")]
        public string URL { get; set; }
        [Parameter(Mandatory = false)]
        public string UserName { get; set; }
        [Parameter(Mandatory = false)]
        public string Password { get; set; }
        [Parameter(Mandatory = false)]
        public SwitchParameter UseDefaultCredentials { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            CertificateExporter exporter = new CertificateExporter(URL, UserName, Password, UseDefaultCredentials.ToBool());
            X509Certificate2 cert = exporter.GetCertificate(false);
            // Stays Error only if the exporter returned no certificate; otherwise it is replaced
            // by OK plus any failure bits.
            CertificateValidationCode result = CertificateValidationCode.Error;

            CertificateValidationResult retResult = new CertificateValidationResult();

            if (cert != null)
            {
                result = CertificateValidationCode.OK;

                if (!cert.Verify())
                    result |= CertificateValidationCode.VerificationFail;

                // One timestamp is taken so that both date checks and the day count use the same
                // instant.
                DateTime dtNow = DateTime.Now;
                if (dtNow < cert.NotBefore)
                    result |= CertificateValidationCode.DateFail;

                // Both the not-yet-valid and the expired cases set the same DateFail bit, so the
                // code alone cannot tell them apart.
                if (cert.NotAfter <= dtNow)
                    result |= CertificateValidationCode.DateFail;
                else
                {
                    // Example: 2.1 days remaining gives Math.Ceiling(2.1) = 3, so any part of a
                    // day counts as a full day.
                    retResult.ValidForNextNDays = (int)Math.Ceiling((cert.NotAfter - dtNow).TotalDays);
                }
                retResult.Certificate = cert;
            }
            else
            {
                retResult.Exception = exporter.ConnectionException;
            }

            retResult.Code = result;
            WriteObject(retResult);
        }
    }

}
