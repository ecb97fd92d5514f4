/*
 * Loads an API token database from a file or a stream and writes it to the pipeline.
 */
using System.IO;
using System.Management.Automation;
using Belveza.Security.Tokens;

namespace CalriZa.Tokens
{
    [Cmdlet("Open", "APITokenDatabase")]
    [OutputType(typeof(APITokenDatabase))]
    public class OpenAPITokenDatabaseCmd : PSCmdlet
    {
        [Parameter(Mandatory = false)]
        public string FileName { get; set; }

        [Parameter(Mandatory = false)]
        public Stream Stream { get; set; }

        protected override void ProcessRecord()
        {
            APITokenDatabase database = null;
            // FileName wins when both are given. With neither, nothing is written, and load errors
            // are not caught here.
            if (!string.IsNullOrEmpty(FileName))
            {
                database = APITokenDatabase.FromFile(FileName);
            }
            else if (Stream != null)
            {
                database = APITokenDatabase.FromStream(Stream);
            }
            if (database != null)
                WriteObject(database);
        }
    }
}
