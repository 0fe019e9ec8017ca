/*
 * Keeps one shared, UI-bound list of backup sets that mirrors what the local service reports
 * through ClientRequest. Initalize builds the list and must run before the other members, because
 * the collection stays null until then. AddBackupSet and DeleteBackupSet post a request and change
 * the local list only when the reply is SUCCESS. Refresh diffs the service's current sets against
 * the local list by SetId and then refreshes each remaining set's status. GetDeviceBackupSets is
 * separate: it reads a user setting and returns a fresh list for one device.
 */
using GladBackupLib;
using PelleNex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;

namespace DesktopAgent
{
    public class BackupMgr : BackupMgrBase
    {
        /// <summary>
        /// The live collection handed out by GetAllBackupSets. Each Initalize call replaces it with
        /// a new instance, so a binding taken earlier keeps pointing at the old one.
        /// </summary>
        static ObservableCollection<DisplayBackupSet> mBackupSets = null;
        /// <summary>
        /// Held by DeleteBackupSet and Refresh while they change mBackupSets.
        /// </summary>
        static object mBackupSetsLock = new object();

        /// <summary>
        /// Returns true in every path. A null or empty reply still leaves an empty, non-null
        /// collection. A set whose conversion or status load throws is logged and left out.
        /// </summary>
        public static bool Initalize()
        {
            GAgentTrace.TraceI("[BackupMgr][init]");
            var SetList = ClientRequest.GetAllBackupSets();

            mBackupSets = new ObservableCollection<DisplayBackupSet>();
            if (SetList == null || SetList.Count == 0)
                return true;

            foreach (var bs in SetList)
            {
                try
                {
                    // Serializing the base set to JSON and reading it back as DisplayBackupSet
                    // copies the serialized properties into the display subtype.
                    string str = JsonConvert.SerializeObject(bs);
                    DisplayBackupSet newbs = DisplayBackupSet.FromString<DisplayBackupSet>(str);
                    newbs.LoadStatus();
                    mBackupSets.Add(newbs);
                }
                catch (Exception ex)
                {
                    GAgentTrace.TraceException("[BackupMgr][init]", ex);
                }
            }
            return true;
        }

