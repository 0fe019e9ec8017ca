/*
 * Page show and hide callbacks; OnBeforePageHide returns a bool to the host.
 */
namespace ClientShell
{
    public interface MMCPageInterface
    {
        void OnBeforePageShow();
        void OnAfterPageShow();

        bool OnBeforePageHide();
        void OnAfterPageHide();
    }
}
