/*
 * Changes the owner of a file to the named account.
 */
using System.Management.Automation;
using Belveza.Security;

namespace BriroTor.FileSystem
{
    [Cmdlet("Set", "FileOwner")]
    public class SetFileOwnerCmd : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string FileName { get; set; }

        [Parameter(Mandatory = true)]
        public string OwnerName { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // Runs before ChangeOwner so whatever it sets up on the current token is already in
            // place when the owner is written.
            TokenManipulator.AddACLChangePrivileges();
            Utils.ChangeOwner(FileName, OwnerName);
        }
    }
}
