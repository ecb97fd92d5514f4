/*
 * Signs a file with a certificate from a PFX file by handing the parameters to
 * SignTool.SignWithCert.
 */
using System.Management.Automation;

namespace CalriZa.SignTool
{
    [Cmdlet("Sign", "File")]
    public class SignFileCmd : PSCmdlet
    {
        [Parameter(Mandatory = false, HelpMessage = "PFX file containing a certificate")]
        public string PFXFileName { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "PFX password")]
        public string PFXPassword { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Timestamp server URL")]
        public string TimestampServerURL { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "MSI input file")]
        public string InputFile { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // Omitted optional parameters are passed as null, and the last argument is always
            // false. The input file type is not checked here, whatever the help text says.
            Belveza.Security.SignTool.SignWithCert(InputFile, PFXFileName, PFXPassword, TimestampServerURL, false);
        }
    }
}
