/*
 * Shows the folders attached to the cloud and lets the user attach, exclude, scan, stop two-way
 * sync on, or detach them. LoadAttachedLocalFolders fetches the attached folders from
 * ClientRequest, wraps each one in a FolderTmpObj and binds the sorted list. It runs when the host
 * shows the page, on refresh, after the attach dialog, and when a background task reports through
 * OnWorkDown. Row buttons find their folder by walking up from the clicked element to its
 * ListViewItem. The host must call SetParent before any handler that uses mParent runs.
 */
using System.Linq;
using ClientShell;

#pragma warning disable 1591

namespace DesktopAgent {
    
    
    public partial class AttachedFoldersPage : System.Windows.Controls.Page, MMCPageInterface, PelleNex.AsyncWorkItemTracker {
        
        
        /// <summary>
        /// Each read asks BrandingMgr again, so no tooltip text is cached on the page.
        /// </summary>
        public static string FiltersBtnTip
        {
            get
            {
                return BrandingMgr.GetUIString("Show items not synced", 503);
            }
        }

        public static string StopSynBtnTip
        {
            get
            {
                return BrandingMgr.GetUIString("Stop sync", 504);
            }
        }

        public static string DeleteBtnTip
        {
            get
            {
                return BrandingMgr.GetUIString("Delete", 149);
            }
        }

        //MMC
        MMCPageHostWndInterface mParent = null;

        /// <summary>
        /// Localization has to come after InitializeComponent, because it writes into the named
        /// controls that call creates.
        /// </summary>
        public AttachedFoldersPage()
        {
            this.InitializeComponent();
            LocalizePage();
        }

        private void LocalizePage()
        {
            AddBtnTipHeader.Text = BrandingMgr.GetUIString("Attach a Local Folder to the Cloud", 364);
            AddBtnTipHint.Text = BrandingMgr.GetUIString("Attaching local folders to your Cloud enables anywhere-access and cloud versioning to protect your files.", 239);
            FiltersBtnTipHeader.Text = BrandingMgr.GetUIString("Exclude a Folder from the Cloud", 365);
            FiltersBtnTipHint.Text = BrandingMgr.GetUIString("Specify sub-folders that should always be excluded from syncing to the cloud.", 366);
            LblNoFldFnd.Content = BrandingMgr.GetUIString("No attached folders were found", 573);
            AttachNewFolderBtn.Content = BrandingMgr.GetUIString("Attach a Local Folder to the Cloud", 364);
        }

        private void ExcludedFolders_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Replaces the host's second pane with a new ExcludedFoldersPage; this needs mParent
            // to be set by SetParent first.
            mParent.SetSecondPage("X", BrandingMgr.GetUIString("Excluded Folders", 606), new DesktopAgent.ExcludedFoldersPage());
        }

        private void Add_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Opens the attach dialog at 550 by 600 over the host's window; the list reloads
            // unless the dialog result compares equal to false.
            if (ModalWindow.ShowModal(System.Net.WebUtility.HtmlDecode("&#x0171;"), BrandingMgr.GetUIString("Attach a Local Folder to the Cloud", 364), new DesktopAgent.AttachLocalFolderPage(), 550, 600, mParent.GetMMCWindow()) == false)
                return;

