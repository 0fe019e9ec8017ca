/*
 * Receives shell commands as an integer code with a string parameter, plus a pump-start callback.
 */
namespace ClientShell
{
    public interface ShellCmdHandlerInterface
    {
        void OnCmd(int Cmd, string Para);
        void OnStartCmdPump();
    }
}
