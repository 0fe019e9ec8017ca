/*
 * Shows the folders attached to the cloud in a list sorted by display name, with actions to
 * attach, refresh, scan for unsynced items, stop sync and detach. The list is rebuilt by
 * LoadAttachedLocalFolders before the page is shown, after an attach dialog succeeds, on refresh,
 * and when a background worker reports back. Per-row buttons find their folder by walking up the
 * visual tree from the clicked element to its ListViewItem. Stop sync and detach are confirmed
 * first and then run as workers in a ProgressWindow. Each worker gets this page as its tracker,
 * and its OnWorkDown call schedules a reload on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Linq;
using PelleNex;
using FolderTmpObj = DesktopAgent.FolderTmpObj;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for AttachedFoldersPage.xaml
    /// </summary>
    public partial class AttachedFoldersPage : Page, MMCPageInterface, AsyncWorkItemTracker
    {
        /// <summary>
        /// Tooltip texts are localized again on every read rather than cached.
        /// </summary>
        public static string FiltersBtnTip { get { return BrandingMgrWin.GetUIString("Show items not synced", 503); } }
        public static string StopSynBtnTip { get { return BrandingMgrWin.GetUIString("Stop sync", 504); } }
        public static string DeleteBtnTip { get { return BrandingMgrWin.GetUIString("Delete", 149); } }
        
        /// <summary>
        /// Console that owns this page; used to open second-level pages and as the owner window of
        /// the attach dialog.
        /// </summary>
        private ManagementConsole mMMC = null;

        /// <summary>
        /// UI constructor
        /// </summary>
        /// <param name="mmc"></param>
        public AttachedFoldersPage(ManagementConsole mmc)
        {
            this.InitializeComponent();   // used to find controls defined within xaml

            mMMC = mmc;

            LocalizePage();
            BrandPage();
        }
        /// <summary>
        /// Branding
        /// </summary>
        private void BrandPage()
        {
            if (CommonUtils.IsWin10DarkMode())
            {
                this.LblNoFldFnd.Foreground = App.DarkModeLightest;
            }
        }
        /// <summary>
        /// Localization
        /// </summary>
        private void LocalizePage()
        {
            this.AddBtnTipHeader.Text = BrandingMgrWin.GetUIString("Attach a Local Folder to the Cloud", 364);
            this.AddBtnTipHint.Text = BrandingMgrWin.GetUIString("Attaching local folders to your Cloud enables anywhere-access and cloud versioning to protect your files.", 239);
            this.FiltersBtnTipHeader.Text = BrandingMgrWin.GetUIString("Exclude a Folder from the Cloud", 365);
            this.FiltersBtnTipHint.Text = BrandingMgrWin.GetUIString("Specify sub-folders that should always be excluded from syncing to the cloud.", 366);
            this.LblNoFldFnd.Content = BrandingMgrWin.GetUIString("No attached folders were found", 573);

            this.AttachNewFolderBtn.Content = BrandingMgrWin.GetUIString("Attach a Local Folder to the Cloud", 364);
        }

        /// <summary>
        /// Shows all items excluded from sync
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExcludedFolders_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the second page with the excluded folders list, reusing the same console.
            mMMC.SetSecondPage("X", BrandingMgrWin.GetUIString("Excluded Folders", 606), new ExcludedFoldersPage(mMMC));
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Hosts a console-style AttachLocalFolderPage in a 550 by 600 modal owned by the
            // console window; the list is reloaded only when ShowModal returns true.
            if (!ModalWindow.ShowModal(
                                        System.Net.WebUtility.HtmlDecode("&#x0171;"),
                                        BrandingMgrWin.GetUIString("Attach a Local Folder to the Cloud", 364),
                                        new AttachLocalFolderPage(),
                                        550, 600, mMMC.GetMMCWindow()
                                        ))
            {
                return; // User has chosen to cancel
            }

            //After attach is done...
            LoadAttachedLocalFolders();
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // The server refresh is skipped for .NET-only clients, and any exception it throws is
            // ignored, so the local list is reloaded in every case.
            if (!PelleNex.ClientOSEnv.DotNetOnlyClient)
            {
                try
                {
                    FileServer.ForceRefresh("/"); 
                }
                catch (Exception)
                {
                }
            }

            LoadAttachedLocalFolders();
        }

        private void ShowNotSynced_Click(object sender, RoutedEventArgs e)
        {
            // A null result means the click did not come from inside a list row, so nothing
            // happens.
            FolderTmpObj fto = GetEventAttchedFolder(e);
            if (fto == null) return;

            // The command channel is started before the scan page opens.
            SysControlCore.StartCommandChannel();

            // The scan page is addressed by this client's instance id and the folder's display
            // name, which is appended URL encoded.
            mMMC.SetSecondPage(
                "=", BrandingMgrWin.GetUIString("Scan", 698),
                // Scan for items not synced to the cloud
                new WebBrowserPage(mMMC, "/management/DeviceSyncScan.aspx?p=1&nr=1&f=c&id="
                                             + PelleNex.ClientCtrl.InstanceId + "&name=" + Uri.EscapeDataString(fto.DisplayName)));
        }

        private void StopSync_Click(object sender, RoutedEventArgs e)
        {
            FolderTmpObj fto = GetEventAttchedFolder(e);
            if (fto == null) return;

            //Confirm before stopping sync
            PopupHelpers.Confirm(
                                    PopupHelpers.PopupAlertTypes.question,
                                    BrandingMgrWin.GetUIString("Are You Sure?", 376),
                                    BrandingMgrWin.GetUIString("Two-way sync on the following folder will be stopped:", 505) 
                                        + "\n\n" + fto.DisplayName + "\n\n"
                                        + BrandingMgrWin.GetUIString("This action will stop the two-way sync but will leave the folder attached.", 506),
                                    BrandingMgrWin.GetUIString("Proceed", 381),
                                    BrandingMgrWin.GetUIString("Cancel", 8),
                                    delegate
                                    {
                                        // Stop sync identifies the folder by display name, while
                                        // detach below uses the full path.
                                        ProgressWindow.ExecuteTaskDialog(new AsyncStopSyncWorker(fto.DisplayName, this),
                                                BrandingMgrWin.GetUIString("Stop Sync", 137), false, true);
                                    }
                                );
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            FolderTmpObj fto = GetEventAttchedFolder(e);
            if (fto != null)
            {
                //Confirm before detach
                PopupHelpers.Confirm(
                                    PopupHelpers.PopupAlertTypes.question,
                                    BrandingMgrWin.GetUIString("Are You Sure?", 376),
                                    BrandingMgrWin.GetUIString("The following folder will be detached:", 379)
                                        + "\n\n" + fto.DisplayName + "\n\n"
                                        + BrandingMgrWin.GetUIString("This action will detach the folder and convert the existing folder into cloud-only.", 380),
                                    BrandingMgrWin.GetUIString("Proceed", 381),
                                    BrandingMgrWin.GetUIString("Cancel", 8),
                                    delegate
                                    {
                                        // The detach worker gets the folder's full path and this
                                        // page as its tracker.
                                        ProgressWindow.ExecuteTaskDialog(new AsyncDetachWorker(fto.FullPath, this),
                                                BrandingMgrWin.GetUIString("Detach", 138), false, true);
                                    }
                                );
            }
            else
            {
                // Reached when the click source has no enclosing list row with a folder object.
                GTrace.TraceI("[Delete_Click]failed: unknown folder path");
            }
        }

        public void ShowAttachedList()
        {
            // Public entry point for reloading the list, used by OnWorkDown.
            LoadAttachedLocalFolders();
        }

        #region MMCPageInterface Members

        //fired before page is to be displayed
        public void OnBeforePageShow()
        {
            // Reloads on every show, so changes made elsewhere appear when the user returns.
            LoadAttachedLocalFolders();
        }

        //fired after page is displayed
        public void OnAfterPageShow()
        {
        }

        //fired before page is to be hidden
        //return true to allow navigation
        public bool OnBeforePageHide()
        {
            return true;  //allow navigation
        }

        //fired after page is hidden
        public void OnAfterPageHide()
        {
        }

        #endregion

        public void OnWorkDown(object Result)
        {
            // Workers may report from any thread, so the reload is queued to the application
            // dispatcher at Background priority, because it touches UI controls.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                           new Action(delegate { ShowAttachedList(); }));
        }
        
        FolderTmpObj GetEventAttchedFolder(RoutedEventArgs e)
        {
            // A null is returned when the source is not a dependency object, when no ListViewItem
            // lies above it, or when the row's content is not a FolderTmpObj.
            DependencyObject dep = e.OriginalSource as DependencyObject;
            if (dep != null)
            {
                // iteratively traverse the visual tree
                while ((dep != null) && !(dep is ListViewItem))
                {
                    dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
                }

                if (dep == null)
                {
                    return null;
                }
                else
                {
                    ListViewItem lvItem = dep as ListViewItem;
                    return lvItem.Content as FolderTmpObj;
                }
            }
            return null;
        }

        /// <summary>
        /// Loads all attached folders and create a list to be shown in mmc
        /// </summary>
        private void LoadAttachedLocalFolders()
        {
            // The DisableClientAttach setting, false when absent, hides both attach buttons; the
            // existing list still loads.
            if (CYNOTIASettings.GetBoolean("DisableClientAttach", false))
            {
                this.AddBtn.Visibility = Visibility.Collapsed;
                this.AttachNewFolderBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.AddBtn.Visibility = Visibility.Visible;
                this.AttachNewFolderBtn.Visibility = Visibility.Visible;
            }

            List<user.GladLinkedFolder> all = AttachedFolders.GetAttachedFolders();
            List<FolderTmpObj> fotos = new List<FolderTmpObj>();
            foreach (user.GladLinkedFolder glf in all)
            {
                // Each row pairs the local folder with its cloud folder; display name and full
                // path come from FolderTmpObj.
                FolderTmpObj fto = new FolderTmpObj(glf.LocalFolder, glf.CloudFolder);
                fotos.Add(fto);
            }
            List<FolderTmpObj> sortedList;

            // Sorted by display name so row order does not depend on the order in which
            // AttachedFolders returns them.
            sortedList = (from i in fotos orderby i.DisplayName select i).ToList();
            // For example, three folders give "3 Attached Folder(s)"; zero gives "0" and the empty
            // panel below.
            this.AttachedFolderCountLabel.Content = "" + fotos.Count + " " + BrandingMgrWin.GetUIString("Attached Folder(s)", 360);
            this.AttachedFoldersList.ItemsSource = sortedList;
            if (fotos.Count == 0)
            {
                this.EmptyPanel.Visibility = Visibility.Visible;
                this.AttachedFoldersList.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.EmptyPanel.Visibility = Visibility.Collapsed;
                this.AttachedFoldersList.Visibility = Visibility.Visible;
            }
        }
    }
}
