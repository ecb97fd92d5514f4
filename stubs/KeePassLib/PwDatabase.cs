// Stand-in for KeePassLib (KeePass's library), which no registry serves for .NET Core.
// It holds only what Belveza.Security.KeePass calls. Its files are its own format, not KeePass's (.kdbx):
// the entries encrypted with a key derived from the master password (see KeePassLib.Cryptography.CryptoUtil).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using KeePassLib.Cryptography;
using KeePassLib.Keys;
using KeePassLib.Security;
using KeePassLib.Serialization;

namespace KeePassLib
{
    public class PwDatabase
    {
        private IOConnectionInfo ioConnection;
        private CompositeKey masterKey;

        public PwGroup RootGroup { get; private set; }

        public MemoryProtectionConfig MemoryProtection { get; } = new MemoryProtectionConfig();

        public void New(IOConnectionInfo ioConnection, CompositeKey masterKey)
        {
            this.ioConnection = ioConnection;
            this.masterKey = masterKey;
            RootGroup = new PwGroup { Name = Path.GetFileNameWithoutExtension(ioConnection.Path) };
        }

        /// <summary>
        /// The statusLogger argument is ignored here, whereas KeePassLib's Open reports its
        /// progress to that logger.
        /// </summary>
        public void Open(IOConnectionInfo ioConnection, CompositeKey masterKey, object statusLogger)
        {
            byte[] data = CryptoUtil.Decrypt(File.ReadAllBytes(ioConnection.Path), Password(masterKey));
            New(ioConnection, masterKey);
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                RootGroup.Name = reader.ReadString();
                for (int entryCount = reader.ReadInt32(); entryCount > 0; entryCount--)
                {
                    PwEntry entry = new PwEntry(false, false) { Uuid = new PwUuid(reader.ReadBytes(16)) };
                    for (int stringCount = reader.ReadInt32(); stringCount > 0; stringCount--)
                    {
                        entry.Strings.Set(reader.ReadString(), new ProtectedString(false, reader.ReadString()));
                    }
                    RootGroup.AddEntry(entry, true);
                }
            }
        }

        /// <summary>
        /// statusLogger is ignored here as well.
        /// </summary>
        public void Save(object statusLogger)
        {
            MemoryStream data = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(data, Encoding.UTF8))
            {
                List<PwEntry> entries = RootGroup.GetEntries(true);
                writer.Write(RootGroup.Name);
                writer.Write(entries.Count);
                foreach (PwEntry entry in entries)
                {
                    writer.Write(entry.Uuid.UuidBytes);
                    writer.Write(entry.Strings.Count);
                    foreach (var item in entry.Strings)
                    {
                        writer.Write(item.Key);
                        writer.Write(item.Value.ReadString());
                    }
                }
            }
            File.WriteAllBytes(ioConnection.Path, CryptoUtil.Encrypt(data.ToArray(), Password(masterKey)));
        }

        public void Close()
        {
            RootGroup = null;
            masterKey = null;
            ioConnection = null;
        }

        /// <summary>
        /// The user keys' passwords are simply joined into one string, unlike KeePassLib, which
        /// combines a hash of each user key's data.
        /// </summary>
        private static string Password(CompositeKey masterKey)
        {
            return string.Concat(masterKey.UserKeys.Select(key => key.Password));
        }
    }
}
