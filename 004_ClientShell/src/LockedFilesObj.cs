/*
 * Holds the display data for one locked file. The constructor turns a lock age in minutes into a
 * localized age string and maps the lock mode to whether the row's checkbox is shown.
 */
using System;
using System.Windows;

namespace ClientShell
{
    public class LockedFilesObj
    {
        public LockedFilesObj(string fullPath, string iconContent, string ext, string lockedBy, string lockedFrom, int lockedMinutesAgo, bool isChecked, int lockMode)
        {
            this.FullPath = fullPath;
            this.Ext = ext;
            this.IconContent = iconContent;
            this.LockedBy = lockedBy;
            this.LockedFrom = lockedFrom;
            this.LockedDisplayTime = BrandingMgrWin.GetUIString("NA", 527);
            
            // The age is split into days, hours and minutes. For example, 1500 minutes is 1 day 1
            // hour and shows as "1 Day(s) 1 Hour(s)", while 90 minutes shows as "1 Hour(s) 30
            // Min(s)". Zero or negative minutes show the "unknown" string.
            TimeSpan ts = new TimeSpan(0, lockedMinutesAgo, 0);
            if (ts.TotalMinutes <= 0) this.LockedDisplayTime = BrandingMgrWin.GetUIString("unknown", 528);
            else if (ts.Days > 0) this.LockedDisplayTime = ts.Days + " " + BrandingMgrWin.GetUIString("Day(s)", 529) + " " + ts.Hours + " " + BrandingMgrWin.GetUIString("Hour(s)", 530);
            else if (ts.Hours > 0) this.LockedDisplayTime = ts.Hours + " " + BrandingMgrWin.GetUIString("Hour(s)", 530) + " " + ts.Minutes + " " + BrandingMgrWin.GetUIString("Min(s)", 531);
            else this.LockedDisplayTime = ts.Minutes + " " + BrandingMgrWin.GetUIString("Minute(s)", 532);

            this.IsChecked = isChecked;
            // Only lock mode 1 shows the checkbox. Any other value hides it, and Hidden still
            // keeps the checkbox's layout space.
            if(lockMode == 1)
            {
                this.CheckBoxVisibility = Visibility.Visible;
            }
            else
            {
                this.CheckBoxVisibility = Visibility.Hidden;
            }
        }

        public string FullPath { get; set; }
        public string Ext { get; set; }
        public string IconContent { get; set; }
        public string LockedBy { get; set; }
        public string LockedFrom { get; set; }
        public string LockedDisplayTime { get; set; }
        public int LockedMinutesAgo { get; set; }
        public bool IsChecked { get; set; }

        public Visibility CheckBoxVisibility { get; set; }
    }
}
