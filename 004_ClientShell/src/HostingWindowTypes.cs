/*
 * Contracts between pages and their host window. IHostingWindow is what pages call on their host
 * to navigate, close or exit. MainPage gives a page's size, and BallonMsgState names the balloon
 * kinds.
 */
using System.Windows;
using System.Windows.Controls;
using PelleNex;
using IWshRuntimeLibrary;

namespace ClientShell
{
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
        Window GetWindow();
        void LoadCommandInterface();

        void OnWebLogin();

        void DragMove();
    }

    public interface MainPage
    {
        int GetWidth();
        int GetHeight();
    }

    public enum BallonMsgState
    {
        none,
        new_ver,
        file_change,
        file_changes,
        systry
    }
}
