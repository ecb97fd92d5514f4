// Stand-in for KeePassLib's ProtectedStringDictionary (see ../PwDatabase.cs): an entry's fields by name.
using System.Collections.Generic;

namespace KeePassLib.Security
{
    public class ProtectedStringDictionary : Dictionary<string, ProtectedString>
    {
        public void Set(string field, ProtectedString value)
        {
            this[field] = value;
        }

        public string ReadSafe(string field)
        {
            ProtectedString value;
            return TryGetValue(field, out value) ? value.ReadString() : string.Empty;
        }
    }
}
