using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Belveza.Security.AccessControl;

namespace Belveza.Security
{
    /// <summary>
    /// Local users and file rights (Windows only).
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Well-known SID of the built-in Administrators group. A lookup by SID works whatever the
        /// localized group name is.
        /// </summary>
        private const string AdministratorsSid = "S-1-5-32-544";

        /// <summary>
        /// Creates the local user or updates the existing one (password and description where given); with asAdmin
        /// it is made a member of the local Administrators group.
        /// </summary>
        public static void SetUser(string userName, string password, string description, bool asAdmin)
        {
            // Machine context: only local accounts are created or found, never domain accounts.
            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName) ?? new UserPrincipal(context) { SamAccountName = userName })
            {
                // Null or empty password or description keeps the current value of an existing
                // user; a new user then gets none.
                if (!string.IsNullOrEmpty(password))
                    user.SetPassword(password);
                if (!string.IsNullOrEmpty(description))
                    user.Description = description;
                // Saved before the group step, because a new principal must exist before it can be
                // added as a member.
                user.Save();
                if (asAdmin)
                {
                    using (GroupPrincipal administrators = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, AdministratorsSid))
                    {
                        // The Contains check makes a repeated call leave the group unchanged.
                        if (!administrators.Members.Contains(user))
                        {
                            administrators.Members.Add(user);
                            administrators.Save();
                        }
                    }
                }
            }
        }

        public static List<AceEntry> GetAceEntries(string fileName, bool includeExplicit, bool includeInherited)
        {
            List<AceEntry> entries = new List<AceEntry>();
            // Rules are asked for as NTAccount names; the SID is then resolved from that name.
            foreach (FileSystemAccessRule rule in GetSecurity(fileName).GetAccessRules(includeExplicit, includeInherited, typeof(NTAccount)))
            {
                entries.Add(new AceEntry
                {
                    AccountName = rule.IdentityReference.Value,
                    Sid = rule.IdentityReference.Translate(typeof(SecurityIdentifier)).Value,
                    Rights = rule.FileSystemRights,
                    AccessType = rule.AccessControlType,
                    IsInherited = rule.IsInherited,
                    InheritanceFlags = rule.InheritanceFlags,
                    PropagationFlags = rule.PropagationFlags
                });
            }
            return entries;
        }

        /// <summary>
        /// Sets each entry as an explicit rule of the file or folder, by its SID where it has one, else by its account name.
        /// </summary>
        public static void SetAceEntries(string fileName, List<AceEntry> entries)
        {
            // All entries go into one security object, which is written once at the end.
            FileSystemSecurity security = GetSecurity(fileName);
            foreach (AceEntry entry in entries)
            {
                // A SID is preferred because it needs no name lookup; the account name is used
                // only when Sid is null or empty.
                IdentityReference identity = string.IsNullOrEmpty(entry.Sid) ? (IdentityReference)new NTAccount(entry.AccountName) : new SecurityIdentifier(entry.Sid);
                // SetAccessRule replaces the existing rules of the same identity and access type;
                // it does not add to them.
                security.SetAccessRule(new FileSystemAccessRule(identity, entry.Rights, entry.InheritanceFlags, entry.PropagationFlags, entry.AccessType));
            }
            SetSecurity(fileName, security);
        }

        public static void ChangeOwner(string fileName, string ownerName)
        {
            FileSystemSecurity security = GetSecurity(fileName);
            security.SetOwner(new NTAccount(ownerName));
            SetSecurity(fileName, security);
        }

        private static FileSystemSecurity GetSecurity(string fileName)
        {
            // A directory is checked first; a path that is neither a directory nor a file goes to
            // the file branch.
            if (Directory.Exists(fileName))
                return new DirectoryInfo(fileName).GetAccessControl();
            return new FileInfo(fileName).GetAccessControl();
        }

        private static void SetSecurity(string fileName, FileSystemSecurity security)
        {
            // Chooses by the runtime type that GetSecurity produced, so both must treat the path
            // the same way.
            if (security is DirectorySecurity)
                new DirectoryInfo(fileName).SetAccessControl((DirectorySecurity)security);
            else
                new FileInfo(fileName).SetAccessControl((FileSecurity)security);
        }
    }
}
