// Stand-in for KeePassLib's MemoryProtectionConfig (see PwDatabase.cs): which fields are marked protected.
namespace KeePassLib
{
    public class MemoryProtectionConfig
    {
        public bool ProtectTitle { get; set; }
        public bool ProtectUserName { get; set; }
        public bool ProtectPassword { get; set; } = true;
        public bool ProtectUrl { get; set; }
        public bool ProtectNotes { get; set; }
    }
}
