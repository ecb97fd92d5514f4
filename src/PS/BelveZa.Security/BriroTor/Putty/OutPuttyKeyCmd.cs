/*
 * Creates a new 2048-bit RSA key pair on every call and converts it to a PuTTY private key result.
 * That result is saved to a file, saved into a directory, or written to the pipeline.
 */
using System.Management.Automation;
using System.Security.Cryptography;
using Belveza.Security;

namespace BriroTor.Putty
{
    [Cmdlet("Out", "PuttyKey")]
    [OutputType(typeof(PuttyKeyResult))]
    public class OutPuttyKeyCmd : PSCmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "Output PPK file name", ParameterSetName = "ByFileName")]
        public string FileName { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Output directory name", ParameterSetName = "ByDirectory")]
        public string Directory { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "Id of the private key file")]
        public string Id { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            PuttyKeyResult puttyKeyResult = PuttyKeyFileGenerator.RSAToPuttyPrivateKey(rsa, "imported-key", Id);
            // FileName is checked first. The object goes to the pipeline only when neither name is
            // set, and nothing is written when it is saved.
            if (!string.IsNullOrEmpty(FileName))
            {
                puttyKeyResult.Save(FileName);
            }
            else if (!string.IsNullOrEmpty(Directory))
            {
                puttyKeyResult.SaveToDir(Directory);
            }
            else
            {
                WriteObject(puttyKeyResult);
            }
        }
    }
}
