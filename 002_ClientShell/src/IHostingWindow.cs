/*
 * Contract for the top-level windows that host the shell's pages. It covers closing and exit,
 * proxy configuration, page switching with or without starting the page, access to the underlying
 * WPF Window, and dragging.
 */
using System.Windows.Controls;
using System.Windows;
using GladWinCoreLib;

namespace ClientShell
{
    //In the early stage the hosting window could be functionality content control , 0 content control
    //Guess that does not seema to work due to window chrome
    //Move to use inherite the window
    //MainWindow
    //MPWindow
    //MTWindow
    public interface IHostingWindow
    {
        void Close();
        void OnClose();

        void ConfigProxy();
        void CancelConfigProxy();

        void OnExit();
        void SetMainWndPage(Page p);
        void SetPageNoStart(Page p);
        void SetPage(Page p);

        System.Windows.Window GetWindow();

        void LoadCommandInterface();

        void OnWebLogin();
        void DragMove();

    }
}
