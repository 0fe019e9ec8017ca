/*
 * Keeps one process-wide backup manager and mirrors its backup sets into an observable collection
 * for the UI. GetBackupMgr or Initalize creates the instance lazily. The constructor and Reload
 * both take the list from BaseInitalize and add each entry as a DisplayBackupSet. OnBackupEnabled
 * migrates the stored backup setting into the default set and reloads. OnBackupDisabled deletes
 * the default set and reloads. GetDeviceBackupSets reads sets from the user settings returned by
 * NamespaceAPI, not from the local list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using GladBackupLib;
using PelleNex;

namespace ClientShell
{
    public class BackupMgr : BackupMgrBase
    {
        static BackupMgr mBackupMgr = null;

        /// <summary>
        /// Holds the base list's sets cast to DisplayBackupSet; it is rebuilt in full on each
        /// Reload.
        /// </summary>
        ObservableCollection<DisplayBackupSet> mObserveBackupSets = new ObservableCollection<DisplayBackupSet>();
        object mObserveBackupSetsLock = new object();


        public BackupMgr()
        {
            List<BackupSet> bslist = BaseInitalize();

            foreach (BackupSet bs in bslist) 
            {
                try
                {
                    // The cast throws for a set of another type; that entry is traced and left out
                    // so the rest still load.
                    this.mObserveBackupSets.Add((DisplayBackupSet) bs );
                }
                catch (Exception e)
                {
                    GTrace.TraceException("[BackupMgr][init]", e);
                }
            }
        }

        public void Reload()
        {
            // Cleared first so entries are not duplicated; a bound view sees a Reset, then one Add
            // per set.
            mObserveBackupSets.Clear();

            List<BackupSet> bslist = BaseInitalize();

            foreach (BackupSet bs in bslist)
            {
                try
                {
                    this.mObserveBackupSets.Add((DisplayBackupSet)bs);
                }
                catch (Exception e)
                {
                    GTrace.TraceException("[BackupMgr][init]", e);
                }
            }
        }

        public ObservableCollection<DisplayBackupSet> ObserveBackupSets
        {
            get { return mObserveBackupSets; }
        }

        /// <summary>
        /// Sets that the base reads from strings come back as DisplayBackupSet instances with their
        /// target folder loaded.
        /// </summary>
        public override BackupSet DeselizedBackupSetFromString(string BSString)
        {
            return DisplayBackupSet.GetFromString(BSString);
        }

        /// <summary>
        /// Sets that the base creates are DisplayBackupSet, stamped with this client's instance id.
        /// </summary>
        public override BackupSet CreateBackupSet(string Name, Guid Id, bool DefaultBs)
        {
            DisplayBackupSet bs = new DisplayBackupSet(Name, Id);
            bs.DefaultBackupSet = DefaultBs;

            return bs;
        }

        /// <summary>
        /// These callbacks do not touch the observable list; it changes here only through Reload.
        /// </summary>
        public override void OnBackupSetAdded(BackupSet bs)
        {
        }

        public override void OnBackupSetPaused(BackupSet bs)
        {
            
        }

        public override void OnBackupSetResumed(BackupSet bs)
        {
           
        }

        public override void OnBackupSetChanged(BackupSet bs)
        {
        }

        public override void OnBackupSetDeleted(BackupSet bs)
        {
           
        }

        #region Static related
        /// <summary>
        /// The first call builds the instance, which runs BaseInitalize; later calls return the
        /// same one.
        /// </summary>
        public static BackupMgr GetBackupMgr()
        {
            if (mBackupMgr == null)
                mBackupMgr = new BackupMgr();

            return mBackupMgr;
        }

        /// <summary>
        /// Assume the mBackupMgr is initalized
        /// </summary>
        /// <returns></returns>
        public static ObservableCollection<DisplayBackupSet> GetAllBackupSets()
        {
            // Returns null, not an empty collection, before the manager exists.
            if (mBackupMgr == null)
                return null;

            return mBackupMgr.ObserveBackupSets;
        }

        /// <summary>
        /// Same lazy creation as GetBackupMgr; it returns true in every case.
        /// </summary>
        public static bool Initalize()
        {
            GTrace.TraceI("[BackupMgr][init]");

            if (mBackupMgr == null)
                mBackupMgr = new BackupMgr();

            return true;
        }

        public static void OnBackupEnabled()
        {
            // With no stored backup setting, nothing is migrated or reloaded.
            GSettingRecord r = CYNOTIAUserSettings.GetBackupSettingRecord();
            if ( r == null )
            {

                GTrace.TraceI("[BackupMgr][onEnabled]no backup record");
                return;
            }

            GTrace.TraceI("[BackupMgr][onEnabled]");

            // Uses mBackupMgr directly, so the manager must be created first.
            mBackupMgr.MigrateLegacySettings(r);
            mBackupMgr.Reload();
        }

        public static void OnBackupDisabled()
        {
            GTrace.TraceI("[BackupMgr][onDisabled]");
            try
            {
                // Any exception is traced with its newlines replaced, so it stays on one trace
                // line.
                DisplayBackupSet bs = (DisplayBackupSet)BackupMgr.mBackupMgr.GetDefaultBackupSet();
                if(bs != null)
                    bs.Delete();

                mBackupMgr.Reload();
            }
            catch (Exception e)
            {
                GTrace.TraceI("[BackupMgr][onDisabled] " + e.ToString().Replace("\n","[cshell]"));
            }
        }

        public override void MigrateLegacySettings( GSettingRecord gsr )
        {
            GTrace.TraceI("[BackupMgr][setting] migrate tagert:" + gsr.Name + ","+gsr.Value);
            try
            {
                DisplayBackupSet bs = (DisplayBackupSet)mBackupMgr.GetDefaultBackupSet();
                // No default set yet (backup switched on for the first time): the base makes it.
                if (bs == null)
                {
                    // The base is expected to create the default set from this record.
                    base.MigrateLegacySettings(gsr);
                    return;
                }

                // An empty value means no targets, so the existing default set is deleted rather
                // than saved empty.
                if (string.IsNullOrEmpty(gsr.Value))
                {
                    bs.Delete();
                    return;
                }

                // Paths are newline-separated. "C:\Docs\n  \nD:\Pics " adds C:\Docs and D:\Pics,
                // skips the blank line, and then saves once.
                string[] targetArray = gsr.Value.Split(new char[] { '\n' });

                foreach (string t in targetArray)
                {
                    string trimt = t.Trim();
                    if( !string.IsNullOrEmpty(trimt))
                    {
                        GTrace.TraceI("[BackupMgr][setting] migrate tagert, add path:" + gsr.Name + "," + gsr.Value+","+trimt);
                        bs.AddIncludePath(trimt);
                    }
                }

                bs.Save(false);
            }
            catch (Exception e)
            {
                GTrace.TraceI("[BackupMgr][setting] migrate tagert excep:" + e.ToString().Replace("\n","[cshell]"));
            }
        }
        #endregion

        #region CS side management
        public static List<DisplayBackupSet> GetDeviceBackupSets(string DeviceId)
        {
            // Reads every set stored under cloud_backup_sets and keeps those whose DeviceId
            // matches, ignoring case.
            user.MetaResult mr = NamespaceAPI.XAGetUserSettings("cloud_backup_sets");
            // A failed or empty response gives null, not an empty list.
            if (mr == null || mr.Success == false || mr.MetaList == null)
                return null;

            List<DisplayBackupSet> returnList = new List<DisplayBackupSet>();

            foreach (user.NamedValue nv in mr.MetaList)
            {
                try
                {
                    // An entry that throws while parsing or comparing, including a null parse
                    // result, is skipped.
                    DisplayBackupSet bs = DisplayBackupSet.GetFromString(nv.Value);
                    if (string.Compare(bs.DeviceId, DeviceId, true) == 0 )
                        returnList.Add(bs);
                }
                catch (Exception)
                {
                }
            }

            return returnList;
        }
        #endregion
    }


}
