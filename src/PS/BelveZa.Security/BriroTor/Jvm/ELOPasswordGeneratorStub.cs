/*
 * Finds a Java runtime on the machine and runs the ELOPasswordGenerator Java class in a child
 * process, with every file of a jar directory on the class path. GetJavaVMPath first checks the
 * registry, then the JRE_HOME and JAVA_HOME variables, and can turn the jvm.dll path it finds into
 * the path of a launcher in the bin directory. Both password methods build their arguments with
 * QuoteArgument and return the child's trimmed standard output on exit code 0. On any other exit
 * code they throw, quoting a command line in which HidePassword has masked the password.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BriroTor.Jvm
{
    public class ELOPasswordGeneratorStub
    {
        /// <summary>
        /// Registry path below HKEY_LOCAL_MACHINE whose subkeys are searched for a RuntimeLib
        /// value.
        /// </summary>
        private const string JAVA_RTL_KEY = "SOFTWARE\\JavaSoft\\Java Runtime Environment";

        public static string GetJavaKeyToolPath()
        {
            return GetJavaVMPath(true, "keytool.exe");
        }

        /// <summary>
        /// Returns the path of jvm.dll, or with getJavaExePath the file javaExeName in the bin
        /// directory above it; returns an empty string when no runtime is found.
        /// </summary>
        public static string GetJavaVMPath(bool getJavaExePath = false, string javaExeName = "java.exe")
        {
            string path = string.Empty;
            RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(JAVA_RTL_KEY);
            if (rootKey != null)
            {
                // The first subkey, in the order the registry returns them, that has a RuntimeLib
                // value wins; later ones are not examined.
                foreach (string subKeyName in rootKey.GetSubKeyNames())
                {
                    RegistryKey versionKey = rootKey.OpenSubKey(subKeyName);
                    string runtimeLib = (string)versionKey.GetValue("RuntimeLib", null);
                    versionKey.Close();
                    if (runtimeLib != null)
                    {
                        // A missing client library is swapped for the server one without checking
                        // that the new path exists.
                        if (!File.Exists(runtimeLib))
                            runtimeLib = runtimeLib.Replace("\\client\\", "\\server\\");
                        path = runtimeLib;
                        break;
                    }
                }
                rootKey.Close();
            }

            if (string.IsNullOrEmpty(path))
            {
                // This fallback runs only when the registry gave nothing. JRE_HOME is tried before
                // JAVA_HOME, and in each the server jvm.dll is tried before the client one.
                foreach (string variableName in new string[] { "JRE_HOME", "JAVA_HOME" })
                {
                    string home = Environment.GetEnvironmentVariable(variableName);
                    if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                    {
                        string candidate = Path.Combine(home, "bin\\server\\jvm.dll");
                        if (File.Exists(candidate))
                        {
                            path = candidate;
                            break;
                        }
                        candidate = Path.Combine(home, "bin\\client\\jvm.dll");
                        if (File.Exists(candidate))
                        {
                            path = candidate;
                            break;
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(path) && getJavaExePath)
            {
                // Two GetDirectoryName calls climb from the library to bin. For example,
                // C:\jre\bin\server\jvm.dll becomes C:\jre\bin\server, then C:\jre\bin, giving
                // C:\jre\bin\java.exe.
                path = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(path)), javaExeName);
            }
            return path;
        }

        /// <summary>
        /// Runs the Java class with only the /pwd option and returns its trimmed output.
        /// </summary>
        public string DecryptPassword(string pwd, string libPath = null)
        {
            StringBuilder arguments = new StringBuilder();
            string javaPath = GetJavaVMPath(true, "java.exe");
            string assemblyDir = Path.GetDirectoryName(typeof(ELOPasswordGeneratorStub).Assembly.Location);
            // The default jar directory is a sibling of the assembly's directory: an assembly in
            // C:\mod\bin reads jars from C:\mod\jarFiles.
            if (string.IsNullOrEmpty(libPath))
                libPath = Path.Combine(Path.GetDirectoryName(assemblyDir), "jarFiles");
            string[] jarFiles = Directory.GetFiles(libPath);
            string result = null;

            // Every file in the directory, whatever its extension, is joined with semicolons into
            // a single quoted class path.
            arguments.Append("-cp \"" + string.Join(";", jarFiles) + "\"");
            arguments.Append(" eu.belveza.elo.easyapi.ELOPasswordGenerator");
            if (!string.IsNullOrEmpty(pwd))
                arguments.Append(" /pwd " + QuoteArgument(pwd));

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.Arguments = arguments.ToString();
            startInfo.FileName = javaPath;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.CreateNoWindow = true;
            // Used only in the exception text, with the quoted password replaced by asterisks.
            string commandLine = "\"" + javaPath + "\" " + HidePassword(arguments.ToString(), pwd);

            using (Process process = Process.Start(startInfo))
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end. Reading both synchronously one after the other can stall the child once the
                // unread pipe's buffer fills.
                Task<string> errorReader = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    result = output.Trim();
                }
                else
                {
                    string errorText = errorReader.Result;
                    throw new Exception("Unexpected exit code: " + process.ExitCode.ToString() + ", command line " + commandLine + ", error text " + errorText);
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the same Java class with password rules and optional inputs. Each option is
        /// appended only when given, in the fixed order /min, /max, /digits, /specialchars, /caps,
        /// /pwd, /configdir, /username.
        /// </summary>
        public string EncryptPassword(string pwd, string libPath = null, string configDir = null, string userName = null, int? minLen = null, int? maxLen = null, int? digitCount = null, int? specialCharCount = null, int? caps = null)
        {
            StringBuilder arguments = new StringBuilder();
            string javaPath = GetJavaVMPath(true, "java.exe");
            // Rejects a missing runtime before any process is started, since GetJavaVMPath returns
            // an empty string in that case.
            if (string.IsNullOrEmpty(javaPath))
                throw new Exception("Cannot find JVM path. Please install Amazon Corretto or other JVM.");
            string assemblyDir = Path.GetDirectoryName(typeof(ELOPasswordGeneratorStub).Assembly.Location);
            if (string.IsNullOrEmpty(libPath))
                libPath = Path.Combine(Path.GetDirectoryName(assemblyDir), "jarFiles");
            string[] jarFiles = Directory.GetFiles(libPath);
            string result = null;

            arguments.Append("-cp \"" + string.Join(";", jarFiles) + "\"");
            arguments.Append(" eu.belveza.elo.easyapi.ELOPasswordGenerator");
            if (minLen.HasValue)
                arguments.Append(" /min " + minLen.Value.ToString());
            if (maxLen.HasValue)
                arguments.Append(" /max " + maxLen.Value.ToString());
            if (digitCount.HasValue)
                arguments.Append(" /digits " + digitCount.Value.ToString());
            if (specialCharCount.HasValue)
                arguments.Append(" /specialchars " + specialCharCount.Value.ToString());
            if (caps.HasValue)
                arguments.Append(" /caps " + caps.Value.ToString());
            if (!string.IsNullOrEmpty(pwd))
                arguments.Append(" /pwd " + QuoteArgument(pwd));
            if (!string.IsNullOrEmpty(configDir))
                arguments.Append(" /configdir " + QuoteArgument(configDir));
            if (!string.IsNullOrEmpty(userName))
                arguments.Append(" /username " + QuoteArgument(userName));

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.Arguments = arguments.ToString();
            startInfo.FileName = javaPath;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.CreateNoWindow = true;
            // Masked the same way as in DecryptPassword; the exception below carries this text,
            // the exit code and standard error.
            string commandLine = "\"" + javaPath + "\" " + HidePassword(arguments.ToString(), pwd);

            using (Process process = Process.Start(startInfo))
            {
                Task<string> errorReader = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    result = output.Trim();
                }
                else
                {
                    string errorText = errorReader.Result;
                    throw new Exception("Unexpected exit code: " + process.ExitCode.ToString() + ", command line " + commandLine + ", error text " + errorText);
                }
            }
            return result;
        }

        /// <summary>
        /// Masks the password by searching for the exact text QuoteArgument produced: pwd abc turns
        /// ' /pwd "abc"' into ' /pwd "***"'. Matching depends on both places using the same
        /// quoting.
        /// </summary>
        private static string HidePassword(string arguments, string pwd)
        {
            if (string.IsNullOrEmpty(pwd))
                return arguments;
            return arguments.Replace(" /pwd " + QuoteArgument(pwd), " /pwd \"***\"");
        }

        /// <summary>
        /// Quotes one argument so Windows command-line parsing reads it back unchanged: backslashes
        /// stay literal unless they come before a quote.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes before a quote are doubled and one more escapes the quote itself, so
                // a\"b becomes a\\\"b inside the quotes.
                if (c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }
}
