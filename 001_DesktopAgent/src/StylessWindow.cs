using System;
using System.Windows;
using System.Windows.Controls;

namespace DesktopAgent
{
    /// <summary>
    /// The borderless window that hosts the sign-in pages, one page at a time.
    /// </summary>
    public class StylessWindow : Window, MMCPageHostWndInterface
    {
        static StylessWindow mCurrent = null;
        Frame mFrame = new Frame() { NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };
        bool mClosedByAgent = false;

        StylessWindow()
        {
            Title = BrandingMgr.ProductName;
            Width = 520;
            Height = 620;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            BrandingMgr.SetWindowIcon(this);
            Content = mFrame;
            MouseLeftButtonDown += (s, e) => DragMove();
            Closed += (s, e) =>
            {
                mCurrent = null;
                // Closing the sign-in window any other way cancels the sign-in.
                if (!mClosedByAgent && App.mController != null)
                    App.mController.OnLoginCancel();
            };
        }

        /// <summary>
        /// Shows the sign-in window with the user name page. Called from the agent's worker thread.
        /// </summary>
        public static void ShowLoginPage()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (mCurrent == null)
                    mCurrent = new StylessWindow();
                mCurrent.SetPage(new LoginUserNamePage());
                mCurrent.Show();
                mCurrent.Activate();
            }));
        }

        /// <summary>
        /// Closes the sign-in window once the sign-in is done. Callable from any thread.
        /// </summary>
        public static void CloseCurrentWnd()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (mCurrent == null)
                    return;
                mCurrent.mClosedByAgent = true;
                mCurrent.Close();
            }));
        }

        #region MMCPageHostWndInterface

        public void SetPage(Page p)
        {
            MMCPageInterface mp = p as MMCPageInterface;
            if (mp != null)
            {
                mp.SetParent(this);
                mp.OnBeforePageShow();
            }
            mFrame.Navigate(p);
            if (mp != null)
                mp.OnAfterPageShow();
        }

        public void SetSecondPage(string PageIcon, string PageName, Page p)
        {
            SetPage(p);
        }

        public void SetThirdPage(string PageIcon, string PageName, Page p)
        {
            SetPage(p);
        }

        public void ReturnPreviosPage()
        {
            if (mFrame.CanGoBack)
                mFrame.GoBack();
        }

        public Window GetMMCWindow()
        {
            return this;
        }

        #endregion
    }
}
