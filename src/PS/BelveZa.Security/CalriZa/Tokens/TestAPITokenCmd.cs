/*
 * Checks an API token by requesting a ping URL built from the endpoint, with the token in a
 * request header. Writes true when the request succeeds and false when it fails with a
 * WebException; exceptions of other types are not caught.
 */
using System.IO;
using System.Management.Automation;
using System.Net;

namespace CalriZa.Tokens
{
    [Cmdlet("Test", "APIToken")]
    [OutputType(typeof(bool))]
    public class TestAPITokenCmd : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Endpoint { get; set; }

        [Parameter(Mandatory = true)]
        public string Token { get; set; }

        /// <summary>
        /// An empty value is allowed and means the endpoint itself is requested.
        /// </summary>
        [Parameter(Mandatory = false)]
        [AllowEmptyString]
        public string PingCommand { get; set; } = "ping";

        [Parameter(Mandatory = false)]
        public string TokenHeader { get; set; } = "X-API-Token";

        protected override void ProcessRecord()
        {
            bool result = false;
            string url = Endpoint;
            if (!string.IsNullOrEmpty(PingCommand))
            {
                // A value starting with ? is appended as a query string; any other value gets a
                // separating slash if needed. For example, an endpoint ending in /api with ping
                // gives /api/ping, and with ?ping gives /api?ping.
                if (!PingCommand.StartsWith("?"))
                {
                    if (!url.EndsWith("/"))
                        url += "/";
                }
                url += PingCommand;
            }

            using (WebClient client = new WebClient())
            {
                try
                {
                    WriteVerbose("Ping-Url: " + url);
                    client.Headers.Add(TokenHeader, Token);
                    string response = client.DownloadString(url);
                    WriteVerbose("Ping-Result: " + response);
                    result = true;
                }
                catch (WebException ex)
                {
                    // Without a response, as with a connection failure, only the exception message
                    // is logged. Otherwise the body the server sent with the error status is read.
                    // Either way the details appear only in verbose output.
                    if (ex.Response == null)
                    {
                        WriteVerbose("Error: " + ex.Message);
                    }
                    else
                    {
                        using (Stream stream = ex.Response.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                string errorText = reader.ReadToEnd();
                                WriteVerbose("Error: " + errorText);
                            }
                        }
                    }
                }
            }
            WriteObject(result);
        }
    }
}
