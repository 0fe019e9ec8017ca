using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using PelleNex;

namespace ClientShell
{
    /// <summary>
    /// The management console: a window with its sections on the left and the page of the
    /// chosen section on the right. A page may open a second and a third page over it
    /// (SetSecondPage / SetThirdPage); the bar above the page leads back. One window.
    /// </summary>
    public partial class ManagementConsole : Window, MMCInterface
    {
        static ManagementConsole mConsole = null;

        /// <summary>
        /// A section of the console: its icon glyph, name and the page it opens.
        /// </summary>
        class Section
        {
            public string Icon;
            public string Name;
            public Func<ManagementConsole, Page> Create;
        }

        readonly List<Section> mSections = new List<Section>();
        readonly StackPanel mNav = new StackPanel();
        readonly StackPanel mCrumbs = new StackPanel { Orientation = Orientation.Horizontal };
        readonly Frame mFrame = new Frame { NavigationUIVisibility = NavigationUIVisibility.Hidden };
        // The first, second and third page on show, with their names.
        readonly List<KeyValuePair<string, Page>> mStack = new List<KeyValuePair<string, Page>>();

        protected ManagementConsole()
        {
            Title = BrandingMgrBase.ProductName;
            Width = 1000;
            Height = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            DataContext = MMCStyleBase.StyleContext;
            BrandingMgr.SetWindowIcon(this);

            AddSections();

            DockPanel root = new DockPanel();
            mNav.Width = 220;
            mNav.Background = new SolidColorBrush(BrandingMgr.GetColor(24));
            foreach (Section s in mSections)
            {
                Section sec = s;
                Button b = new Button { Content = s.Icon + "  " + s.Name, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 6, 10, 6) };
                BrandingMgr.StyleLinkButtonEx(b);
                b.Click += (o, e) => ShowSection(sec);
                mNav.Children.Add(b);
            }
            DockPanel.SetDock(mNav, Dock.Left);
            root.Children.Add(mNav);
            DockPanel.SetDock(mCrumbs, Dock.Top);
            mCrumbs.Margin = new Thickness(8);
            root.Children.Add(mCrumbs);
            root.Children.Add(mFrame);
            Content = root;
            Closed += (o, e) =>
            {
                HideCurrent();
                if (mConsole == this)
                    mConsole = null;
            };
        }

        static ManagementConsole GetConsole()
        {
            if (mConsole == null)
                mConsole = new ManagementConsole();
            return mConsole;
        }

        /// <summary>
        /// Opens the console on its first section (the dashboard).
        /// </summary>
        public static void Start()
        {
            GetConsole().Open();
        }

        /// <summary>
        /// Shows the window on its first section, or as it was left.
        /// </summary>
        protected void Open()
        {
            if (mStack.Count == 0 && mSections.Count > 0)
                ShowSection(mSections[0]);
            Show();
            Activate();
        }

        /// <summary>
        /// Opens the console on the task manager.
        /// </summary>
        public static void StartTaskManager()
        {
            ManagementConsole c = GetConsole();
            Section s = c.mSections.Find(x => x.Name == BrandingMgrWin.GetUIString("Task Manager", 52));
            if (s != null)
                c.ShowSection(s);
            c.Show();
            c.Activate();
        }

        protected void AddSection(string Icon, string Name, Func<ManagementConsole, Page> Create)
        {
            mSections.Add(new Section { Icon = Icon, Name = Name, Create = Create });
        }

        void ShowSection(Section s)
        {
            ShowAt(0, s.Name, s.Create(this));
        }

        /// <summary>
        /// Puts the page at the level (0 first, 1 second, 2 third), dropping the pages above it.
        /// A page that refuses to hide (OnBeforePageHide false) keeps its place.
        /// </summary>
        void ShowAt(int level, string Name, Page p)
        {
            MMCPageInterface cur = Current as MMCPageInterface;
            if (cur != null && !cur.OnBeforePageHide())
                return;
            HideCurrent();
            while (mStack.Count > level)
                mStack.RemoveAt(mStack.Count - 1);
            mStack.Add(new KeyValuePair<string, Page>(Name, p));
            Navigate(p);
        }

        Page Current
        {
            get { return mStack.Count == 0 ? null : mStack[mStack.Count - 1].Value; }
        }

        void HideCurrent()
        {
            MMCPageInterface cur = Current as MMCPageInterface;
            if (cur != null)
                cur.OnAfterPageHide();
        }

        void Navigate(Page p)
        {
            MMCPageInterface mp = p as MMCPageInterface;
            if (mp != null)
                mp.OnBeforePageShow();
            mFrame.Navigate(p);
            if (mp != null)
                mp.OnAfterPageShow();
            UpdateCrumbs();
        }

        void UpdateCrumbs()
        {
            mCrumbs.Children.Clear();
            for (int i = 0; i < mStack.Count; i++)
            {
                int level = i;
                Button b = new Button { Content = (i > 0 ? " > " : "") + mStack[i].Key, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                b.Click += (o, e) => BackTo(level);
                mCrumbs.Children.Add(b);
            }
        }

        /// <summary>
        /// Back to the page at the level, dropping those above it.
        /// </summary>
        void BackTo(int level)
        {
            if (level >= mStack.Count - 1)
                return;
            MMCPageInterface cur = Current as MMCPageInterface;
            if (cur != null && !cur.OnBeforePageHide())
                return;
            HideCurrent();
            while (mStack.Count > level + 1)
                mStack.RemoveAt(mStack.Count - 1);
            Navigate(Current);
        }

        // ---------------- MMCInterface ----------------

        /// <summary>
        /// A null page names a view of the page on show (e.g. the settings page's logs): the
        /// bar gets its name and the page stays.
        /// </summary>
        public void SetSecondPage(string PageIcon, string PageName, Page p)
        {
            SetPageAt(1, PageName, p);
        }

        public void SetThirdPage(string PageIcon, string PageName, Page p)
        {
            SetPageAt(2, PageName, p);
        }

        void SetPageAt(int level, string PageName, Page p)
        {
            level = Math.Min(level, mStack.Count);
            if (p != null)
            {
                ShowAt(level, PageName, p);
                return;
            }
            Page cur = Current;
            while (mStack.Count > level)
                mStack.RemoveAt(mStack.Count - 1);
            mStack.Add(new KeyValuePair<string, Page>(PageName, cur));
            UpdateCrumbs();
        }

        public void ReturnPreviosPage()
        {
            BackTo(mStack.Count - 2);
        }

        public Window GetMMCWindow()
        {
            return this;
        }
    }
}
