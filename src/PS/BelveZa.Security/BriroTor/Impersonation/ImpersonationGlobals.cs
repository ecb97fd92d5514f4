/*
 * Holds one string constant, a variable name used for impersonation.
 */
namespace BriroTor.Impersonation
{
    public static class ImpersonationGlobals
    {
        public const string VAR_NAME_IMPERSONATION_HANDLE = "SylerixImpersonationHandle";
    }
}
