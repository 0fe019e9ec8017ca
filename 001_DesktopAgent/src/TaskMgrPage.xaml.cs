/*
 * Lists the client's scheduled tasks and lets the user start, pause, resume or inspect each one.
 * TaskMgrPage binds mTasks to the list once. While the page is shown, a 5-second
 * System.Timers.Timer queues LoadTasks on the UI dispatcher, and LoadTasks merges the client's
 * list into mTasks by TaskId, stamping each entry it sees with the pass's tick count and then
 * dropping an entry that lacks it. Row buttons find their task by walking up the visual tree to
 * the ListViewItem, send the request and reload. DuplicateKeyComparerEx is an ordering helper that
 * never reports two keys as equal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using PelleNex;
using ClientShell;

namespace DesktopAgent
{
    public class DuplicateKeyComparerEx<TKey> : IComparer<TKey> where TKey : IComparable
    {
        #region IComparer<TKey> Members

        /// <summary>
        /// Orders ascending by sign: for x = 3 and y = 5, y.CompareTo(x) is positive, so the
        /// returned value is negative and x comes first. Equal keys return 1 rather than 0, so a
        /// sorted collection using this comparer treats each new key as larger and accepts
        /// duplicates.
        /// </summary>
        public int Compare(TKey x, TKey y)
        {
            int result = y.CompareTo(x); //invert the result
            if (result == 0)
                return 1;   // Handle equality as beeing greater

            return 0 - result; //invert the sign
        }

        #endregion
    }

    public partial class TaskMgrPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Bound once as ItemsSource in the constructor; LoadTasks edits it in place, so existing
        /// rows are updated rather than the whole list being replaced.
        /// </summary>
        ObservableCollection<DisplayScheduledTask> mTasks = new ObservableCollection<DisplayScheduledTask>();

        public TaskMgrPage()
        {
            InitializeComponent();


            BrandPage();
            LocalizePage();

            SchduledTasks.ItemsSource = mTasks;
        }

        private void BrandPage()
        {
            Title = BrandingMgr.ProductName + " " + BrandingMgr.GetUIString("Task Manager", 52);

            BrandingMgr.StyleLinkButton(SettingsBtn);
            BrandingMgr.StyleLinkButton(ApplySettingBtn);
            

        }
       
        private void LocalizePage()
        {
        }

        /// <summary>
        /// Null whenever monitoring is off; StartMonitor creates it and StopMonitor disposes and
        /// clears it.
        /// </summary>
        System.Timers.Timer mTimer = null;

        public void StopMonitor()
        {
            // The null check makes repeated calls harmless.
            if (mTimer != null)
            {
                mTimer.Enabled = false;
                mTimer.Dispose();
                mTimer = null;
            }
        }

        private void StartMonitor()
        {
            // Turns on EnableQuickTaskTrack, loads once at once, then reloads every 5000 ms until
            // StopMonitor runs.
            ClientRequest.EnableQuickTaskTrack(true);
            LoadTasks();


            mTimer = new System.Timers.Timer(5000);
            mTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            mTimer.AutoReset = true;
            mTimer.Enabled = true;
        }

        private void OnTimedEvent(Object source,
                             System.Timers.ElapsedEventArgs e)
        {

            // Elapsed fires on a thread-pool thread, so LoadTasks, which changes the bound
            // collection and a label, is queued onto the UI dispatcher.
            Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                LoadTasks();
            }));

        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            FitWindow();
        }

        public bool mShowBGTask = false;


        private void ApplySettings_Click(object sender, RoutedEventArgs e)
        {
            // Reloads so the new filter applies at once, then reuses the cancel handler to switch
            // back to the task list.
            mShowBGTask = ShowBGTask.IsChecked.Value;
            LoadTasks();
            CancelSettings_Click(sender, e); 
        }

        private void CancelSettings_Click(object sender, RoutedEventArgs e)
        {
            TasksPanel.Visibility = Visibility.Visible;
            SettingsPanel.Visibility = Visibility.Collapsed;
        }

        private void StartNow_Click(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the element clicked inside the row template; walking up through
            // VisualTreeHelper.GetParent reaches the ListViewItem whose Content is the bound
            // DisplayScheduledTask. A click with no ListViewItem above it does nothing.
            DependencyObject dep = e.OriginalSource as DependencyObject;

            if (dep != null)
            {
                while ((dep != null))
                {
                    if (dep is ListViewItem)
                    {
                        ListViewItem item = dep as ListViewItem;
                        DisplayScheduledTask task = item.Content as DisplayScheduledTask;
                        ClientRequest.StartNowScheduledTask(task.TaskId);
                        LoadTasks();

                        return;
                    }

                    dep = VisualTreeHelper.GetParent(dep);
                }
            }
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            // Same row lookup as StartNow_Click, followed by a pause request for that task.
            DependencyObject dep = e.OriginalSource as DependencyObject;

            if (dep != null)
            {
                while ((dep != null))
                {
                    if (dep is ListViewItem)
                    {
                        ListViewItem item = dep as ListViewItem;
                        DisplayScheduledTask task = item.Content as DisplayScheduledTask;
                        ClientRequest.PauseScheduledTask(task.TaskId);
                        LoadTasks();

                        return;
                    }

                    dep = VisualTreeHelper.GetParent(dep);
                }
            }
        }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            // Same row lookup as StartNow_Click, followed by a resume request for that task.
            DependencyObject dep = e.OriginalSource as DependencyObject;

            if (dep != null)
            {
                while ((dep != null))
                {
                    if (dep is ListViewItem)
                    {
                        ListViewItem item = dep as ListViewItem;
                        DisplayScheduledTask task = item.Content as DisplayScheduledTask;
                        ClientRequest.ResumeScheduledTask(task.TaskId);
                        LoadTasks();

                        return;
                    }

                    dep = VisualTreeHelper.GetParent(dep);
                }
            }
        }

        /// <summary>
        /// Each read looks the caption up again through BrandingMgr.GetUIString; nothing is cached.
        /// </summary>
        public static string StartNowStr
        {
            get
            {
                return BrandingMgr.GetUIString("Start Now", 90);
            }
        }

        public static string ResumeStr
        {
            get
            {
                return BrandingMgr.GetUIString("Resume", 93);
            }
        }

        public static string PauseStr
        {
            get
            {
                return BrandingMgr.GetUIString("Pause", 91);
            }
        }

        public static string DetailsStr
        {
            get
            {
                return BrandingMgr.GetUIString("Details", 607);
            }
        }


        private void Details_Click(object sender, RoutedEventArgs e)
        {
            // Same row lookup; the task's description becomes the title of a SingleTaskPage opened
            // as the host's third page, which needs SetParent to have run.
            DependencyObject dep = e.OriginalSource as DependencyObject;

            if (dep != null)
            {
                while ((dep != null))
                {
                    if (dep is ListViewItem)
                    {
                        ListViewItem item = dep as ListViewItem;
                        DisplayScheduledTask task = item.Content as DisplayScheduledTask;
                        mParent.SetThirdPage(WebUtility.HtmlDecode("&#XF2;"), task.TaskDesc,
                        new SingleTaskPage(task.TaskId,task.TaskDesc));

                        return;
                    }

                    dep = VisualTreeHelper.GetParent(dep);
                }
            }

        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            TasksPanel.Visibility = Visibility.Collapsed;
            SettingsPanel.Visibility = Visibility.Visible;
        }

        private void LoadTasks()
        {
            // The stamp for this pass: every entry matched or added below gets it, and any entry
            // left with an older stamp is stale.
            long UpdateVersion = Environment.TickCount;

            List<CYNOTIACheduledTask> items = ClientRequest.GetScheduleTasks();
            // A null reply counts as an empty list, so every shown task becomes stale.
            if (items == null)
                items = new List<CYNOTIACheduledTask>();



            foreach (CYNOTIACheduledTask witem in items)
            {
                //filter
                if (mShowBGTask == false)
                {
                    if (string.Compare(witem.TaskDesc, "System Cache Refresh Task", true) == 0)
                    {
                        continue;
                    }
                    if (string.Compare(witem.TaskDesc, "System Update Task", true) == 0)
                    {
                        continue;
                    }

                    if (string.Compare(witem.TaskDesc, "Explorer Preview Task", true) == 0)
                    {
                        continue;
                    }
                }

                DisplayScheduledTask dt = null;

                foreach (DisplayScheduledTask display in mTasks)
                {
                    // Matched by TaskId with a case-sensitive compare, searching mTasks linearly
                    // for each incoming task.
                    if (string.Compare(display.TaskId, witem.TaskId) == 0)
                    {
                        dt = display;
                        break;
                    }
                }

                if (dt != null)
                {
                    // An existing entry is updated in place, keeping its row and position.
                    dt.Update(witem);
                    dt.UpdateVersion = UpdateVersion;
                }
                else
                {
                    dt = new DisplayScheduledTask(witem);
                    dt.UpdateVersion = UpdateVersion;
                    // New tasks go to the end of the list.
                    mTasks.Add(dt);
                }
            }


            // The loop stops after one removal because changing the collection invalidates the
            // foreach enumerator. Example: shown A, B, C and reply A; this pass removes B, and the
            // next timed pass, 5 seconds later, removes C.
            foreach (DisplayScheduledTask dsp in mTasks)
            {
                try
                {
                    if (dsp.UpdateVersion != UpdateVersion)
                    {
                        mTasks.Remove(dsp);
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }

            // The count is taken after this pass, so it includes any stale entries still waiting
            // for removal.
            TaskCountLabel.Content = mTasks.Count + " Task(s)";
        }

        private void FitWindow()
        {
        }

        #region MMCPage
        public void OnBeforePageShow()
        {

            // Monitoring starts before the page shows and stops only after it is hidden.
            StartMonitor();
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
            StopMonitor();
        }

        private MMCPageHostWndInterface mParent = null;
        public void SetParent(MMCPageHostWndInterface p)
        {
            // Details_Click opens its page through this host, so it needs this call first.
            mParent = p;
        }
        #endregion
    }

}
