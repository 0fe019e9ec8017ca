using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelleNex;

namespace ClientShell
{
    /// <summary>
    /// The transfer tracker other processes ask for (CommandWindow code 101, "a|b|c|d"): one
    /// small window listing the tracked transfers, each line "b: c (d)".
    /// </summary>
    public static class TaskStatus
    {
        static Window mWindow = null;
        static ListBox mList = null;
        static readonly Dictionary<string, string> mItems = new Dictionary<string, string>();

        /// <summary>
        /// Id (with its "@" prefix), name, state and detail of one transfer; a later call with
        /// the same id replaces its line.
        /// </summary>
        public static void Track(string Id, string Name, string State, string Detail)
        {
            mItems[Id] = Name + ": " + State + (string.IsNullOrEmpty(Detail) ? "" : " (" + Detail + ")");
            if (mWindow == null)
            {
                mList = new ListBox();
                mWindow = new Window { Title = BrandingMgrBase.ProductName, Width = 420, Height = 240, Content = mList, Topmost = true };
                mWindow.Closed += (s, e) => { mWindow = null; mItems.Clear(); };
                mWindow.Show();
            }
            mList.ItemsSource = new List<string>(mItems.Values);
        }
    }

    /// <summary>
    /// A window that follows one scheduled task until it has no pending subtasks; Cancel deletes
    /// the task.
    /// </summary>
    public class SingleTaskTrack
    {
        readonly string mTaskId;
        readonly Window mWindow;
        readonly TextBlock mText = new TextBlock { Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
        readonly DispatcherTimer mTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        SingleTaskTrack(string TaskId, string Title)
        {
            mTaskId = TaskId;
            Button cancel = new Button { Content = BrandingMgrWin.GetUIString("Cancel", 8), Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Right };
            cancel.Click += (s, e) => ClientCtrl.AddSTAWorkItem(new AsyncCancelTask(this));
            DockPanel dp = new DockPanel();
            DockPanel.SetDock(cancel, Dock.Bottom);
            dp.Children.Add(cancel);
            dp.Children.Add(mText);
            mWindow = new Window { Title = Title, Width = 380, Height = 160, Content = dp };
            mTimer.Tick += (s, e) => Refresh();
            mWindow.Closed += (s, e) => mTimer.Stop();
        }

        /// <summary>
        /// Opens the tracker of the task; with Show the window is shown at once.
        /// </summary>
        public static SingleTaskTrack Track(string TaskId, string Title, bool Show)
        {
            SingleTaskTrack t = new SingleTaskTrack(TaskId, Title);
            t.Refresh();
            t.mTimer.Start();
            if (Show)
                t.mWindow.Show();
            return t;
        }

        void Refresh()
        {
            int State = 0, TotalSub = 0, Pending = 0, Processed = 0, Running = 0, Ignored = 0, Failed = 0;
            if (!PelleNex.TaskScheduler.GetTaskStateEx(mTaskId, ref State, ref TotalSub, ref Pending, ref Processed, ref Running, ref Ignored, ref Failed))
            {
                mWindow.Close();
                return;
            }
            mText.Text = Processed + " / " + TotalSub + ", " + Failed + " failed";
            if (Pending == 0 && Running == 0)
                mWindow.Close();
        }

        public void CancelTask()
        {
            PelleNex.TaskScheduler.DeleteTask(mTaskId);
            mWindow.Close();
        }
    }
}
