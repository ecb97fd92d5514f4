/*
 * Writes an API token database to the pipeline: loaded from FileName when that file exists,
 * otherwise empty.
 */
using System;
using System.IO;
using System.Management.Automation;
using Belveza.Security.Tokens;

namespace CalriZa.Tokens
{
    [Cmdlet("New", "APITokenDatabase")]
    [OutputType(typeof(APITokenDatabase))]
    public class NewAPITokenDatabaseCmd : PSCmdlet
    {
        [Parameter(Mandatory = false)]
        public string FileName { get; set; }

        protected override void ProcessRecord()
        {
            APITokenDatabase database = new APITokenDatabase();
            if (!string.IsNullOrEmpty(FileName))
            {
                if (File.Exists(FileName))
                {
                    WriteVerbose("Opening existing token database " + FileName + "...");
                    try
                    {
                        // On a read failure only a warning is written, and the empty database is
                        // returned with no FileName set.
                        database = APITokenDatabase.FromFile(FileName);
                    }
                    catch (Exception ex)
                    {
                        WriteWarning("Cannot read existing token database: " + ex.Message);
                    }
                }
                else
                {
                    // A missing file is not created here; the name is only recorded on the empty
                    // database.
                    database.FileName = FileName;
                }
            }
            WriteObject(database);
        }
    }
}
