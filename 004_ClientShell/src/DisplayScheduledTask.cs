/*
 * Wraps one scheduled-task record for WPF data binding. The constructor copies the record's
 * fields, and Update later copies any field that differs and raises PropertyChanged for that field
 * and for the computed properties that read it. The computed properties turn TaskState and the
 * counters into display values: a glyph, a color string, button visibilities, progress numbers and
 * a relative start time. They are recomputed on every get. TaskMgrPage creates one instance per
 * task and calls Update on each refresh, so rows change in place.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PelleNex;

namespace ClientShell
{
    public class DisplayScheduledTask: INotifyPropertyChanged
    {
        /// <summary>
        /// Copies the record's fields once. Running stays 0 until the first Update copies it.
        /// </summary>
        public DisplayScheduledTask(CYNOTIACheduledTask wst)
        {
            TaskDesc = wst.TaskDesc;
            TaskId = wst.TaskId;
            TaskState = wst.TaskState;
            Total = wst.Total;
            Pending = wst.Pending;
            Failed = wst.Failed;
            StartTime = wst.StartTime;
            LastRunTime = wst.LastRunTime;
        }

        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskDesc { get; set; }
        /// <summary>
        /// Task state code read by the computed properties below. Codes 0 through 5 each have their
        /// own branch, named in the branch comments, and any other value takes each property's
        /// fallback branch.
        /// </summary>
        public int TaskState { get; set; }
        public int Total { get; set; }
        public int Pending { get; set; }
        public int Failed { get; set; }
        public int Running { get; set; }
        public string StartTime { get; set; }
        public string LastRunTime { get; set; }

        /// <summary>
        /// Gives the time until StartTime, measured from DateTime.Now and truncated to whole units:
        /// seconds under a minute, minutes under an hour, hours under a day, and the raw string
        /// beyond that. A start time in the past makes ts negative, so it lands in the first branch
        /// and shows "now". Example: 90 seconds ahead is 1.5 minutes, which fails the first test,
        /// passes TotalHours &lt; 1 and returns "1 Minutes". A null or empty StartTime is returned
        /// as it is.
        /// </summary>
        public string DisplayStartTime
        {
            get
            {
                if (string.IsNullOrEmpty(StartTime))
                    return StartTime;

                try
                {
                    // DateTime.Parse reads the text with the current culture. Text it cannot read
                    // throws, and the catch below then returns the exception message in place of a
                    // time.
                    DateTime st = DateTime.Parse(StartTime);
                    TimeSpan ts = st - DateTime.Now;

                    if (ts.TotalMinutes < 1)
                    {
                        if (ts.TotalSeconds < 1)
                            return "now";
                        else
                            return ((int)(ts.TotalSeconds)).ToString() + " Seconds";
                    }
                    else if (ts.TotalHours < 1)
                    {
                        return ((int)(ts.TotalMinutes)).ToString() + " Minutes";
                    }
                    else if (ts.TotalDays < 1)
                    {
                        return ((int)(ts.TotalHours)).ToString() + " Hours";
                    }
                    else
                        return StartTime;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
        }

        /// <summary>
        /// Maps TaskState to a single character by decoding a numeric HTML character reference.
        /// States 4 and 5 share one character, and unknown codes get the fallback. Because the
        /// value is recomputed on each get, Update must raise its change notice whenever TaskState
        /// changes.
        /// </summary>
        public string TaskStateIcon
        {
            get
            {
                if (TaskState == 0)
                {
                    // NO_TASK
                    return WebUtility.HtmlDecode("&#xc4;"); // CrossBox
                }
                else if (TaskState == 3)
                {
                    // READY
                    return WebUtility.HtmlDecode("&#x10F;"); // Paused
                }
                else if (TaskState == 2)
                {
                    // DISABLED
                    return WebUtility.HtmlDecode("&#x10E;"); // Disabled
                }
                else if (TaskState == 1)
                {
                    // RUNNING
                    return WebUtility.HtmlDecode("&#x10D;"); // Running
                }
                else if (TaskState == 4)
                {
                    // QUEUED
                    return WebUtility.HtmlDecode("&#xF9;"); // CalendarDay
                }
                else if (TaskState == 5)
                {
                    // IN_PROGRESS
                    return WebUtility.HtmlDecode("&#xF9;"); // CalendarDay
                }
                else
                    return WebUtility.HtmlDecode("&#x133;"); // Question Box
            }
        }

        /// <summary>
        /// Stamp set by TaskMgrPage.LoadTasks to that pass's tick count. An entry whose stamp
        /// differs from the current pass was not in the latest fetch and gets removed.
        /// </summary>
        public long UpdateVersion { get; set; }

        /// <summary>
        /// Builds a new brush from the branding color on every get.
        /// </summary>
        public SolidColorBrush ProgressColor
        {
            get
            {
                return new SolidColorBrush(BrandingMgr.GetColor(BrandingMgr.EnumColors.Sky));
            }
        }

        /// <summary>
        /// The empty setter accepts writes and discards them, so reads keep returning the branding
        /// color.
        /// </summary>
        public System.Windows.Media.Brush BtnColor
        {
            get
            {
                return new SolidColorBrush(BrandingMgr.GetColor(BrandingMgr.EnumColors.White));
            }
            set { }
        }

        /// <summary>
        /// Returns a hex color string for each TaskState, in the same branch order as
        /// TaskStateIcon. States 4 and 5 share a value, and unknown codes get the fallback.
        /// </summary>
        public string IconColor
        {
            get
            {
                if (TaskState == 0)
                {
                    // NO_TASK
                    return "#008080";
                }
                else if (TaskState == 3)
                {
                    // READY
                    return "#800000";
                }
                else if (TaskState == 2)
                {
                    // DISABLED
                    return "#808000";
                }
                else if (TaskState == 1)
                {
                    // RUNNING
                    return "#004080";
                }
                else if (TaskState == 4)
                {
                    // QUEUED
                    return "#004000";
                }
                else if (TaskState == 5)
                {
                    // IN_PROGRESS
                    return "#004000";
                }
                else
                    return "#400000";
            }
        }

        /// <summary>
        /// Progress scale: Total, or 100 when Total is zero or negative, so the scale never drops
        /// to zero. Progress returns 0 in that same case.
        /// </summary>
        public int TotalProgress
        {
            get
            {
                if (Total <= 0)
                    return 100;
                return Total;
            }
        }

        /// <summary>
        /// Completed count: Total minus Pending, Failed and Running, capped at Total. Example:
        /// Total 10, Pending 3, Failed 1 and Running 2 give 4. When Total is 0 or less it returns 0
        /// before subtracting. The empty setter discards writes.
        /// </summary>
        public int Progress
        {
            get
            {
                if (Total <= 0)
                    return 0;
                int p = Total - Pending - Failed - Running;
                if (p > Total)
                    return Total;
                return p;
            }
            set { }
        }
        /// <summary>
        /// Joins the raw counters in the order Total, Pending, Failed, Running, for example "10, 3,
        /// 1, 2".
        /// </summary>
        public string TaskStatus
        {
            get
            {
                return Total.ToString() + ", " +
                    Pending.ToString() + ", " +
                    Failed.ToString() + ", " +
                    Running.ToString();
            }
        }

        /// <summary>
        /// Hidden when there is no total, when Progress is 0, or in state 2. Update raises this
        /// after any counter or state change because all three inputs can move.
        /// </summary>
        public Visibility Visible
        {
            get
            {
                if (Total <= 0 || Progress == 0 || TaskState == 2)
                    return Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
            set { }
        }

        /// <summary>
        /// Picks white under Windows dark mode and black otherwise, checking the mode on each get.
        /// The empty setter discards writes.
        /// </summary>
        public Brush DataColor
        {
            get
            {
                if (CommonUtils.IsWin10DarkMode())
                {
                    return Brushes.White;
                }
                else
                {
                    return new SolidColorBrush(Color.FromRgb(0, 0, 0));
                }
            }
            set
            {

            }
        }

        /// <summary>
        /// Hides the delete button for tasks whose description begins with "System Sync".
        /// StartsWith(string) here compares case-sensitively and with the current culture.
        /// </summary>
        public Visibility DeleteBtnVisible
        {
            get
            {
                if (TaskDesc.StartsWith("System Sync"))
                    return Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// Pause shows only for states 0, 3 and 1. The trailing color comments repeat IconColor's
        /// value for each branch.
        /// </summary>
        public Visibility PausebtnVisible
        {
            get
            {
                if (TaskState == 0)
                {
                    // NO_TASK
                    return Visibility.Visible;//#008080
                }
                else if (TaskState == 3)
                {
                    // READY
                    return Visibility.Visible;//#800000
                }
                else if (TaskState == 2)
                {
                    // DISABLED
                    return Visibility.Hidden;//#808000
                }
                else if (TaskState == 1)
                {
                    // RUNNING
                    return Visibility.Visible;//#004080
                }
                else if (TaskState == 4)
                {
                    // QUEUED
                    return Visibility.Hidden;//#004000
                }
                else if (TaskState == 5)
                {
                    // IN_PROGRESS
                    return Visibility.Hidden;//#004000
                }
                else
                    return Visibility.Hidden;//#400000
            }
            set
            {

            }
        }

        /// <summary>
        /// Start-now shows only for states 0, 3 and 2, so both it and Pause are visible in states 0
        /// and 3.
        /// </summary>
        public Visibility StartnowbtnVisible
        {
            get
            {
                if (TaskState == 0)
                {
                    // NO_TASK
                    return Visibility.Visible;//#008080
                }
                else if (TaskState == 3)
                {
                    // READY
                    return Visibility.Visible;//#800000
                }
                else if (TaskState == 2)
                {
                    // DISABLED
                    return Visibility.Visible;//#808000
                }
                else if (TaskState == 1)
                {
                    // RUNNING
                    return Visibility.Hidden;//#004080
                }
                else if (TaskState == 4)
                {
                    // QUEUED
                    return Visibility.Hidden;//#004000
                }
                else if (TaskState == 5)
                {
                    // IN_PROGRESS
                    return Visibility.Hidden;//#004000
                }
                else
                    return Visibility.Hidden;//#400000
            }
            set
            {

            }
        }

        /// <summary>
        /// Resume shows only for state 2, the one state where Pause is hidden and Start-now is
        /// shown.
        /// </summary>
        public Visibility ResumebtnVisible
        {
            get
            {
                if (TaskState == 0)
                {
                    // NO_TASK
                    return Visibility.Hidden;//#008080
                }
                else if (TaskState == 3)
                {
                    // READY
                    return Visibility.Hidden;//#800000
                }
                else if (TaskState == 2)
                {
                    // DISABLED
                    return Visibility.Visible;//#808000
                }
                else if (TaskState == 1)
                {
                    // RUNNING
                    return Visibility.Hidden;//#004080
                }
                else if (TaskState == 4)
                {
                    // QUEUED
                    return Visibility.Hidden;//#004000
                }
                else if (TaskState == 5)
                {
                    // IN_PROGRESS
                    return Visibility.Hidden;//#004000
                }
                else
                    return Visibility.Hidden;//#400000
            }
            set
            {

            }
        }

        /// <summary>
        /// Refreshes this instance in place from a newer record, so bound views update without the
        /// item being replaced in the list.
        /// </summary>
        public void Update(CYNOTIACheduledTask wst)
        {
            // A state change affects the glyph, all three button visibilities and Visible.
            if (TaskState != wst.TaskState)
            {
                TaskState = wst.TaskState;
                NotifyPropertyChanged("TaskState");
                NotifyPropertyChanged("TaskStateIcon");
                NotifyPropertyChanged("ResumebtnVisible");
                NotifyPropertyChanged("StartnowbtnVisible");
                NotifyPropertyChanged("PausebtnVisible");
                NotifyPropertyChanged("Visible");
            }
            // A change to any counter, here and in the next three blocks, affects Progress,
            // TotalProgress, TaskStatus and Visible, so each block raises the same set.
            if (Total != wst.Total)
            {
                Total = wst.Total;
                NotifyPropertyChanged("Total");
                NotifyPropertyChanged("Visible");
                NotifyPropertyChanged("TotalProgress");
                NotifyPropertyChanged("Progress");
                NotifyPropertyChanged("TaskStatus");
            }
            if (Pending != wst.Pending)
            {
                Pending = wst.Pending;
                NotifyPropertyChanged("Pending");
                NotifyPropertyChanged("Visible");
                NotifyPropertyChanged("TotalProgress");
                NotifyPropertyChanged("Progress");
                NotifyPropertyChanged("TaskStatus");
            }
            if (Failed != wst.Failed)
            {
                Failed = wst.Failed;
                NotifyPropertyChanged("Failed");
                NotifyPropertyChanged("Visible");
                NotifyPropertyChanged("TotalProgress");
                NotifyPropertyChanged("Progress");
                NotifyPropertyChanged("TaskStatus");
            }
            if (Running != wst.Running)
            {
                Running = wst.Running;
                NotifyPropertyChanged("Running");
                NotifyPropertyChanged("Visible");
                NotifyPropertyChanged("TotalProgress");
                NotifyPropertyChanged("Progress");
                NotifyPropertyChanged("TaskStatus");
            }
            if (StartTime != wst.StartTime)
            {
                StartTime = wst.StartTime;
                NotifyPropertyChanged("StartTime");
            }
            if (LastRunTime != wst.LastRunTime)
            {
                LastRunTime = wst.LastRunTime;
                NotifyPropertyChanged("LastRunTime");
            }

            // Raised on every call, whether anything changed or not, because DisplayStartTime
            // depends on DateTime.Now and goes stale as time passes even when StartTime stays the
            // same.
            NotifyPropertyChanged("DisplayStartTime");
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is passed, though every
        /// call in this class passes a name. The null check skips raising the event when nothing is
        /// subscribed.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
