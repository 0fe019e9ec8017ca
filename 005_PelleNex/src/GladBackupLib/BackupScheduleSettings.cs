using System;
using Newtonsoft.Json;
using PelleNex;

namespace GladBackupLib
{
    /// <summary>
    /// When a backup set runs. Every field is the index the schedule pages show: ScheduleType 0
    /// day, 1 week, 2 month, 3 continuous; WeekDay 0 is Sunday; MonthDay 0 is the 1st; StartTime
    /// and EndTime are hours 0 to 23; IntervalType 0 minutes, 1 hours; RealTimeSync backs up the
    /// changes every SyncupInterval seconds besides. It is kept as the TaskCmdLine of the set's
    /// Scheduler row, whose StartTime is the next run.
    /// </summary>
    public class BackupScheduleSettings : GladBackupSetBase
    {
        public BackupScheduleSettings()
        {
            StartTime = 18;
            EndTime = 23;
            BackupInterval = 1;
            IntervalType = 1;
            SyncupInterval = 60;
        }

        public BackupScheduleSettings(BackupSet bs) : this()
        {
            BackupSet = bs;
            BackupSetId = bs.SetId.ToString();
        }

        public int ScheduleType { get; set; }
        public int WeekDay { get; set; }
        public int MonthDay { get; set; }
        public int StartTime { get; set; }
        public int EndTime { get; set; }
        public int BackupInterval { get; set; }
        public int IntervalType { get; set; }
        public bool RealTimeSync { get; set; }
        public int SyncupInterval { get; set; }
        public string BackupSetId { get; set; }

        [JsonIgnore]
        public BackupSet BackupSet { get; set; }

        /// <summary>
        /// Writes the schedule into the set's Scheduler row, with its next run.
        /// </summary>
        public void Save(bool ForceSync)
        {
            if (BackupSet == null)
                return;
            BackupSetId = BackupSet.SetId.ToString();
            BackupSet.SaveSchedule(this, NextRunTime(DateTime.Now));
        }

        /// <summary>
        /// The first run time after From. Day: today's start hour, else tomorrow's; week: the next
        /// WeekDay at the start hour; month: the next MonthDay (the last day of a shorter month)
        /// at the start hour; continuous: From plus the interval.
        /// </summary>
        public DateTime NextRunTime(DateTime From)
        {
            if (ScheduleType == 3)
            {
                int n = Math.Max(1, BackupInterval);
                return IntervalType == 0 ? From.AddMinutes(n) : From.AddHours(n);
            }

            DateTime t = From.Date.AddHours(Math.Max(0, StartTime));
            for (int i = 0; i < 400; i++, t = t.AddDays(1))
            {
                if (t <= From)
                    continue;
                if (ScheduleType == 1 && (int)t.DayOfWeek != WeekDay)
                    continue;
                if (ScheduleType == 2 && t.Day != Math.Min(MonthDay + 1, DateTime.DaysInMonth(t.Year, t.Month)))
                    continue;
                return t;
            }
            return t;
        }
    }
}