        /// <summary>
        /// Payload lines: the set, then its schedule, then one line per target folder. A set with
        /// two folders gives four lines. Each object's newlines are stripped so it fills exactly
        /// one line. The text is UTF-8 encoded and then Base64 encoded. Errors are only logged, and
        /// the set is added locally only on SUCCESS.
        /// </summary>
        public static void AddBackupSet(DisplayBackupSet bs)
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                sb.AppendLine(bs.GetString().Replace("\n", "").Replace("\r", ""));
                sb.AppendLine(bs.ScheduleSettings.GetString().Replace("\n", ""));
                foreach (var tf in bs.TargetFolders)
                {
                    sb.AppendLine(tf.GetString().Replace("\n", "").Replace("\r", ""));
                }
                string base64str = Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
                var res = ClientRequest.PostRequest("/clientctrl/addbackupset", base64str);
                if (res.ResultCode == WebResultCode.SUCCESS)
                {
                    mBackupSets.Add(bs);
                }
            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[BackupMgr][DeleteBackupSet]", ex);
            }
        }

        /// <summary>
        /// The set leaves the local list only when the service confirms the delete. A failed or
        /// throwing request leaves the list unchanged.
        /// </summary>
        public static void DeleteBackupSet(DisplayBackupSet bs)
        {
            try
            {
                var res = ClientRequest.PostRequest("/clientctrl/deletebackupset", bs.SetId.ToString());
                if (res.ResultCode == WebResultCode.SUCCESS)
                {
                    lock (mBackupSetsLock)
                    {
                        mBackupSets.Remove(bs);
                    }
                }
            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[BackupMgr][DeleteBackupSet]", ex);
            }
        }

        /// <summary>
        /// Returns null when the setting read fails, and an empty list when nothing matches. Device
        /// ids are compared ignoring case. An entry that fails to parse, or parses to null, throws
        /// inside the try and is skipped.
        /// </summary>
        public static List<DisplayBackupSet> GetDeviceBackupSets(string DeviceId)
        {
            var result = ClientRequest.GetUserSettings("cloud_backup_sets");
            if (result == null || result.Success == false || result.MetaList == null)
                return null;

            var ret = new List<DisplayBackupSet>();
            foreach (var settings in result.MetaList)
            {
                try
                {
                    var bs = DisplayBackupSet.GetFromString(settings.Value);
                    if (String.Compare(bs.DeviceId, DeviceId, true) == 0)
                        ret.Add(bs);
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the shared collection itself, not a copy.
        /// </summary>
        public static ObservableCollection<DisplayBackupSet> GetAllBackupSets()
        {
            return mBackupSets;
        }

        /// <summary>
        /// Example: the local list holds A and B and the service reports B and C. Then C is queued
        /// to add and A to delete, A is removed, C is added, and B and C both get a status refresh.
        /// Newly added sets get their first status through that final loop.
        /// </summary>
        public static void Refresh()
        {
            var newMetaNames = ClientRequest.GetAllBackupSets();
            Dictionary<Guid, BackupSet> newset = new Dictionary<Guid, BackupSet>();
            List<DisplayBackupSet> todelete = new List<DisplayBackupSet>();
            List<DisplayBackupSet> toadd = new List<DisplayBackupSet>();
            Dictionary<Guid, DisplayBackupSet> old = new Dictionary<Guid, DisplayBackupSet>();
            lock (mBackupSetsLock)
            {
                foreach (var bs in mBackupSets)
                {
                    try
                    {
                        // A duplicate SetId throws on Add. It is logged and the first entry is
                        // kept.
                        old.Add(bs.SetId, bs);
                    }
                    catch (Exception ex)
                    {
                        GAgentTrace.TraceException("[Refresh][olddict]", ex);
                    }
                }

                // A null or empty reply leaves newset empty, so the delete pass below removes
                // every local set.
                if (newMetaNames != null && newMetaNames.Count != 0)
                {
                    foreach (var bs in newMetaNames)
                    {
                        try
                        {
                            if (old.ContainsKey(bs.SetId) == false)
                            {
                                string str = JsonConvert.SerializeObject(bs);
                                DisplayBackupSet newbs = DisplayBackupSet.FromString<DisplayBackupSet>(str);
                                toadd.Add(newbs);
                            }
                            // Records every reported id so the next loop can find local sets the
                            // service no longer has.
                            newset.Add(bs.SetId, bs);
                        }
                        catch (Exception ex)
                        {
                            GAgentTrace.TraceException("[Refresh][newdict]", ex);
                        }
                    }
                }
                // Removals are collected first and applied afterwards, because changing
                // mBackupSets while enumerating it would throw InvalidOperationException.
                foreach (var bs in mBackupSets)
                {
                    try
                    {
                        if (newset.ContainsKey(bs.SetId) == false)
                            todelete.Add(bs);
                    }
                    catch (Exception ex)
                    {
                        GAgentTrace.TraceException("[Refresh][preparedelete]", ex);
                    }
                }

                foreach (var bs in toadd)
                {
                    try
                    {
                        mBackupSets.Add(bs);
                    }
                    catch (Exception ex)
                    {
                        GAgentTrace.TraceException("[Refresh][add]", ex);
                    }
                }
                foreach (var bs in todelete)
                {
                    try
                    {
                        mBackupSets.Remove(bs);
                    }
                    catch (Exception ex)
                    {
                        GAgentTrace.TraceException("[Refresh][delete]", ex);
                    }
                }
                // Each set pulls its latest status and raises change events for the values that
                // differ.
                foreach (var bs in mBackupSets)
                {
                    try
                    {
                        bs.Refresh();
                    }
                    catch (Exception ex)
                    {
                        GAgentTrace.TraceException("[Refresh][delete]", ex);
                    }
                }
            }
        }
    }
}
