/*
 * Opens or creates a master-password KeePass database and exposes its entries as flat KeePassEntry
 * objects. Reads come from a cached array of every entry. Each write method funnels into the list
 * overload of WriteEntries, which matches, updates or adds entries, saves once and drops the cache
 * so the next read reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KeePassLib;
using KeePassLib.Cryptography;
using KeePassLib.Keys;
using KeePassLib.Security;
using KeePassLib.Serialization;
using KeePassLib.Utility;

namespace Belveza.Security.KeePass
{
    public class KeePassDBHelper : IDisposable
    {
        /// <summary>
        /// Cached snapshot of the database entries; null means the next GetEntries call must
        /// rebuild it.
        /// </summary>
        private KeePassEntry[] entries;

        PwDatabase db = null;
        /// <summary>
        /// The master password is the only key part, and an empty or null one is rejected before
        /// the database is touched.
        /// </summary>
        public KeePassDBHelper(string fileName = null, string masterpw = null)
        {
            if (string.IsNullOrEmpty(masterpw)) throw new ArgumentException("Master password not provided");
            db = new PwDatabase();
            IOConnectionInfo ioc = new IOConnectionInfo { Path = fileName };
            CompositeKey compositeKey = new CompositeKey();
            compositeKey.AddUserKey(new KcpPassword(masterpw));
            // A missing file is not an error: a new database is created under the same key.
            if (System.IO.File.Exists(fileName))
            {
                db.Open(ioc, compositeKey, null);
            }
            else
            {
                db.New(ioc, compositeKey);
            }

        }
        public void Dispose()
        {
            if (db != null)
            {
                // Closing does not save, so changes persist only through WriteEntries.
                db.Close();
                db = null;
            }
        }
        public KeePassEntry[] GetEntries(bool refresh = false)
        {
            if (entries == null || refresh)
            {
                // Passing true also searches subgroups, so entries from every group are flattened
                // into one array, each keeping its parent group's name.
                entries = db.RootGroup.GetEntries(true).Select(entry => new KeePassEntry
                {
                    Group = entry.ParentGroup.Name,
                    Title = entry.Strings.ReadSafe("Title"),
                    UserName = entry.Strings.ReadSafe("UserName"),
                    Password = entry.Strings.ReadSafe("Password"),
                    URL = entry.Strings.ReadSafe("URL"),
                    Notes = entry.Strings.ReadSafe("Notes"),
                    UUID = entry.Uuid

                }).ToArray();
            }
            return entries;
        }
        public KeePassEntry GetEntry(string userName, bool ignoreCase = true)
        {
            // Returns the first cached entry whose user name matches, or null when none does.
            return GetEntries(false).FirstOrDefault(i => string.Compare(i.UserName, userName, ignoreCase) == 0);
        }

        public void SetEntry(string userName, string password)
        {
            Dictionary<string, string> entries = new Dictionary<string, string>();
            entries.Add(userName, password);
            WriteEntries(entries);
        }

        public void WriteEntries(Dictionary<string,string> entryUserNamePassword)
        {
            List<KeePassEntry> entries = new List<KeePassEntry>() ;
            foreach (var item in entryUserNamePassword)
            {
                KeePassEntry entry = new KeePassEntry();
                entry.UserName = item.Key;
                entry.Password = item.Value;
                entries.Add(entry);        
            }
            WriteEntries(entries);
        }
        public void WriteEntry(KeePassEntry entry)
        {
            if (entry != null)
            {
                WriteEntries(new List<KeePassEntry> { entry });
            }
            else
            {
                throw new ArgumentNullException("entry is null");
            }
        }

        public void WriteEntries(List<KeePassEntry> entries)
        {
            var existingEntries = GetEntries(false);
            PwEntry pwEntry = null;
            foreach (var entry in entries)
            {
                PwUuid uuid = null;
                // This changes the caller's object: an untitled entry takes its user name as its
                // title.
                if (string.IsNullOrEmpty(entry.Title))
                {
                    entry.Title = entry.UserName;
                }
                // An entry without a UUID is matched by case-insensitive user name, so writing
                // "Admin" when "admin" exists updates that entry instead of adding a duplicate.
                if (entry.UUID == null)
                {
                    var existingEntry = existingEntries.FirstOrDefault(i => string.Compare(i.UserName, entry.UserName, true) == 0);
                    if(existingEntry != null)
                    {
                        uuid = existingEntry.UUID;
                    }
                }
                else
                {
                    uuid = entry.UUID;
                }
                if (uuid == null)
                {
                    // An unmatched entry is created in the root group with a new UUID.
                    db.RootGroup.AddEntry(pwEntry = new PwEntry(true, true), true);
                }
                else
                {
                    pwEntry = db.RootGroup.FindEntry(uuid, true);
                }
                pwEntry.Strings.Set("Title", new ProtectedString(db.MemoryProtection.ProtectTitle, entry.Title));
                // Empty fields are skipped, so an update that carries only a password leaves the
                // stored URL, notes and user name untouched.
                if (!string.IsNullOrEmpty(entry.UserName)) pwEntry.Strings.Set("UserName", new ProtectedString(db.MemoryProtection.ProtectUserName, entry.UserName));
                if (!string.IsNullOrEmpty(entry.Password)) pwEntry.Strings.Set("Password", new ProtectedString(db.MemoryProtection.ProtectPassword, entry.Password));
                if (!string.IsNullOrEmpty(entry.URL)) pwEntry.Strings.Set("URL", new ProtectedString(db.MemoryProtection.ProtectUrl, entry.URL));
                if (!string.IsNullOrEmpty(entry.Notes)) pwEntry.Strings.Set("Notes", new ProtectedString(db.MemoryProtection.ProtectNotes, entry.Notes));
            }
            // One save covers the whole batch, and clearing the cache afterwards makes the next
            // read show the written entries.
            db.Save(null);
            this.entries = null;
        }
    }

}
