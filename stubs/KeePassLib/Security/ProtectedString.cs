// Stand-in for KeePassLib's ProtectedString (see ../PwDatabase.cs): the value is kept as it is.
namespace KeePassLib.Security
{
    public class ProtectedString
    {
        private readonly string value;

        public ProtectedString(bool enableProtection, string value)
        {
            this.value = value;
        }

        public string ReadString()
        {
            return value ?? string.Empty;
        }
    }
}
