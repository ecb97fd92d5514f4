// Stand-in for KeePassLib's MemUtil (see ../PwDatabase.cs).
namespace KeePassLib.Utility
{
    public static class MemUtil
    {
        public static bool ArraysEqual(byte[] first, byte[] second)
        {
            if (first.Length != second.Length)
                return false;
            int difference = 0;
            for (int i = 0; i < first.Length; i++)
            {
                difference |= first[i] ^ second[i];
            }
            return difference == 0;
        }
    }
}
