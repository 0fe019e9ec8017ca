/*
 * Balloon message kinds; none is 0 and each later member is one more.
 */
namespace ClientShell
{
    public enum BallonMsgState
    {
        none,
        new_ver,
        file_change,
        file_changes,
        systry,
    }
}
