using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Belveza.Security
{
    /// <summary>
    /// Writes an RSA key as a PuTTY-User-Key-File-2 without encryption.
    /// </summary>
    public static class PuttyKeyFileGenerator
    {
        private const string Algorithm = "ssh-rsa";
        private const string Encryption = "none";

        public static PuttyKeyResult RSAToPuttyPrivateKey(RSACryptoServiceProvider rsa, string comment, string id)
        {
            RSAParameters key = rsa.ExportParameters(true);
            byte[] publicBlob = Blob(Encoding.ASCII.GetBytes(Algorithm), MpInt(key.Exponent), MpInt(key.Modulus));
            byte[] privateBlob = Blob(MpInt(key.D), MpInt(key.P), MpInt(key.Q), MpInt(key.InverseQ));
            byte[] macData = Blob(Encoding.ASCII.GetBytes(Algorithm), Encoding.ASCII.GetBytes(Encryption), Encoding.UTF8.GetBytes(comment), publicBlob, privateBlob);

            string mac;
            using (SHA1 sha1 = SHA1.Create())
            using (HMACSHA1 hmac = new HMACSHA1(sha1.ComputeHash(Encoding.ASCII.GetBytes("putty-private-key-file-mac-key"))))
            {
                mac = BitConverter.ToString(hmac.ComputeHash(macData)).Replace("-", string.Empty).ToLowerInvariant();
            }

            StringBuilder file = new StringBuilder();
            file.Append("PuTTY-User-Key-File-2: ").Append(Algorithm).Append('\n');
            file.Append("Encryption: ").Append(Encryption).Append('\n');
            file.Append("Comment: ").Append(comment).Append('\n');
            AppendLines(file, "Public-Lines: ", publicBlob);
            AppendLines(file, "Private-Lines: ", privateBlob);
            file.Append("Private-MAC: ").Append(mac).Append('\n');

            return new PuttyKeyResult
            {
                Id = id,
                PrivateKey = file.ToString(),
                PublicKey = Algorithm + " " + Convert.ToBase64String(publicBlob) + " " + comment
            };
        }

        private static void AppendLines(StringBuilder file, string header, byte[] blob)
        {
            string base64 = Convert.ToBase64String(blob);
            int lineCount = (base64.Length + 63) / 64;
            file.Append(header).Append(lineCount).Append('\n');
            for (int i = 0; i < lineCount; i++)
            {
                file.Append(base64.Substring(i * 64, Math.Min(64, base64.Length - i * 64))).Append('\n');
            }
        }

        /// <summary>
        /// The parts, each as an SSH string: its length (four bytes, big-endian), then its bytes.
        /// </summary>
        private static byte[] Blob(params byte[][] parts)
        {
            using (MemoryStream blob = new MemoryStream())
            {
                foreach (byte[] part in parts)
                {
                    blob.Write(new[] { (byte)(part.Length >> 24), (byte)(part.Length >> 16), (byte)(part.Length >> 8), (byte)part.Length }, 0, 4);
                    blob.Write(part, 0, part.Length);
                }
                return blob.ToArray();
            }
        }

        /// <summary>
        /// An unsigned big-endian number as SSH mpint bytes: no leading zeros, but one where the top bit is set.
        /// </summary>
        private static byte[] MpInt(byte[] value)
        {
            byte[] trimmed = value.SkipWhile(b => b == 0).ToArray();
            return trimmed.Length > 0 && trimmed[0] >= 0x80 ? new byte[] { 0 }.Concat(trimmed).ToArray() : trimmed;
        }
    }
}