            LoadAttachedLocalFolders();
        }

        private void RefreshBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadAttachedLocalFolders();
        }

        private void ShowNotSynced_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Null means the click did not come from inside a list row, so nothing happens.
            FolderTmpObj fto = GetEventAttchedFolder(e);
            if (fto == null)
                return;

            // DisplayName holds the cloud folder name and is escaped with EscapeDataString so
            // spaces or ampersands cannot break the query string.
            mParent.SetSecondPage("=", BrandingMgr.GetUIString("Scan", 698), new DesktopAgent.WebBrowserPage("/management/DeviceSyncScan.aspx?p=1&nr=1&f=c&id=" + CurrentSession.InstanceId + "&name=" + System.Uri.EscapeDataString(fto.DisplayName)));
        }

        private void StopSync_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FolderTmpObj fto = GetEventAttchedFolder(e);
            if (fto == null)
                return;

            // Nothing is stopped unless the user picks Proceed; the callback then runs the stop
            // task with the cloud folder name.
            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question, BrandingMgr.GetUIString("Are You Sure?", 376), BrandingMgr.GetUIString("Two-way sync on the following folder will be stopped:", 505) + "\n\n" + fto.DisplayName + "\n\n" + BrandingMgr.GetUIString("This action will stop the two-way sync but will leave the folder attached.", 506),
            BrandingMgr.GetUIString("Proceed", 381), BrandingMgr.GetUIString("Cancel", 8), () =>
            {
                // The page passes itself to the task as its tracker; its OnWorkDown reloads the
                // list.
                ProgressWindow.ExecuteTaskDialog(new DesktopAgent.AsyncStopTwoWaySync(fto.DisplayName, this), BrandingMgr.GetUIString("Stop Sync", 137), false, true);
            }
            );
        }

        private void Delete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unlike the other row actions, a click outside a row is traced before returning.
            FolderTmpObj fto = GetEventAttchedFolder(e);
            if (fto == null)
            {
                PelleNex.GTrace.TraceI("[Delete_Click]failed: unknown folder path");
                return;
            }

            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question, BrandingMgr.GetUIString("Are You Sure?", 376), BrandingMgr.GetUIString("The following folder will be detached:", 379) + "\n\n" + fto.DisplayName + "\n\n" + BrandingMgr.GetUIString("This action will detach the folder and convert the existing folder into cloud-only.", 380),
                BrandingMgr.GetUIString("Proceed", 381), BrandingMgr.GetUIString("Cancel", 8), () =>
                {
                    // Detach uses FullPath, the local folder, while stop-sync uses DisplayName,
                    // the cloud folder.
                    ProgressWindow.ExecuteTaskDialog(new DesktopAgent.AsyncDetach(fto.FullPath, this), BrandingMgr.GetUIString("Detach", 138), false, true);
                }
            );
        }

        /// <summary>
        /// Public way to reload the list; OnWorkDown calls it on the UI thread.
        /// </summary>
        public void ShowAttachedList()
        {
            LoadAttachedLocalFolders();
        }

        #region MMC

        /// <summary>
        /// Reloads every time the host is about to show the page, so the list picks up changes made
        /// elsewhere.
        /// </summary>
        public void OnBeforePageShow()
        {
            LoadAttachedLocalFolders();
        }

        public void OnAfterPageShow()
        {            
        }

        public bool OnBeforePageHide()
        {
            return true;
        }

        public void OnAfterPageHide()
        {            
        }

        public void SetParent(MMCPageHostWndInterface p)
        {
            mParent = p;
        }

        #endregion

        /// <summary>
        /// May be called from a worker thread, so the reload is queued on the application
        /// dispatcher at Background priority rather than touching controls directly; Result is not
        /// used.
        /// </summary>
        public void OnWorkDown(object Result)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
            {
                ShowAttachedList();
            }));
        }

        /// <summary>
        /// Walks the visual tree upward from the element that raised the event until it meets the
        /// enclosing ListViewItem, and returns that item's Content as a FolderTmpObj. A source that
        /// is not a DependencyObject, no enclosing row, or other content gives null.
        /// </summary>
        FolderTmpObj GetEventAttchedFolder(System.Windows.RoutedEventArgs e )
        {
            var dObj = e.OriginalSource as System.Windows.DependencyObject;
            if (dObj == null)
                return null;

            for (var currentObject = dObj;
                 currentObject != null;
                 currentObject = System.Windows.Media.VisualTreeHelper.GetParent(currentObject))
            {
                if (currentObject is System.Windows.Controls.ListViewItem)
                {
                    System.Windows.Controls.ListViewItem lvi = currentObject as System.Windows.Controls.ListViewItem;

                    return lvi.Content as FolderTmpObj;
                }
            }
            return null;
        }
        void LoadAttachedLocalFolders()
        {
            //Load the clould folder setting
            bool DisableClientAttach = PelleNex.CYNOTIASettings.GetBoolean("DisableClientAttach", false);
            // When DisableClientAttach is true, both attach buttons are collapsed; the setting is
            // re-read on each load, so a change takes effect at the next refresh.
            if( DisableClientAttach == true )
            {
                AddBtn.Visibility = System.Windows.Visibility.Collapsed;
                AttachNewFolderBtn.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                AddBtn.Visibility = System.Windows.Visibility.Visible;
                AttachNewFolderBtn.Visibility = System.Windows.Visibility.Visible;
            }

            // A null result is handled like an empty list: the count shows 0 and the empty panel
            // appears.
            System.Collections.Generic.List<user.GladLinkedFolder> fList = ClientRequest.GetAttachedFolders();
            var fOtherList = new System.Collections.Generic.List<FolderTmpObj>();

            if (fList != null)
                foreach (user.GladLinkedFolder k in fList)
                {
                    string localFolder = k.LocalFolder;
                    // A LocalFolder holding several paths joined by '|' is shown by its first one
                    // only; for example, C:\Docs|D:\Docs becomes C:\Docs.
                    if (localFolder.Contains("|"))
                    {
                        string[] localFolders = localFolder.Split('|');
                        if (localFolders.Length > 1) {
                            localFolder = localFolders[0];
                        }
                    }

                    // The local path goes into FullPath and the cloud folder into DisplayName.
                    FolderTmpObj fto = new FolderTmpObj(localFolder, k.CloudFolder);
                    fOtherList.Add(fto);
                }
            AttachedFolderCountLabel.Content = fOtherList.Count + " " + BrandingMgr.GetUIString("Attached Folder(s)", 360);

            // Rows are sorted by cloud folder name with the default string comparer; the count
            // label is set from the same items either way.
            var orderedList = fOtherList.OrderBy(o => o.DisplayName).ToList();
            this.AttachedFoldersList.ItemsSource = orderedList;

            // Exactly one of the empty panel and the list is visible.
            if( fOtherList.Count == 0 )
            {
                EmptyPanel.Visibility = System.Windows.Visibility.Visible;
                AttachedFoldersList.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                EmptyPanel.Visibility = System.Windows.Visibility.Collapsed;
                AttachedFoldersList.Visibility = System.Windows.Visibility.Visible;
            }
        }
        
    }
}

#pragma warning restore 1591
