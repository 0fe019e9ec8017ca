/*
 * Builds the console window in code and keeps a stack of shown pages beside a parallel stack of
 * icon and title pairs. Nav buttons clear the stack and push a new top-level page, SetSecondPage
 * and SetThirdPage trim the stack to level 1 or 2 before pushing, and Back pops one. Every change
 * first asks the current page through HideCurrent, which can veto it; ShowTop then wires up and
 * shows the new top page. Only one console exists at a time, held in mConsole. Closing the window
 * clears it, stops the controller and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DesktopAgent
{
    /// <summary>
    /// The agent's console window: a list of top-level pages on the left and the shown page on
    /// the right. A top-level page can open a second page and that one a third; Back returns to
    /// the page below. Tagged "_MMC_" so popups place themselves over it.
    /// </summary>
    public class ManagementConsole : Window, MMCPageHostWndInterface
    {
        /// <summary>
        /// The open console, or null. It is read and written only on the UI thread, inside Open's
        /// dispatched action and in OnConsoleClosed.
        /// </summary>
        protected static ManagementConsole mConsole = null;

        /// <summary>
        /// The page stack, with the top-level page at the bottom. It always has the same length as
        /// mTitles, since every push and pop changes both.
        /// </summary>
        List<Page> mPages = new List<Page>();
        Frame mFrame = new Frame() { NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };
        /// <summary>
        /// Page icons are drawn in this font, so the icon strings passed in are glyphs of it.
        /// </summary>
        TextBlock mPageIcon = new TextBlock() { FontFamily = new FontFamily("Wingdings 3"), FontSize = 18, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        TextBlock mPageTitle = new TextBlock() { FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
        Button mBackBtn = new Button() { Content = "<", Width = 28, Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
        StackPanel mNav = new StackPanel() { Width = 180, Margin = new Thickness(0, 10, 0, 0) };

        /// <summary>
        /// Shows the sync console: dashboard, sync status, attached folders, offline folders and
        /// settings. Called from the agent's worker thread.
        /// </summary>
        public static void Start()
        {
            Open(() => new ManagementConsole());
        }

        /// <summary>
        /// BeginInvoke queues the work and returns, so the caller doesn't wait for the window. A
        /// call while a console is open brings that console to the front and never invokes create.
        /// </summary>
        protected static void Open(Func<ManagementConsole> create)
        {
            // The worker thread has no dispatcher: the window is made on the UI thread.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (mConsole != null)
                {
                    mConsole.Activate();
                    return;
                }
                mConsole = create();
                mConsole.Show();
            }));
        }

        protected ManagementConsole()
        {
            Tag = "_MMC_";
            Title = BrandingMgr.ProductName;
            Width = 850;
            Height = 650;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            BrandingMgr.SetWindowIcon(this);
            DataContext = BrandingMgr.StyleContext;

            DockPanel top = new DockPanel() { Margin = new Thickness(10) };
            StackPanel header = new StackPanel() { Orientation = Orientation.Horizontal };
            header.Children.Add(mBackBtn);
            header.Children.Add(mPageIcon);
            header.Children.Add(mPageTitle);
            DockPanel.SetDock(header, Dock.Top);
            top.Children.Add(header);
            top.Children.Add(mFrame);

            DockPanel root = new DockPanel();
            mNav.Background = new SolidColorBrush(BrandingMgr.GetColor(32));
            DockPanel.SetDock(mNav, Dock.Left);
            root.Children.Add(mNav);
            root.Children.Add(top);
            Content = root;

            // Back pops one page. ShowTop hides the button while the stack holds a single page.
            mBackBtn.Click += (s, e) => ReturnPreviosPage();
            Closed += OnConsoleClosed;

            // This runs last, after the frame and header exist, because the first AddNavPage call
            // shows its page at once. An override in a subclass also runs here, before that
            // subclass's own constructor body.
            AddNavPages();
        }

        /// <summary>
        /// The top-level pages of this console; the first is shown at the start.
        /// </summary>
        protected virtual void AddNavPages()
        {
            AddNavPage("R", "Dashboard", () => new ShellDashboardPage());
            AddNavPage("=", "Sync Status", () => new SyncDashboard());
            AddNavPage("q", "Attached Folders", () => new AttachedFoldersPage());
            AddNavPage("s", "Offline Folders", () => new OfflineFoldersPage());
            AddNavPage("c", "Settings", () => new SettingsPage());
        }

        protected void AddNavPage(string icon, string title, Func<Page> create)
        {
            Button b = new Button() { Content = title, Height = 36, Margin = new Thickness(6, 2, 6, 2), HorizontalContentAlignment = HorizontalAlignment.Left };
            BrandingMgr.StyleLinkButton(b);
            // create runs on every click, so each visit gets a new page instance.
            b.Click += (s, e) => ShowTopPage(icon, title, create());
            mNav.Children.Add(b);
            // The first button added also shows its page, which makes the first nav page the start
            // page.
            if (mNav.Children.Count == 1)
                ShowTopPage(icon, title, create());
        }

        void ShowTopPage(string icon, string title, Page p)
        {
            // If the current page refuses to hide, nothing changes: the stack and the shown page
            // stay as they were.
            if (!HideCurrent())
                return;
            mPages.Clear();
            mTitles.Clear();
            Push(icon, title, p);
        }

        /// <summary>
        /// The icon and title of each stacked page, parallel to mPages; the header shows the top
        /// entry.
        /// </summary>
        List<Tuple<string, string>> mTitles = new List<Tuple<string, string>>();

        /// <summary>
        /// On an empty stack this returns true and does nothing. Otherwise OnBeforePageHide may
        /// veto; when it agrees, OnAfterPageHide follows at once. A page without MMCPageInterface
        /// can always be left.
        /// </summary>
        bool HideCurrent()
        {
            if (mPages.Count == 0)
                return true;
            MMCPageInterface cur = mPages[mPages.Count - 1] as MMCPageInterface;
            if (cur != null)
            {
                if (!cur.OnBeforePageHide())
                    return false;
                cur.OnAfterPageHide();
            }
            return true;
        }

        void Push(string icon, string title, Page p)
        {
            mPages.Add(p);
            mTitles.Add(Tuple.Create(icon, title));
            ShowTop();
        }

        /// <summary>
        /// The stack must not be empty. The order SetParent, OnBeforePageShow, Navigate,
        /// OnAfterPageShow gives a page its host before its show hook runs.
        /// </summary>
        void ShowTop()
        {
            Page p = mPages[mPages.Count - 1];
            mPageIcon.Text = mTitles[mTitles.Count - 1].Item1;
            mPageTitle.Text = mTitles[mTitles.Count - 1].Item2;
            // Back is shown only when there is a page to return to, for example with 2 pages
            // stacked.
            mBackBtn.Visibility = mPages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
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

        void OnConsoleClosed(object sender, EventArgs e)
        {
            // The shown page still gets its hide hooks on close, but its answer is ignored because
            // the window is already closed.
            HideCurrent();
            mConsole = null;
            // The agent ends with its console.
            if (App.mController != null)
                App.mController.Stop();
            Application.Current.Shutdown();
        }

        #region MMCPageHostWndInterface

        /// <summary>
        /// Replaces the whole stack with p under the icon and title of the bottom entry; with
        /// nothing stacked it does nothing. The login pages swap themselves this way.
        /// </summary>
        public void SetPage(Page p)
        {
            if (mTitles.Count == 0)
                return;
            Tuple<string, string> t = mTitles[0];
            ShowTopPage(t.Item1, t.Item2, p);
        }

        public void SetSecondPage(string PageIcon, string PageName, Page p)
        {
            SetPageAt(1, PageIcon, PageName, p);
        }

        public void SetThirdPage(string PageIcon, string PageName, Page p)
        {
            SetPageAt(2, PageIcon, PageName, p);
        }

        /// <summary>
        /// Level is the number of pages kept under the new one. With 3 pages stacked, SetSecondPage
        /// (Level 1) pops two and pushes, leaving 2. With only 1 page stacked, SetThirdPage pops
        /// nothing and p becomes the second page.
        /// </summary>
        void SetPageAt(int Level, string PageIcon, string PageName, Page p)
        {
            if (!HideCurrent())
                return;
            while (mPages.Count > Level)
            {
                mPages.RemoveAt(mPages.Count - 1);
                mTitles.RemoveAt(mTitles.Count - 1);
            }
            Push(PageIcon, PageName, p);
        }

        public void ReturnPreviosPage()
        {
            // At least two pages are needed, so the top-level page is never popped, and a veto
            // from the current page cancels the pop.
            if (mPages.Count < 2 || !HideCurrent())
                return;
            mPages.RemoveAt(mPages.Count - 1);
            mTitles.RemoveAt(mTitles.Count - 1);
            ShowTop();
        }

        /// <summary>
        /// The owner window for modal dialogs opened from pages, as with ModalWindow.ShowModal in
        /// the backup sets page.
        /// </summary>
        public Window GetMMCWindow()
        {
            return this;
        }

        #endregion
    }
}
