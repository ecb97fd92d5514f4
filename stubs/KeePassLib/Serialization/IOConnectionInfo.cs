// Stand-in for KeePassLib's IOConnectionInfo (see ../PwDatabase.cs): a local file only.
namespace KeePassLib.Serialization
{
    public class IOConnectionInfo
    {
        public string Path { get; set; }
    }
}
