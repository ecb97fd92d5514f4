/*
 * Tests the API token cmdlets: a token database saved to JSON and loaded again, a damaged file,
 * and Test-APIToken against a local HTTP listener that knows a single token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Belveza.Security.Tokens;
using Xunit;

namespace BelveZa.Security.Tests
{
    public class TokenTests
    {
        [Fact]
        public void TokenDatabaseRoundTripUpdatesTheTokenOfTheSameUser()
        {
            string file = Path.Combine(PowerShellHost.NewDirectory(), "t.json");
            // $null = drops each New-APIToken result, so only the reloaded Tokens reach the
            // output.
            var tokens = PowerShellHost.Run($@"
                $db = New-APITokenDatabase -FileName '{file}'
                $null = New-APIToken -Database $db -UserName alice -Applications app1
                $null = New-APIToken -Database $db -UserName alice -Applications app2
                $null = New-APIToken -Database $db -UserName bob -ValidUntil (Get-Date).AddDays(-1)
                Out-APITokenDatabase -Database $db -FileName '{file}'
                (New-APITokenDatabase -FileName '{file}').Tokens").Select(i => (APIToken)i.BaseObject).ToList();

            // Only two tokens: the second call for alice updates her entry instead of adding one,
            // and insertion order survives the file round trip.
            Assert.Equal(new[] { "alice", "bob" }, tokens.Select(i => i.UserName));
            // The second call adds app2 to alice's applications rather than replacing app1.
            Assert.Equal(new[] { "app1", "app2" }, tokens[0].Applications);
            Assert.Null(tokens[0].ValidUntil);
            Assert.True(tokens[1].ValidUntil < DateTime.Now);
            Assert.Equal(64, tokens[0].Token.Length);
            Assert.NotEqual(tokens[0].Token, tokens[1].Token);
        }

        [Fact]
        public void NewTokenDatabaseWarnsOnAFileWithoutDatabase()
        {
            string file = Path.Combine(PowerShellHost.NewDirectory(), "bad.json");
            File.WriteAllText(file, "not json");

            // The text is not JSON, so the database comes back empty with one warning instead of
            // an error.
            var results = PowerShellHost.Run($"$db = New-APITokenDatabase -FileName '{file}' -WarningVariable w -WarningAction SilentlyContinue; $db.Tokens.Count; $w.Count");

            // Both results are boxed ints, compared with Equals.
            Assert.Equal(new object[] { 0, 1 }, results.Select(i => i.BaseObject));
        }

        [Fact]
        public void TestAPITokenIsTrueOnlyWhenTheEndpointAcceptsTheToken()
        {
            // Takes a free port from the system for the HttpListener, which needs a fixed prefix.
            int port = FreePort();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                Task server = Task.Run(() =>
                {
                    // Exactly two requests are answered, one for each Test-APIToken call below.
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // Only a request to /ping with the header X-API-Token equal to "good" gets
                        // 200. Everything else gets 401.
                        bool known = context.Request.Url.AbsolutePath == "/ping" && context.Request.Headers["X-API-Token"] == "good";
                        context.Response.StatusCode = known ? 200 : 401;
                        context.Response.Close();
                    }
                });

                Assert.True((bool)PowerShellHost.Run($"Test-APIToken -Endpoint http://127.0.0.1:{port} -Token good").Single().BaseObject);
                Assert.False((bool)PowerShellHost.Run($"Test-APIToken -Endpoint http://127.0.0.1:{port} -Token bad").Single().BaseObject);
                server.Wait();
            }
            // The listener is disposed by now, so the call cannot connect. The cmdlet must report
            // false rather than throw.
            Assert.False((bool)PowerShellHost.Run($"Test-APIToken -Endpoint http://127.0.0.1:{port} -Token good").Single().BaseObject);
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
