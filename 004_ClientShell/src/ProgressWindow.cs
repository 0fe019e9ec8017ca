/*
 * Shows a small window and, once it has loaded, runs the work item's DoWork on a new background
 * STA thread. When DoWork returns or throws, the window is closed through its dispatcher.
 * ExecuteTask returns right after showing the window, while ExecuteTaskDialog blocks the caller
 * until the work has finished and the window has closed.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PelleNex;

namespace ClientShell
{
    /// <summary>
    /// Runs a work item off the UI thread while a small window shows its title and a progress
    /// bar; the window closes when the work is done.
    /// </summary>
    public class ProgressWindow : Window
    {
        readonly AsyncWorkItem mWork;

        ProgressWindow(AsyncWorkItem work, string Title, bool Cancelable, bool Indeterminate)
        {
            mWork = work;
            this.Title = Title;
            Width = 380;
            Height = 120;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = Cancelable ? WindowStyle.ToolWindow : WindowStyle.SingleBorderWindow;
            StackPanel sp = new StackPanel();
            sp.Margin = new Thickness(16);
            sp.Children.Add(new TextBlock { Text = Title, Margin = new Thickness(0, 0, 0, 8) });
            sp.Children.Add(new ProgressBar { Height = 12, IsIndeterminate = Indeterminate });
            Content = sp;
            // Work starts on Loaded, so the window is on screen before DoWork begins.
            Loaded += (s, e) => Start();
        }

        void Start()
        {
            Thread t = new Thread(() =>
            {
                try
                {
                    mWork.DoWork();
                }
                catch (Exception ex)
                {
                    // An exception from DoWork is traced and does not keep the window open; the
                    // close below still runs.
                    GTrace.TraceException("[ProgressWindow]", ex);
                }
                // Close must run on the window's own thread, so it is queued to the dispatcher
                // instead of being called from the worker.
                Dispatcher.BeginInvoke(new Action(Close));
            });
            // As a background thread, the worker doesn't keep the process alive if the application
            // exits mid-work.
            t.IsBackground = true;
            // STA lets the work item use components that require a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void ExecuteTask(AsyncWorkItem work, string Title, bool Cancelable, bool Indeterminate)
        {
            new ProgressWindow(work, Title, Cancelable, Indeterminate).Show();
        }

        public static void ExecuteTaskDialog(AsyncWorkItem work, string Title, bool Cancelable, bool Indeterminate)
        {
            new ProgressWindow(work, Title, Cancelable, Indeterminate).ShowDialog();
        }
    }
}
