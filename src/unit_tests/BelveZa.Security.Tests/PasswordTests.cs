/*
 * Tests New-Password and New-KeePassFile through PowerShell. The KeePass databases are read back
 * with KeePassDBHelper, which opens them with a master password and throws when the password is
 * wrong.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Belveza.Security.KeePass;
using Xunit;

namespace BelveZa.Security.Tests
{
    public class PasswordTests
    {
        [Fact]
        public void NewPasswordIsWithinLengthHoldsEachClassAndDiffers()
        {
            // Twenty separate invocations, so the distinct check below covers independent runs.
            var passwords = PowerShellHost.Run("1..20 | ForEach-Object { New-Password -MinLength 16 -MaxLength 20 -Complex -UpperCase -LowerCase }").Select(i => i.ToString()).ToList();

            Assert.All(passwords, password =>
            {
                Assert.InRange(password.Length, 16, 20);
                Assert.Matches("[0-9]", password);
                Assert.Matches("[A-Z]", password);
                Assert.Matches("[a-z]", password);
                // A character outside letters and digits must come from -Complex.
                Assert.Matches("[^A-Za-z0-9]", password);
            });
            Assert.Equal(20, passwords.Distinct().Count());
            // With no class switches, the password holds digits only.
            Assert.Matches("^[0-9]{16}$", PowerShellHost.Run("New-Password -MinLength 16 -MaxLength 16").Single().ToString());
            // The lookahead requires at least one uppercase letter once -UpperCase is added to the
            // digits.
            Assert.Matches("^(?=.*[A-Z])[0-9A-Z]{16}$", PowerShellHost.Run("New-Password -MinLength 16 -MaxLength 16 -UpperCase").Single().ToString());
        }

        [Fact]
        public void NewKeePassFileKeepsExistingEntriesAndAddsNewOnes()
        {
            string file = Path.Combine(PowerShellHost.NewDirectory(), "a.kdbx");
            // The hashtable maps each user name to a template. The template is stored in the
            // entry's Notes (see carol below).
            PowerShellHost.Run($"New-KeePassFile -FileName '{file}' -MasterPassword pw -UserTemplates @{{ alice = 'ops'; bob = 'dev' }}");
            string alicePassword;
            using (KeePassDBHelper db = new KeePassDBHelper(file, "pw"))
            {
                alicePassword = db.GetEntry("alice").Password;
            }

            // The same file is run again with one more user. Existing entries must keep their
            // passwords, and only carol is added.
            PowerShellHost.Run($"New-KeePassFile -FileName '{file}' -MasterPassword pw -UserTemplates @{{ alice = 'ops'; bob = 'dev'; carol = 'qa' }}");

            using (KeePassDBHelper db = new KeePassDBHelper(file, "pw"))
            {
                Assert.Equal(new[] { "alice", "bob", "carol" }, db.GetEntries(false).Select(i => i.UserName).OrderBy(i => i));
                Assert.Equal(alicePassword, db.GetEntry("alice").Password);
                Assert.Equal("qa", db.GetEntry("carol").Notes);
                // Generated entry passwords are 12 characters long.
                Assert.Equal(12, db.GetEntry("carol").Password.Length);
                db.SetEntry("bob", "changed");
                Assert.Equal("changed", db.GetEntry("bob").Password);
                Assert.Equal(3, db.GetEntries(false).Length);
                // Two entries share the user name dave. GetEntry must return the value SetEntry
                // just wrote, whichever entry each of them picks.
                db.WriteEntries(new List<KeePassEntry> { new KeePassEntry { UserName = "dave", Password = "one" }, new KeePassEntry { UserName = "dave", Password = "two" } });
                db.SetEntry("dave", "three");
                Assert.Equal("three", db.GetEntry("dave").Password);
            }
            // With the stub's CryptoUtil.Decrypt, a wrong master password fails the HMAC check and
            // throws CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => new KeePassDBHelper(file, "wrong"));
        }

        [Fact]
        public void NewKeePassFileWithoutMasterPasswordShowsTheGeneratedOne()
        {
            string file = Path.Combine(PowerShellHost.NewDirectory(), "b.kdbx");
            // 6>&1 sends the information stream (Write-Host output) into the results, so the first
            // item is the line showing the generated master password.
            string shown = PowerShellHost.Run($"New-KeePassFile -FileName '{file}' -UserTemplates @{{ alice = 'ops' }} 6>&1").First().ToString();

            // The master password is everything after "--> ".
            string masterPassword = shown.Substring(shown.IndexOf("--> ") + 4);
            using (KeePassDBHelper db = new KeePassDBHelper(file, masterPassword))
            {
                Assert.Equal("alice", db.GetEntries(false).Single().UserName);
            }
        }
    }
}
