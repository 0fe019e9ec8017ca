/*
 * Wraps ClientNamedValueTable as a name/value/tag store in two scopes: device-level entries filed
 * under the fixed ClientSettingId, and user entries filed under ClientOSEnv.SessionUserId, which
 * only work once a session user id is set. Most read and write calls try the table up to three
 * times, swallow exceptions, and report failure as false or null instead of throwing. The typed
 * getters sit on top of the single-value readers and fall back to a caller default when text is
 * missing or unparsable. The cloud variants write the local user entry first and only then run or
 * queue a cloud update. The sid overloads offer the same retry pattern for any owner id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

#pragma warning disable 1591
namespace PelleNex
{
    /// <summary>
    /// Client side setting for settings for CSWD, for internal exchange.
    /// 
    /// ClientOSEnv class has some external common settings.
    /// </summary>
    public class CSSettings
    {
        /// <summary>
        /// Owner id passed to ClientNamedValueTable for every device-level call in this class,
        /// which keeps these entries apart from user entries keyed by the session user id.
        /// </summary>
        public static readonly string ClientSettingId = "2CD45C43-114F-406C-998C-C6B477148FC3";
        /// <summary>
        /// Same text that ClientPolicySettings passes literally as the tag for cached policy
        /// entries.
        /// </summary>
        public static readonly string TagOutlookPlugin = "CYNOTIASettings";
        public static readonly string TagLastSession = "last_session";
        public static readonly string TagMsgBox = "msgbox_choice";

        public static bool Initialize()
        {
            // The table's own initialization result is passed straight back, with no retry.
            return ClientNamedValueTable.Initialize();
        }

        /// <summary>
        /// Set the given value, with given name, grouped by tag. the name/tag tuple will map to an external setting. Up to caller to define.
        /// 
        /// We can execute without user is signed-in
        /// </summary>
        /// <param name="name">key</param>
        /// <param name="value">value</param>
        /// <param name="tag">tag field</param>
        public static bool AddOrUpdateSetting(string name, string value, string tag)
        {
            // Up to three attempts. A nonzero return from the table counts as success and ends the
            // loop. A zero return or an exception moves on to the next attempt, and after three
            // misses the caller gets false.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    int ret = ClientNamedValueTable.AddOrUpdateSetting(ClientSettingId, name, value, tag);
                    if (ret != 0)
                        return true;
                }
                catch (System.Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Return the single setting. If multiple match given name/tag we return the first.
        /// </summary>
        /// <param name="name">key, null or empty not permitted</param>
        /// <param name="tag">tag, null or empty not permitted</param>
        /// <returns>the value or null if not found</returns>
        public static string GetSingleSetting(string name, string tag)
        {
            string ret = null;
            // A non-null list ends the loop at once, even when it is empty, so an empty list
            // yields null without a retry. Only a null list or an exception uses up another of the
            // three attempts. With two matching rows, entry[0] wins.
            for (int i = 0; i < 3; ++i)
            try
            {
                List<user.NamedValue> entry = ClientNamedValueTable.GetSettings(ClientSettingId, name, tag);
                if (entry != null && entry.Count > 0)
                    ret = entry[0].Value;
                if (entry != null)
                    return ret;
            }
            catch (System.Exception)
            {
            }
            return ret;
        }
        
        /// <summary>
        /// Returns all settings for named tag.
        /// </summary>
        /// <param name="tag">tag field, not null or empty</param>
        /// <returns>A list of entries</returns>
        public static List<user.NamedValue> GetSettings(string tag)
        {
            // A null list or an exception counts as a miss. The first non-null list, empty or not,
            // is returned as is, and three misses give null.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    List<user.NamedValue> entries = ClientNamedValueTable.GetSettingsByTag(ClientSettingId, tag);
                    if (entries != null)
                        return entries;
                }
                catch (System.Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the other readers this passes no owner id. It returns whatever the table gives on
        /// the first call that does not throw, null included, and only exceptions cause a retry.
        /// </summary>
        public static List<string> GetSettingValues(string name, string value, string tag)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    return ClientNamedValueTable.GetValueEntries(name, value, tag);
                }
                catch (System.Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Delete the setting with name tag, the tuple uniquely define a setting.
        /// Name and Tag must not be null or empty.
        /// "*" is not permitted
        /// </summary>
        /// <param name="name">key, null or empty not permitted</param>
        /// <param name="tag">tag field, null or empty not permitted</param>
        /// <returns>true for no error</returns>
        public static bool DeleteSetting(string name, string tag)
        {
            // The wildcard is rejected for either argument before the emptiness check, so
            // DeleteSetting("*", "x") and DeleteSetting("a", null) both return false without
            // touching the table.
            if (!string.IsNullOrEmpty(name) && string.Compare(name, "*") == 0)
                return false;
            if (!string.IsNullOrEmpty(tag) && string.Compare(tag, "*")==0)
                return false;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(tag))
                return false;
            try
            {
                // One attempt only, with no retry. Any exception becomes false, and a call that
                // returns normally counts as success whatever the table removed.
                ClientNamedValueTable.DeleteSetting(ClientSettingId, name, tag);
            }
            // hide all exceptions
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only a case-insensitive match of "true" gives true, so "True" written by bool.ToString
        /// reads back as true, while "1" or "yes" read as false. A missing or empty value gives
        /// DefValue.
        /// </summary>
        public static bool GetBooleanValue(string Name, bool DefValue, string Tag)
        {
            string Value = CSSettings.GetSingleSetting(Name, Tag);
            if (string.IsNullOrEmpty(Value))
                return DefValue;
            else if (string.Compare(Value, "true", true) == 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Text that int.Parse rejects falls back to DefValue, e.g. "12a" or "3000000000"
        /// (overflow), while "-5" parses to -5.
        /// </summary>
        public static int GetIntValue(string Name, int DefValue, string Tag)
        {
            string Value = CSSettings.GetSingleSetting(Name, Tag);
            if (string.IsNullOrEmpty(Value))
                return DefValue;
            try
            {
                return int.Parse(Value);
            }
            catch (System.Exception)
            {
            }
            return DefValue;
        }

        /// <summary>
        /// Same pattern with uint.Parse, so negative text such as "-1" or anything above 4294967295
        /// returns DefValue.
        /// </summary>
        public static uint GetUInt32Value(string Name, uint DefValue, string Tag)
        {
            string Value = CSSettings.GetSingleSetting(Name, Tag);
            if (string.IsNullOrEmpty(Value))
                return DefValue;
            try
            {
                return uint.Parse(Value);
            }
            catch (System.Exception)
            {
            }
            return DefValue;
        }

        public static bool SetUInt32Value(string Name, uint Value, string Tag)
        {
            try
            {
                // Stores the number in decimal ToString form, which GetUInt32Value reads back with
                // uint.Parse. The result is whatever AddOrUpdateSetting reports.
                return CSSettings.AddOrUpdateSetting(Name, Value.ToString(), Tag);
            }
            catch (System.Exception)
            {
            }
            return false;
        }

// begin client-user settings

        /// <summary>
        /// save a user setting, can be done only after sign-in
        /// </summary>
        public static bool AddOrUpdateUserSetting(string name, string value, string tag)
        {
            // Without a session user id there is no user scope, so the call fails before any table
            // access. Otherwise it follows the same three-attempt rule as the device-level writer,
            // keyed by the session user id.
            if (string.IsNullOrEmpty(ClientOSEnv.SessionUserId))
                return false;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    int ret = ClientNamedValueTable.AddOrUpdateSetting(ClientOSEnv.SessionUserId, name, value, tag);
                    if (ret != 0)
                        return true;
                }
                catch (System.Exception)
                {
                }
            }
            return false;
        }

        public static string GetSingleUserSetting(string name, string tag)
        {
            string ret = null;
            // Returns null when no session user id is set. Otherwise the same first-row and retry
            // rules apply as in the device-level GetSingleSetting.
            if (string.IsNullOrEmpty(ClientOSEnv.SessionUserId))
                return null;
            for (int i = 0; i < 3; i++)
            try
            {
                List<user.NamedValue> entry = ClientNamedValueTable.GetSettings(ClientOSEnv.SessionUserId, name, tag);
                if (entry != null && entry.Count > 0)
                {
                    ret = entry[0].Value;
                }
                if (entry != null)
                    return ret;
            }
            catch (System.Exception)
            {
            }
            return ret;
        }

        public static List<user.NamedValue> GetUserSettings(string tag)
        {
            // Same as GetSettings but scoped to the session user. Each attempt that throws is
            // written to debug output with the tag before the next try.
            if (string.IsNullOrEmpty(ClientOSEnv.SessionUserId))
                return null;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    List<user.NamedValue> entries = ClientNamedValueTable.GetSettingsByTag(ClientOSEnv.SessionUserId, tag);
                    if (entries != null)
                        return entries;
                }
                catch (System.Exception e)
                {
                    Debug.WriteLine("GetUserSettings:, excep:" + tag + "," + e.Message);
                }
            }
            return null;
        }

        public static bool DeleteUserSetting(string name, string tag)
        {
            // Single attempt. Name and tag reach the table without the wildcard and emptiness
            // checks that DeleteSetting applies, and true only means the call returned without
            // throwing.
            try
            {
                if (string.IsNullOrEmpty(ClientOSEnv.SessionUserId))
                {
                    return false;
                }
                ClientNamedValueTable.DeleteSetting(ClientOSEnv.SessionUserId, name, tag);
                return true;
            }
            // hide all exceptions
            catch (System.Exception e)
            {
                Debug.WriteLine("DeleteUserSetting:, excep:" + name + "," + tag + "," + e.Message);
            }
            return false;
        }

        public static bool SetUserBooleanValue(string Name, bool Value, string Tag)
        {
            // Writes bool.ToString, i.e. "True" or "False", which GetUserBooleanValue matches
            // case-insensitively.
            return CSSettings.AddOrUpdateUserSetting(Name, Value.ToString(), Tag);
        }

        public static bool GetUserBooleanValue(string Name, bool DefValue, string Tag)
        {
            string Value = CSSettings.GetSingleUserSetting(Name, Tag);
            if (string.IsNullOrEmpty(Value))
                return DefValue;
            else if (string.Compare(Value, "true", true) == 0)
                return true;
            else
                return false;
        }

        public static int GetUserIntValue(string Name, int DefValue, string Tag)
        {
            // Same parse-or-default rule as GetIntValue, applied to the user-scoped value.
            string Value = CSSettings.GetSingleUserSetting(Name, Tag);
            if (string.IsNullOrEmpty(Value))
                return DefValue;
            try
            {
                return int.Parse(Value);
            }
            catch (System.Exception)
            {
            }
            return DefValue;
        }

        /// <summary>
        /// async cloud call, or run directly when ForceSync is set
        /// use only with valid UID on client side
        /// </summary>
        public static bool AddOrUpdateCloudUserSetting(string name, string value, string tag, bool ForceSync)
        {
            // The local user write must succeed first. If it fails (no session user id, or three
            // failed attempts), no cloud work is created.
            if (!CSSettings.AddOrUpdateUserSetting(name, value, tag))
                return false;
            AsyncSetCloudUserSetting asc = new AsyncSetCloudUserSetting(name, value, tag);
            // ForceSync runs the cloud update on the calling thread; otherwise it is handed to
            // ClientOSEnv.AddSTAWorkItem. Either way the method returns true based on the local
            // write alone.
            if (ForceSync)
                asc.DoWork();
            else
                ClientOSEnv.AddSTAWorkItem(asc); // add STA only work
            return true;
        }

        public static bool DeleteCloudUserSetting(string name, string tag, bool ForceSync = false)
        {
            // A local delete that throws or finds no session user id stops here, so no cloud
            // delete is sent. The cloud step then runs directly or queued, as in
            // AddOrUpdateCloudUserSetting.
            if (!CSSettings.DeleteUserSetting(name, tag))
                return false;
            AsyncDeleteCloudUserSetting asc = new AsyncDeleteCloudUserSetting(name, tag);
            if (ForceSync)
                asc.DoWork();
            else
                ClientOSEnv.AddSTAWorkItem(new AsyncDeleteCloudUserSetting(name, tag));
            return true;
        }
        
// end of client-user

        ///  client - service sync setting

        public static void DeleteSingleSetting(string sid, string name, string tag)
        {
            // No retry and no catch: any exception from the table reaches the caller, unlike the
            // other table calls in this class.
            ClientNamedValueTable.DeleteSetting(sid, name, tag);
        }

        /// <summary>
        /// Same first-row and retry rules as the two-argument GetSingleSetting, but for any owner
        /// id. The overload is chosen purely by the number of string arguments.
        /// </summary>
        public static string GetSingleSetting(string sid, string name, string tag)
        {
            string ret = null;
            for (int i = 0; i < 3; ++i)
                try
                {
                    List<user.NamedValue> entry = ClientNamedValueTable.GetSettings(sid, name, tag);
                    if (entry != null && entry.Count > 0)
                    {
                        ret = entry[0].Value;
                    }
                    if (entry != null)
                        return ret;
                }
                catch (System.Exception)
                {
                }
            return ret;
        }

        public static bool AddOrUpdateSetting(string sid, string name, string value, string tag)
        {
            // Three-attempt write for an arbitrary owner id, where a nonzero table result means
            // success.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    int ret = ClientNamedValueTable.AddOrUpdateSetting(sid, name, value, tag);
                    if (ret != 0)
                        return true;
                }
                catch (System.Exception)
                {
                }
            }
            return false;
        }

        public static List<user.NamedValue> GetSettings(string sid, string tag)
        {
            // Three-attempt read by tag for an arbitrary owner id, logging each exception to debug
            // output.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    List<user.NamedValue> entries = ClientNamedValueTable.GetSettingsByTag(sid, tag);
                    if (entries != null)
                        return entries;
                }
                catch (System.Exception e)
                {
                    Debug.WriteLine("GetSettings:, excep:" + tag + "," + e.Message);
                }
            }
            return null;
        }
    }

}
#pragma warning restore 1591
