// Stand-in for KeePassLib's PwEntry (see PwDatabase.cs).
using KeePassLib.Security;

namespace KeePassLib
{
    public class PwEntry
    {
        /// <summary>
        /// setTimes is ignored; KeePassLib would set the entry's times.
        /// </summary>
        public PwEntry(bool createNewUuid, bool setTimes)
        {
            Uuid = new PwUuid(createNewUuid);
        }

        public PwUuid Uuid { get; set; }

        public PwGroup ParentGroup { get; set; }

        public ProtectedStringDictionary Strings { get; } = new ProtectedStringDictionary();
    }
}
