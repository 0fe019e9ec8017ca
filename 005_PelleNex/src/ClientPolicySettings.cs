/**
 *  let client side query server policy settings, 0 or 1.
 *  
 * */

using System;
using user;
using System.Diagnostics;

#pragma warning disable 1591
namespace PelleNex
{
    /// <summary>
    /// Pulls the device policy list from the server, stores every entry under the "CYNOTIASettings"
    /// tag, and also applies recognised typed entries through CYNOTIASettings.
    /// </summary>
    public class ClientPolicySettings
    {
        // result.Meta is list of NamedValue, prefix with namespace
        public static user.MetaResult GetServerAgentPolicySettings(string AccessPoint, string SessionToken, string InstanceId)
        {
          // The caller supplies endpoint, token and instance id, and the API result is returned
          // with no caching or null check.
          return NamespaceAPIBase.XAGetDevicePolicySettings(AccessPoint, SessionToken, InstanceId);
        }

        public static user.MetaResult GetDevicePolicySettings()
        {
            // Reads the session values from ClientOSEnv at call time, so it reflects whichever
            // session is active then.
            return NamespaceAPIBase.XAGetDevicePolicySettings(ClientOSEnv.AccessPoint, 
                ClientOSEnv.SessionToken, ClientOSEnv.InstanceId);
        }

