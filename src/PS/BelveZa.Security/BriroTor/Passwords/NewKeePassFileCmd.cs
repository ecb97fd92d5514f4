/*
 * Opens a KeePass database file and adds one entry for each user name in UserTemplates that it
 * does not already contain, giving each new entry a generated password. When no master password is
 * passed, one is generated and reported on the information stream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Belveza.Security;
using Belveza.Security.KeePass;

namespace BriroTor.Passwords
{
    [Cmdlet("New", "KeePassFile")]
    public class NewKeePassFileCmd : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string FileName { get; set; }

        [Parameter]
        public string MasterPassword { get; set; }

        [Parameter]
        public Hashtable UserTemplates { get; set; }

        [Parameter]
        public PasswordGenerator PasswordGenerator { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            if (PasswordGenerator == null)
            {
                // This default generator is used for entry passwords when the caller supplies
                // none.
                PasswordGenerator = PasswordGenerator.StrongPassword(12);
            }
            if (string.IsNullOrEmpty(MasterPassword))
            {
                // The master password comes from its own StrongPassword(12) generator, not from
                // the supplied one. The information message is the only place this value is
                // reported.
                MasterPassword = PasswordGenerator.StrongPassword(12).Generate();
                WriteInformation("Generated new Master password --> " + MasterPassword, new string[0]);
            }

            using (KeePassDBHelper db = new KeePassDBHelper(FileName, MasterPassword))
            {
                KeePassEntry[] existingEntries = db.GetEntries(false);
                List<KeePassEntry> newEntries = new List<KeePassEntry>();
                if (UserTemplates != null)
                {
                    // Keys become user names and values become notes; a null value gives empty
                    // notes. Hashtable order is unspecified, so new entries are created in no
                    // particular order.
                    foreach (DictionaryEntry template in UserTemplates)
                    {
                        string userName = Convert.ToString(template.Key);
                        string notes = Convert.ToString(template.Value);
                        // User names match with ordinal, case-sensitive equality. An existing
                        // entry is left as it is, with its notes and password untouched.
                        KeePassEntry entry = existingEntries.FirstOrDefault(x => x.UserName == userName);
                        if (entry == null)
                        {
                            WriteInformation("Created new entry for user " + userName, new string[0]);
                            entry = new KeePassEntry() { UserName = userName, Title = userName, Notes = notes };
                            entry.Password = PasswordGenerator.Generate();
                            newEntries.Add(entry);
                        }
                    }
                }
                // The write is skipped when every template user already exists.
                if (newEntries.Count > 0)
                {
                    db.WriteEntries(newEntries);
                }
            }
        }
    }
}
