/*
 * Internal callback that notifies an implementer when the application exits.
 */
namespace ClientShell
{
    internal interface PageNavHandlerInterface
    {
        void OnAppExit();
    }
}
