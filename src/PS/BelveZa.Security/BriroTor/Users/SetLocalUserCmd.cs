/*
 * Passes the user name, password, description and administrator flag to Utils.SetUser. Omitted
 * optional values arrive as null and the switch as false.
 */
using System.Management.Automation;
using Belveza.Security;

namespace BriroTor.Users
{
    [Cmdlet("Set", "LocalUser")]
    [OutputType(typeof(string))]
    public class SetLocalUserCmd : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string UserName { get; set; }

        [Parameter(Mandatory = false)]
        public SwitchParameter AsAdmin { get; set; }

        [Parameter(Mandatory = false)]
        public string Password { get; set; }

        [Parameter(Mandatory = false)]
        public string Description { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            Utils.SetUser(UserName, Password, Description, AsAdmin.ToBool());
        }
    }
}
