using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace BelveZa.Security.Tests
{
    /// <summary>
    /// Runs a script in a PowerShell runspace with the module imported, as a user types it.
    /// </summary>
    public static class PowerShellHost
    {
        public static Collection<PSObject> Run(string script)
        {
            // CreateDefault2 loads only the core commands. The module is imported from the built
            // cmdlet assembly itself.
            InitialSessionState state = InitialSessionState.CreateDefault2();
            state.ImportPSModule(typeof(BriroTor.Passwords.NewPasswordCmd).Assembly.Location);
            // Each call gets a fresh runspace, so variables and Set-Location do not carry over
            // between calls.
            using (PowerShell shell = PowerShell.Create(state))
            {
                Collection<PSObject> results = shell.AddScript(script).Invoke();
                // Non-terminating errors do not stop Invoke. Turning them into an exception makes
                // a failing cmdlet fail the test. Warnings are not counted.
                if (shell.Streams.Error.Count > 0)
                    throw new InvalidOperationException(string.Join(Environment.NewLine, shell.Streams.Error));
                return results;
            }
        }

        public static string NewDirectory()
        {
            return Directory.CreateTempSubdirectory("belveza-tests-").FullName;
        }

        /// <summary>
        /// Runs a program of the machine and returns its output; throws with its error output when it fails.
        /// </summary>
        public static string RunTool(string fileName, params string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The exit code is only valid after WaitForExit.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(fileName + " failed: " + error + output);
                return output;
            }
        }
    }
}
