/*
 * Lists token duplicate checks: none, or by user name.
 */
namespace BriroTor.Tokens
{
    public enum TokenDuplicateCheck
    {
        None = 0,
        UserName = 1
    }
}
