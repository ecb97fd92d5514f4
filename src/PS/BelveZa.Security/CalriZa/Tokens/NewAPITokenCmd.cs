/*
 * Finds or creates a token in an in-memory token database, sets its user, expiry, applications and
 * code, and writes it to the pipeline. Nothing here saves the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Belveza.Security.Tokens;

namespace CalriZa.Tokens
{
    [Cmdlet("New", "APIToken")]
    [OutputType(typeof(APIToken))]
    public class NewAPITokenCmd : PSCmdlet
    {
        [Parameter(Mandatory = false)]
        public string TokenCode { get; set; }

        [Parameter(Mandatory = false)]
        public DateTime? ValidUntil { get; set; }

        [Parameter(Mandatory = false)]
        public string UserName { get; set; }

        [Parameter(Mandatory = true)]
        public APITokenDatabase Database { get; set; }

        [Parameter(Mandatory = false)]
        public string[] Applications { get; set; }

        [Parameter(Mandatory = false)]
        public BriroTor.Tokens.TokenDuplicateCheck DuplicateCheck { get; set; } = BriroTor.Tokens.TokenDuplicateCheck.UserName;

        protected override void ProcessRecord()
        {
            APIToken token = null;
            // Reuse is tried only in UserName mode with a non-empty user name. Matching ignores
            // case, and SingleOrDefault throws when more than one token matches.
            if (DuplicateCheck == BriroTor.Tokens.TokenDuplicateCheck.UserName)
            {
                if (!string.IsNullOrEmpty(UserName))
                    token = Database.Tokens.SingleOrDefault(i => string.Compare(i.UserName, UserName, true) == 0);
            }
            if (token == null)
                token = Database.NewToken(null, null);

            // These are assigned even when not given, so reusing a token without ValidUntil clears
            // its expiry.
            token.ValidUntil = ValidUntil;
            token.UserName = UserName;
            if (Applications != null)
            {
                if (token.Applications == null)
                    token.Applications = new List<string>();
                // Applications are appended to the existing list, not replaced, so repeated calls
                // can list an application more than once.
                token.Applications.AddRange(Applications);
            }
            // Without TokenCode, the token keeps the code it already has.
            if (!string.IsNullOrEmpty(TokenCode))
                token.Token = TokenCode;

            WriteObject(token);
        }
    }
}
