/*
 * Lists the files this machine has locked, with an unlock action for each one. Loading is gated by
 * the _loaded flag: LoadLockedFiles does nothing while the flag is set, so every reload path
 * clears it first. A timer reloads the list every three seconds, but only between OnAfterPageShow,
 * which starts it, and OnBeforePageHide, which stops it. Rows map back to their FileLock through a
 * visual-tree walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using PelleNex;

namespace ClientShell
{
    public partial class LockedFilesPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Ticks every 3 seconds, and each tick queues a forced reload.
        /// </summary>
        private DispatcherTimer mDispatcherTimer;

        public static string StrUnlock
        {
            get { return BrandingMgrWin.GetUIString("Unlock", 534); }
        }
        public SolidColorBrush dynamicTextColor { get; set; }

        public LockedFilesPage()
        {
            this.dynamicTextColor = new SolidColorBrush(Color.FromRgb(40, 40, 40));
            _loaded = false;
            this.InitializeComponent();
            mDispatcherTimer = new DispatcherTimer();
            mDispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
            LocalizePage();

            if (CommonUtils.IsWin10DarkMode())
            {
                this.dynamicTextColor = App.DarkModeLightest;
                this.LblNoFldFnd.Foreground = App.DarkModeLightest;
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The reload is queued at Background priority, so it runs after any dispatcher work of
            // higher priority.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // As with the refresh button, the loaded flag is cleared so the list is read again.
                _loaded = false;
                LoadLockedFiles();
            }));
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared first, because otherwise LoadLockedFiles would return at once
            // and nothing would be refreshed.
            _loaded = false;
            LoadLockedFiles();
        }

        private void UnlockBtn_Click(object sender, RoutedEventArgs e)
        {
            FileLock fl = GetEventLock(e);
            if (null == fl) return;

            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question,
                                 BrandingMgrWin.GetUIString("Are You Sure?", 376),
                                 BrandingMgrWin.GetUIString("This action will unlock the following file:", 533)
                                 + "\n\n" + fl.FileUri,
                                 BrandingMgrWin.GetUIString("Unlock", 534),
                                 BrandingMgrWin.GetUIString("Cancel", 8), () =>
            {
                // The file is unlocked by its URI and a reload is then forced, so the unlocked
                // file leaves the list.
                FileLockMgr.UnlockFile(fl.FileUri);
                _loaded = false;
                LoadLockedFiles();
            });
        }

        public void OnBeforePageShow()
        {
            // _loaded is not cleared here, so after the first load, showing the page keeps the
            // existing list until the next timer tick or a refresh.
            LoadLockedFiles();
        }

        public void OnAfterPageShow()
        {
            mDispatcherTimer.Start();
        }

        public bool OnBeforePageHide()
        {
            mDispatcherTimer.Stop();
            return true;
        }

        public void OnAfterPageHide()
        {
        }

        private void LocalizePage()
        {
            this.LblNoFldFnd.Content = BrandingMgrWin.GetUIString("No locked files were found", 574);
            this.RefreshBtnTipHeader.Text = BrandingMgrWin.GetUIString("Refresh", 89);
        }

        /// <summary>
        /// This is true once a load has finished, and it makes LoadLockedFiles return immediately.
        /// </summary>
        bool _loaded = false;
        private void LoadLockedFiles()
        {
            if (_loaded) return;
            List<FileLock> locks = FileLockMgr.GetAllLockedFilesFromThisBox();
            List<FileLock> newLocks = new List<FileLock>();
            // A null result is treated as having no locks, which leaves newLocks empty.
            if(null!=locks)
             newLocks = locks.OrderBy(o => o.FileUri).ToList();

            foreach(FileLock lk in newLocks)
            {
                // The icon is chosen from the file's extension, for example ".pdf" for
                // "report.pdf", and its code is stored on the lock for the row to display.
                FileIcon fi = new FileIcon(System.IO.Path.GetExtension(lk.FileUri));
                lk.FileExt = fi.IconCode;                
            }

            LockedFilesCountLabel.Content = BrandingMgrWin.GetUIString("[N] Locked File(s)", 537).Replace("[N]", newLocks.Count.ToString());
            LockedFilesList.ItemsSource = newLocks;

            // The flag is set before the panels are switched, so the empty case also counts as
            // loaded.
            _loaded = true;
            if (newLocks.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                LockedFilesList.Visibility = Visibility.Hidden;
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Hidden;
                LockedFilesList.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns the FileLock bound to the nearest ListViewItem above the clicked element, or
        /// null when there is none.
        /// </summary>
        private FileLock GetEventLock(RoutedEventArgs e)
        {
            DependencyObject dependencyObject = e.OriginalSource as DependencyObject;
            if (dependencyObject != null)
            {
                for (DependencyObject parent = dependencyObject; parent != null; parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is ListViewItem)
                    {
                        ListViewItem item = parent as ListViewItem;
                        return item.Content as FileLock;
                    }
                }
            }
            return null;
        }

    }
}
