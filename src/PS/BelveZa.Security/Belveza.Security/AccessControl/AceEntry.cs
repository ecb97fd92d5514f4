using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Belveza.Security.AccessControl
{
    /// <summary>
    /// One access rule of a file or folder (Windows only).
    /// </summary>
    public class AceEntry
    {
        public string AccountName { get; set; }

        public string Sid { get; set; }

        public FileSystemRights Rights { get; set; }

        public AccessControlType AccessType { get; set; }

        public bool IsInherited { get; set; }

        public InheritanceFlags InheritanceFlags { get; set; }

        public PropagationFlags PropagationFlags { get; set; }

        /// <summary>
        /// Whether the SID is one of Windows' well-known SIDs.
        /// </summary>
        public bool IsWellKnown
        {
            get
            {
                if (string.IsNullOrEmpty(Sid))
                    return false;
                SecurityIdentifier sid = new SecurityIdentifier(Sid);
                return Enum.GetValues(typeof(WellKnownSidType)).Cast<WellKnownSidType>().Any(sid.IsWellKnown);
            }
        }
    }
}
