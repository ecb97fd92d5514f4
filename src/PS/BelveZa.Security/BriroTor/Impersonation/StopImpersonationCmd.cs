/*
 * Ends an impersonation by disposing its handle, taken from the parameter or, when none is given,
 * from the session variable set by Start-Impersonation.
 */
using System.Management.Automation;
using Belveza.Security;

namespace BriroTor.Impersonation
{
    [Cmdlet("Stop", "Impersonation")]
    public class StopImpersonationCmd : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = false)]
        public ImpersonateUser Handle { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // Tracks where the handle came from. The session variable is removed only when it was
            // the source, so passing a handle explicitly leaves the stored one in place. With no
            // handle anywhere, nothing happens.
            bool fromSession = false;
            if (Handle == null)
            {
                Handle = SessionState.PSVariable.GetValue(ImpersonationGlobals.VAR_NAME_IMPERSONATION_HANDLE, null) as ImpersonateUser;
                if (Handle != null)
                    fromSession = true;
            }
            if (Handle != null)
            {
                WriteVerbose("Stopping impersonation for user ");
                Handle.Dispose();
                if (fromSession)
                    SessionState.PSVariable.Remove(ImpersonationGlobals.VAR_NAME_IMPERSONATION_HANDLE);
            }
        }
    }
}
