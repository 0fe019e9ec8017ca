using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PelleNex;

namespace DesktopAgent
{
    /// <summary>
    /// A small window with a running progress bar that stays open while a work item runs on a
    /// background thread.
    /// </summary>
    public class ProgressWindow : Window
    {
        AsyncWorkItem mTask;

        ProgressWindow(AsyncWorkItem task, string title, bool showCancel)
        {
            mTask = task;
            Title = title;
            Width = 360;
            Height = 140;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(20);
            panel.Children.Add(new TextBlock() { Text = title, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new ProgressBar() { IsIndeterminate = true, Height = 12 });
            if (showCancel)
            {
                Button cancel = new Button() { Content = BrandingMgr.CancelLabel, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 80, Margin = new Thickness(0, 10, 0, 0) };
                cancel.Click += (s, e) => Close();
                panel.Children.Add(cancel);
            }
            Content = panel;
            Loaded += (s, e) => Run();
        }

        void Run()
        {
            Thread t = new Thread(() =>
            {
                try
                {
                    mTask.DoWork();
                }
                catch (System.Exception ex)
                {
                    GAgentTrace.TraceException("[ProgressWindow]", ex);
                }
                Dispatcher.BeginInvoke((System.Action)(() => { if (IsVisible) Close(); }));
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs Task with the window shown over the console; Modal waits until the work is done.
        /// </summary>
        public static void ExecuteTaskDialog(AsyncWorkItem Task, string Title, bool ShowCancel, bool Modal)
        {
            ProgressWindow w = new ProgressWindow(Task, Title, ShowCancel);
            w.Owner = ManagementConsole.GetTopWindow();
            if (Modal)
                w.ShowDialog();
            else
                w.Show();
        }
    }
}
