/*
 * Lists the access control entries of one file as pipeline objects. The two skip switches are
 * negated into include flags for the lookup, and well-known entries are filtered out afterwards,
 * only when that switch is set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Belveza.Security;
using Belveza.Security.AccessControl;

namespace BriroTor.FileSystem
{
    [Cmdlet("Get", "FileRights")]
    [OutputType(typeof(AceEntry))]
    public class GetFileRightsCmd : PSCmdlet
    {
        [Parameter]
        public string FileName { get; set; }

        [Parameter]
        public SwitchParameter SkipInherited { get; set; }

        [Parameter]
        public SwitchParameter SkipExplicit { get; set; }

        [Parameter]
        public SwitchParameter SkipWellKnown { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // With neither skip switch present, both explicit and inherited entries are requested,
            // explicit flag first.
            List<AceEntry> entries = Utils.GetAceEntries(FileName, !SkipExplicit.ToBool(), !SkipInherited.ToBool());
            if (SkipWellKnown.ToBool())
                entries = entries.Where(i => !i.IsWellKnown).ToList();
            foreach (AceEntry entry in entries)
            {
                WriteObject(entry);
            }
        }
    }
}
