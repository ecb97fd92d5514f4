/*
 * Applies a list of access control entries to a file in one call.
 */
using System.Collections;
using System.Linq;
using System.Management.Automation;
using Belveza.Security;
using Belveza.Security.AccessControl;

namespace BriroTor.FileSystem
{
    [Cmdlet("Set", "FileRights")]
    public class SetFileRightsCmd : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string FileName { get; set; }

        [Parameter(Mandatory = true)]
        public ArrayList AceEntries { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // OfType keeps only elements that are AceEntry instances; any other element, including
            // null, is dropped without an error.
            Utils.SetAceEntries(FileName, AceEntries.OfType<AceEntry>().ToList());
        }
    }
}
