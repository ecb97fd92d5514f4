// Stand-in for KeePassLib's CompositeKey (see ../PwDatabase.cs): the master key, made of password keys.
using System.Collections.Generic;

namespace KeePassLib.Keys
{
    public class CompositeKey
    {
        public List<KcpPassword> UserKeys { get; } = new List<KcpPassword>();

        public void AddUserKey(KcpPassword key)
        {
            UserKeys.Add(key);
        }
    }
}