        /// <summary>
        /// Load device policy
        /// </summary>
        public static void LoadClientPolicySettings()
        {
            user.MetaResult ret = GetDevicePolicySettings();
            // Three traced early exits: a null result, Success false, or a null or empty list. In
            // each case nothing already cached is changed.
            if (ret == null)
            {
                GTrace.TraceE("[policy][Load]null result");
                return;
            }
            if (ret.Success == false)
            {
                GTrace.TraceE("[policy][Load]failed:" + ret.Reason);
                return;
            }
            if (ret.MetaList == null || ret.MetaList.Count == 0)
            {
                GTrace.TraceW("[policy][Load]empty");
                return;
            }
            foreach (user.NamedValue kv in ret.MetaList)
            {
                try
                {
                    // Each entry is cached raw first, so an entry whose value later fails to parse
                    // still stays stored under the policy tag.
                    CSSettings.AddOrUpdateSetting(kv.Name, kv.Value, "CYNOTIASettings");
                    // Names are split as base@typecode, e.g. "AuditTraceDays@2" gives
                    // "AuditTraceDays" and "2" and goes to SetString. A name with no '@' or with
                    // two of them gives a length other than 2 and is only cached.
                    string[] x = kv.Name.Split('@');
                    if (x.Length == 2)
                    {
                        GTrace.TraceI("[policy][add]" + kv.Name + "," + kv.Value);
                        // Type "4" needs text that bool.Parse accepts, so "1" throws. Type "1"
                        // needs a valid uint. Any other code is cached but not applied.
                        if (x[1] == "4")
                        {
                            CYNOTIASettings.SetBoolean(x[0], bool.Parse(kv.Value));
                        }
                        else if (x[1] == "1")
                        {
                            CYNOTIASettings.SetDWORD(x[0], uint.Parse(kv.Value));
                        }
                        else if (x[1] == "2")
                        {
                            CYNOTIASettings.SetString(x[0], kv.Value);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // The catch is per entry, so one bad value is logged and the loop continues
                    // with the rest of the list.
                    GTrace.TraceW("[policy][add]" + kv.Name + "," + kv.Value + "," + ex.ToString());
                }
            }
        }

        /// <summary>
        /// set a setting on remote server, permission is already checked, or will be checked on server part
        /// </summary>
        public static user.Result SetDevicePolicySetting(string ap, string HostId, string SettingName, string SettingValue)
        {
            // The server is asked first. A null or failed result is returned unchanged and the
            // local cache is left alone.
            user.Result ret = NamespaceAPIBase.XASetDevicePolicySetting(ap, 
                 ClientOSEnv.SessionToken, HostId, SettingName, SettingValue);
            if (ret == null || ret.Success == false)
                return ret;
            try
            {
                // After server success the value is cached and applied by the same base@typecode
                // rule as in LoadClientPolicySettings. A parse failure here is swallowed, and the
                // caller still gets the server's success result.
                CSSettings.AddOrUpdateSetting(SettingName, SettingValue, "CYNOTIASettings");
                string[] x = SettingName.Split('@');
                if (x.Length == 2)
                {
                    if (x[1] == "4")
                    {
                        CYNOTIASettings.SetBoolean(x[0], bool.Parse(SettingValue));
                    }
                    else if (x[1] == "1")
                    {
                        CYNOTIASettings.SetDWORD(x[0], uint.Parse(SettingValue));
                    }
                    else if (x[1] == "2")
                    {
                        CYNOTIASettings.SetString(x[0], SettingValue);
                    }
                }
            }
            catch(System.Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// Called by common dialog screens
        /// </summary>
        public static user.Result SetPolicySetting(string SettingName, string SettingValue)
        {
            // The current instance id is passed as the host id, so this targets the running
            // device.
            return SetDevicePolicySetting(ClientOSEnv.AccessPoint, ClientOSEnv.InstanceId, SettingName, SettingValue);
        }

        /// <summary>
        /// Called by client main window
        /// </summary>
        public static void LoadPolicySettings()
        {
            // The label is set from the cached value before the network call, so it is defined
            // even if the fetch below fails. With nothing cached it becomes the product name plus
            // " Drive".
            string sLabel = CSSettings.GetSingleSetting("MyTallanorDrive@2", "CYNOTIASettings");
            if (!string.IsNullOrEmpty(sLabel))
                BrandingMgrBase.DriveLabel = sLabel;
            else
                BrandingMgrBase.DriveLabel = BrandingMgrBase.ProductName + " Drive";
            user.MetaResult ret = GetDevicePolicySettings();
            if (ret == null)
            {
                GTrace.TraceE("[LoadPolicy]failed");
                return;
            }
            // Unlike LoadClientPolicySettings, an empty but non-null list is not an exit, so the
            // label refresh and log purge below still run on cached values.
            if (ret.Success == false || ret.MetaList == null)
            {
                GTrace.TraceE("[LoadPolicy]failed:" + ret.Reason);
                return;
            }
            string AuditTraceDays = null;
            foreach (user.NamedValue kv in ret.MetaList)
            {
                GTrace.TraceI("[LoadPolicy]" + kv.Name + "," + kv.Value);
                // Every entry is cached as a raw setting. Unlike LoadClientPolicySettings, nothing
                // is applied through CYNOTIASettings here.
                CSSettings.AddOrUpdateSetting(kv.Name, kv.Value, "CYNOTIASettings");
            }
            // Read again after the cache refresh so a label sent by the server replaces the
            // earlier one.
            sLabel = CSSettings.GetSingleSetting("MyTallanorDrive@2", "CYNOTIASettings");
            if (!string.IsNullOrEmpty(sLabel))
                BrandingMgrBase.DriveLabel = sLabel;
            else
                BrandingMgrBase.DriveLabel = BrandingMgrBase.ProductName + " Drive";
            AuditTraceDays = CSSettings.GetSingleSetting("AuditTraceDays@2", "CYNOTIASettings");
            // On mac the MacClientLogDays@2 value takes precedence, falling back to
            // AuditTraceDays@2 when it is missing or empty.
            if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
            {
                AuditTraceDays = CSSettings.GetSingleSetting("MacClientLogDays@2", "CYNOTIASettings");
                if (string.IsNullOrEmpty(AuditTraceDays))
                {
                    AuditTraceDays = CSSettings.GetSingleSetting("AuditTraceDays@2", "CYNOTIASettings");
                }
            }
            if (!string.IsNullOrEmpty(AuditTraceDays))
            {
                try
                {
                    // Only a positive day count purges. For example, "30" purges entries older
                    // than DateTime.Now minus 30 days, "0" or "-3" does nothing, and non-numeric
                    // text is logged as a warning.
                    int x = int.Parse(AuditTraceDays);
                    if (x > 0)
                    {
                        GTrace.purgeAuditTrace(DateTime.Now.AddDays(-x));
                    }
                }
                catch (System.Exception ex)
                {
                    GTrace.TraceW("[LoadPolicy]failed: Keep Audit Trace, " + ex.ToString());
                }
            }
        }
    }
}
#pragma warning restore 1591
