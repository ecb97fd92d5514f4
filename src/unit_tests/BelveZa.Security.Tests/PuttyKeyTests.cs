/*
 * Checks that Out-PuttyKey writes .ppk and .pub pairs, either from a directory and id or from a
 * file name, and that the puttygen on PATH derives the same OpenSSH public key from the .ppk file.
 */
using System.IO;
using Xunit;

namespace BelveZa.Security.Tests
{
    public class PuttyKeyTests
    {
        [Fact]
        public void OutPuttyKeyWritesAFilePuttygenReadsWithTheSamePublicKey()
        {
            string directory = PowerShellHost.NewDirectory();
            PowerShellHost.Run($"Out-PuttyKey -Directory '{directory}' -Id k1; Out-PuttyKey -FileName '{directory}/k2.ppk'");

            string publicKey = File.ReadAllText(Path.Combine(directory, "k1.pub"));
            Assert.Equal(publicKey, PowerShellHost.RunTool("puttygen", Path.Combine(directory, "k1.ppk"), "-O", "public-openssh"));
            // Two separate calls must make different keys.
            Assert.NotEqual(publicKey, File.ReadAllText(Path.Combine(directory, "k2.pub")));
        }
    }
}
