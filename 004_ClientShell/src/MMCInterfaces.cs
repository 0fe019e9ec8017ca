/*
 * Page and window contracts for the hosting windows. StylessWindow calls the MMCPageInterface show
 * and hide hooks around each page change, and calls OnAppExit on a closing or finished page.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClientShell
{
    public interface MMCPageInterface
    {
        void OnBeforePageShow();
        void OnAfterPageShow();
        bool OnBeforePageHide();
        void OnAfterPageHide();
    }

    public interface MMCDialogPageInterface : MMCPageInterface
    {
        ModalWindow ParentModal { get; set; }
    }

    public interface MMCInterface
    {
        void SetSecondPage(string PageIcon, string PageName, Page p);
        void SetThirdPage(string PageIcon, string PageName, Page p);
        void ReturnPreviosPage();
        Window GetMMCWindow();
    }

    internal interface PageNavHandlerInterface
    {
        void OnAppExit();
    }
}
