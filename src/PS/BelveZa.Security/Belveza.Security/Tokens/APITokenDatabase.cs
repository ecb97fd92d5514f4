using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Belveza.Security.Tokens
{
    /// <summary>
    /// The API tokens, kept as JSON.
    /// </summary>
    [DataContract]
    public class APITokenDatabase
    {
        /// <summary>
        /// Built once for the type and shared by every load and save.
        /// </summary>
        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(APITokenDatabase));

        /// <summary>
        /// Data contract deserialization skips constructors and field initializers, so a JSON
        /// document without "Tokens" loads with this null.
        /// </summary>
        [DataMember]
        public List<APIToken> Tokens { get; set; } = new List<APIToken>();

        /// <summary>
        /// Not a DataMember, so it is never written to the JSON; only FromFile and Save(string) set
        /// it.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// A token with a new random code, added to the database.
        /// </summary>
        public APIToken NewToken(string userName, DateTime? validUntil)
        {
            // 32 random bytes give a 64-character hex code.
            byte[] code = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(code);
            }
            // BitConverter gives upper-case pairs joined by dashes, e.g. "0A-FF"; removing the
            // dashes gives "0AFF". Applications stays null.
            APIToken token = new APIToken { Token = BitConverter.ToString(code).Replace("-", string.Empty), UserName = userName, ValidUntil = validUntil };
            // Only added in memory; the database must be saved before the token appears on disk.
            Tokens.Add(token);
            return token;
        }

        public static APITokenDatabase FromFile(string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                APITokenDatabase database = FromStream(stream);
                // Set after a successful read, so a failed read leaves no database with a file
                // name.
                database.FileName = fileName;
                return database;
            }
        }

        public static APITokenDatabase FromStream(Stream stream)
        {
            return (APITokenDatabase)Serializer.ReadObject(stream);
        }

        public void Save(Stream stream)
        {
            Serializer.WriteObject(stream, this);
        }

        /// <summary>
        /// File.Create overwrites an existing file. FileName is changed only after the write has
        /// finished without an exception.
        /// </summary>
        public void Save(string fileName)
        {
            using (FileStream stream = File.Create(fileName))
            {
                Save(stream);
            }
            FileName = fileName;
        }

        public string ToJson()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Save(stream);
                // The serializer writes UTF-8, so the bytes are decoded as UTF-8.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
