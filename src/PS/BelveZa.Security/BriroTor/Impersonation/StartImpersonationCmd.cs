/*
 * Begins impersonating a user from a name and password. The handle is stored in a session variable
 * and also written to the pipeline, so Stop-Impersonation can end it whether or not the handle is
 * passed back.
 */
using System.Management.Automation;
using Belveza.Security;

namespace BriroTor.Impersonation
{
    [Cmdlet("Start", "Impersonation")]
    [OutputType(typeof(ImpersonateUser))]
    public class StartImpersonationCmd : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, HelpMessage = "User name for the impersonation")]
        public string UserName { get; set; }

        [Parameter(Mandatory = true, Position = 1, HelpMessage = "Password for the impersonation")]
        public string Password { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "No interactive logon, network only connection")]
        public SwitchParameter NetworkOnly { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            ImpersonateUser handle = new ImpersonateUser(UserName, Password, null, NetworkOnly.ToBool(), null);
            // A later call overwrites this variable, leaving the earlier handle reachable only
            // through the object written below.
            SessionState.PSVariable.Set(new PSVariable(ImpersonationGlobals.VAR_NAME_IMPERSONATION_HANDLE, handle, ScopedItemOptions.AllScope));
            WriteObject(handle);
        }
    }
}
