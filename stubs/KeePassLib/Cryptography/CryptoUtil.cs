// Stand-in for KeePassLib's file encryption (see ../PwDatabase.cs), in its own format:
// salt (16) | IV (16) | AES-256-CBC ciphertext | HMAC-SHA256 of IV and ciphertext,
// both keys derived from the master password with PBKDF2 (HMAC-SHA1).
using System;
using System.Linq;
using System.Security.Cryptography;
using KeePassLib.Utility;

namespace KeePassLib.Cryptography
{
    public static class CryptoUtil
    {
        private const int SaltLength = 16;
        private const int MacLength = 32;
        private const int Iterations = 100000;

        public static byte[] Encrypt(byte[] data, string password)
        {
            byte[] salt = new byte[SaltLength];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = DeriveKeys(password, salt, out byte[] macKey);
                aes.GenerateIV();
                byte[] cipherText;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    cipherText = encryptor.TransformFinalBlock(data, 0, data.Length);
                }
                byte[] body = aes.IV.Concat(cipherText).ToArray();
                return salt.Concat(body).Concat(Mac(macKey, body)).ToArray();
            }
        }

        public static byte[] Decrypt(byte[] file, string password)
        {
            byte[] salt = file.Take(SaltLength).ToArray();
            byte[] body = file.Skip(SaltLength).Take(file.Length - SaltLength - MacLength).ToArray();
            using (Aes aes = Aes.Create())
            {
                aes.Key = DeriveKeys(password, salt, out byte[] macKey);
                if (file.Length < SaltLength + MacLength + 32 || !MemUtil.ArraysEqual(Mac(macKey, body), file.Skip(file.Length - MacLength).ToArray()))
                    throw new CryptographicException("The master key is invalid or the file is damaged.");
                aes.IV = body.Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(body, 16, body.Length - 16);
                }
            }
        }

        private static byte[] DeriveKeys(string password, byte[] salt, out byte[] macKey)
        {
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations))
            {
                byte[] aesKey = pbkdf2.GetBytes(32);
                macKey = pbkdf2.GetBytes(32);
                return aesKey;
            }
        }

        private static byte[] Mac(byte[] macKey, byte[] body)
        {
            using (HMACSHA256 hmac = new HMACSHA256(macKey))
            {
                return hmac.ComputeHash(body);
            }
        }
    }
}
