// Stand-in for KeePassLib's KcpPassword (see ../PwDatabase.cs).
namespace KeePassLib.Keys
{
    public class KcpPassword
    {
        public KcpPassword(string password)
        {
            Password = password;
        }

        public string Password { get; private set; }
    }
}
