using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Belveza.Security
{
    /// <summary>
    /// Impersonates a user on the current thread until disposed (Windows only).
    /// </summary>
    public class ImpersonateUser : IDisposable
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        private IntPtr token;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        /// <param name="domain">The user's domain; null takes it from a DOMAIN\user name, else the local machine.</param>
        /// <param name="logonType">The LogonUser logon type; null gives new credentials (network only) where networkOnly, else interactive.</param>
        public ImpersonateUser(string userName, string password, string domain, bool networkOnly, int? logonType)
        {
            int separator = userName.IndexOf('\\');
            if (separator >= 0)
            {
                if (string.IsNullOrEmpty(domain))
                    domain = userName.Substring(0, separator);
                userName = userName.Substring(separator + 1);
            }
            UserName = userName;
            Domain = string.IsNullOrEmpty(domain) ? Environment.MachineName : domain;
            LogonType = logonType ?? (networkOnly ? LOGON32_LOGON_NEW_CREDENTIALS : LOGON32_LOGON_INTERACTIVE);
            int provider = LogonType == LOGON32_LOGON_NEW_CREDENTIALS ? LOGON32_PROVIDER_WINNT50 : LOGON32_PROVIDER_DEFAULT;
            if (!LogonUser(UserName, Domain, password, LogonType, provider, out token))
                throw new Win32Exception();
            if (!ImpersonateLoggedOnUser(token))
            {
                Win32Exception error = new Win32Exception();
                TokenManipulator.CloseHandle(token);
                throw error;
            }
        }

        public string UserName { get; private set; }

        public string Domain { get; private set; }

        public int LogonType { get; private set; }

        public void Dispose()
        {
            if (token != IntPtr.Zero)
            {
                RevertToSelf();
                TokenManipulator.CloseHandle(token);
                token = IntPtr.Zero;
            }
        }
    }
}
