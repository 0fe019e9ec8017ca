/*
 * Console-window contract: set second- or third-level pages, go back a level, expose the Window.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClientShell
{
    public interface MMCInterface
    {
        void SetSecondPage(string PageIcon, string PageName, Page p);
        void SetThirdPage(string PageIcon, string PageName, Page p);

        void ReturnPreviosPage();
        Window GetMMCWindow();
    }
}
