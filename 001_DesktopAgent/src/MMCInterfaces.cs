using System.Windows.Controls;

namespace DesktopAgent
{
    /// <summary>
    /// The window that hosts the agent's pages: ClientShell's console interface plus SetPage,
    /// which replaces the whole page stack.
    /// </summary>
    public interface MMCPageHostWndInterface : ClientShell.MMCInterface
    {
        void SetPage(Page p);
    }

    /// <summary>
    /// A page of the agent: ClientShell's show/hide calls plus SetParent, through which the host
    /// hands itself to the page.
    /// </summary>
    public interface MMCPageInterface : ClientShell.MMCPageInterface
    {
        void SetParent(MMCPageHostWndInterface p);
    }

    /// <summary>
    /// A page shown in ClientShell's ModalWindow.
    /// </summary>
    public interface MMCDialogPageInterface : MMCPageInterface, ClientShell.MMCDialogPageInterface
    {
    }
}
