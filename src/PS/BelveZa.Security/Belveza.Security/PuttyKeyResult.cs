using System.IO;

namespace Belveza.Security
{
    /// <summary>
    /// A key as a PuTTY private key file (.ppk) and its OpenSSH public key line.
    /// </summary>
    public class PuttyKeyResult
    {
        public string Id { get; set; }

        public string PrivateKey { get; set; }

        public string PublicKey { get; set; }

        public void Save(string fileName)
        {
            File.WriteAllText(fileName, PrivateKey);
            File.WriteAllText(Path.ChangeExtension(fileName, ".pub"), PublicKey + "\n");
        }

        public void SaveToDir(string directory)
        {
            Directory.CreateDirectory(directory);
            Save(Path.Combine(directory, (string.IsNullOrEmpty(Id) ? "id_rsa" : Id) + ".ppk"));
        }
    }
}
