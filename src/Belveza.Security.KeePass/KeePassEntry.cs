/*
 * A serializable record of one database entry, whose UUID ties it back to the stored entry and
 * whose text form is its user name.
 */
using System;
using KeePassLib;
namespace Belveza.Security.KeePass
{
    [Serializable]
    public class KeePassEntry
    {
        public string Group { get; set; }
        public string Title { get; set; }
        public string UserName { get; set; }
        public string Password { get; set;}
        public string Notes { get; set; }
        public string URL { get; set;}
        public PwUuid UUID { get; set; }

        public override string ToString()
        {
            return UserName;
        }
    }
}
