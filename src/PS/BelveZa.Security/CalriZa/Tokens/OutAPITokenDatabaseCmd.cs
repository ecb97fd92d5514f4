/*
 * Saves a token database to a stream or a file, or writes it as a JSON string when neither target
 * is given.
 */
using System.IO;
using System.Management.Automation;
using Belveza.Security.Tokens;

namespace CalriZa.Tokens
{
    [Cmdlet("Out", "APITokenDatabase")]
    [OutputType(typeof(string))]
    public class OutAPITokenDatabaseCmd : PSCmdlet
    {
        [Parameter(Mandatory = false)]
        public string FileName { get; set; }

        [Parameter(Mandatory = false)]
        public Stream Stream { get; set; }

        [Parameter(Mandatory = true)]
        public APITokenDatabase Database { get; set; }

        protected override void ProcessRecord()
        {
            // Stream wins over FileName. When the database is saved, nothing is written to the
            // pipeline.
            if (Stream != null)
            {
                Database.Save(Stream);
            }
            else if (!string.IsNullOrEmpty(FileName))
            {
                Database.Save(FileName);
            }
            else
            {
                WriteObject(Database.ToJson());
            }
        }
    }
}
