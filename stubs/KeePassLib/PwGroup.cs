// Stand-in for KeePassLib's PwGroup (see PwDatabase.cs): one group, no subgroups.
using System.Collections.Generic;
using System.Linq;

namespace KeePassLib
{
    public class PwGroup
    {
        private readonly List<PwEntry> entries = new List<PwEntry>();

        public string Name { get; set; }

        /// <summary>
        /// The recursive flag is ignored here. In KeePassLib, true also gathers the entries of
        /// subgroups.
        /// </summary>
        public List<PwEntry> GetEntries(bool recursive)
        {
            return new List<PwEntry>(entries);
        }

        public void AddEntry(PwEntry entry, bool takeOwnership)
        {
            entries.Add(entry);
            if (takeOwnership)
                entry.ParentGroup = this;
        }

        public PwEntry FindEntry(PwUuid uuid, bool searchRecursive)
        {
            return entries.FirstOrDefault(entry => entry.Uuid.Equals(uuid));
        }
    }
}
