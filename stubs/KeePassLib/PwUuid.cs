// Stand-in for KeePassLib's PwUuid (see PwDatabase.cs): 16 bytes, compared by value.
using System;
using KeePassLib.Utility;

namespace KeePassLib
{
    public class PwUuid
    {
        public PwUuid(bool createNew)
        {
            UuidBytes = createNew ? Guid.NewGuid().ToByteArray() : new byte[16];
        }

        /// <summary>
        /// No length check here, unlike KeePassLib's PwUuid, which rejects arrays that are not 16
        /// bytes long.
        /// </summary>
        public PwUuid(byte[] uuidBytes)
        {
            UuidBytes = uuidBytes;
        }

        public byte[] UuidBytes { get; private set; }

        public override bool Equals(object obj)
        {
            PwUuid other = obj as PwUuid;
            return other != null && MemUtil.ArraysEqual(UuidBytes, other.UuidBytes);
        }

        public override int GetHashCode()
        {
            return BitConverter.ToInt32(UuidBytes, 0);
        }

        public override string ToString()
        {
            return BitConverter.ToString(UuidBytes).Replace("-", string.Empty);
        }
    }
}
