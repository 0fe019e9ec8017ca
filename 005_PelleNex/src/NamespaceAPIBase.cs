/*
 * Holds the full-argument forms of the cloud calls, each taking the access point and, where
 * needed, the session token explicitly. Most methods follow one shape: build a PostRequest<T> from
 * the access point, a lowercase route and an operation name, add headers and form fields, call
 * Execute, and on an exception keep the freshly built result with Reason set to the message. A few
 * depart from this: the token login, GetDistributedLocks and UnlockDistributedLock return null on
 * failure. The password and token logins also turn an InvalidCastException into a WebsiteNoAccess
 * reason. The short lock overloads read their values from ClientCtrl, and the node, device and
 * drive-letter calls read theirs from ClientOSEnv.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using System.IO;
using user;

namespace PelleNex
{
    public class NamespaceAPIBase
    {
        public static string AppProxyToken { get; set; } = null;

        /// <summary>
        /// Login to cloud service to get authority
        /// </summary>
        public static user.LoginResult LoginToCloudWithPassword(string ap, string AgentString, string username, string password)
        {
            // This object is returned as it stands when a non-cast exception occurs, with Reason
            // holding the message.
            user.LoginResult lr = new LoginResult();
            PostRequest<user.LoginResult> pr = new PostRequest<LoginResult>(ap, "xmlcloudlogin", "XMLCloudLogin");
            pr.AddPara("username", username);
            pr.AddPara("password", password);
            // The login calls send no x-glad-token; they identify the client through
            // x-glad-client, x-glad-agent and an x-glad-devcap value of "backup".
            pr.AddHeader("x-glad-client", ClientOSEnv.XClientString);

            // client request
            pr.AddHeader("x-glad-agent", AgentString);
            pr.AddHeader("x-glad-devcap", "backup");

            try
            {
                lr = pr.Execute();
            }
            catch (System.InvalidCastException ex)
            {
                GTrace.TraceException("[LoginToCloudWithPassword]", ex);

                // An InvalidCastException from Execute is reported as the enum name of
                // FAILED_REASON.WebsiteNoAccess in a new LoginResult, not as the exception
                // message.
                lr = new LoginResult();
                lr.Reason = FAILED_REASON.WebsiteNoAccess.ToString();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[LoginToCloudWithPassword]", ex);
                lr.Reason = ex.Message;
            }

            return lr;
        }

        public static user.LoginResult LoginToCloudWithToken(string ap, string AgentString, string Token)
        {
            user.LoginResult lr = new LoginResult();
            PostRequest<user.LoginResult> pr = new PostRequest<LoginResult>(ap, "xmltokenlogin", "XMLTokenLogin");
            pr.AddPara("Token", Token);
            pr.AddHeader("x-glad-client", ClientOSEnv.XClientString);

            // client request
            pr.AddHeader("x-glad-agent", AgentString);
            pr.AddHeader("x-glad-devcap", "backup");

            try
            {
                lr = pr.Execute();
            }
            catch (System.InvalidCastException ex)
            {
                GTrace.TraceE("[TokenLogin]" + ex.ToString());

                lr = new LoginResult();
                lr.Reason = FAILED_REASON.WebsiteNoAccess.ToString();
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[TokenLogin]" + ex.ToString());
                // Any other failure returns null rather than a LoginResult, so callers of token
                // login must check for null before reading Reason.
                return null;
            }

            return lr;
        }

        public static user.LoginResult LoginToCloudWithTicket(string ap, string AgentString, string Ticket)
        {
            user.LoginResult lr = new LoginResult();

            PostRequest<user.LoginResult> pr = new PostRequest<LoginResult>(ap, "xaloginwithticket", "XALoginWithTicket");
            pr.AddPara("Ticket", Ticket);

            pr.AddHeader("x-glad-client", ClientOSEnv.XClientString);

            // client request
            pr.AddHeader("x-glad-agent", AgentString);
            pr.AddHeader("x-glad-devcap", "backup");

            try
            {
                lr = pr.Execute();
            }
            catch (Exception ex)
            {
                // Unlike the password and token logins, every exception here, a cast failure
                // included, just puts its message into Reason.
                lr.Reason = ex.Message;
            }

            return lr;
        }

        public static user.LoginResult WebLoginToCloud(string ap, string AgentString, string WebSessionId)
        {
            user.LoginResult lr = new LoginResult();

            PostRequest<user.LoginResult> pr = new PostRequest<LoginResult>(ap, "xmlclientweblogin", "XMLClientWebLoginEx");
            pr.AddPara("WebSessionId", WebSessionId);

            pr.AddHeader("x-glad-client", ClientOSEnv.XClientString);

            pr.AddHeader("x-glad-agent", AgentString);
            pr.AddHeader("x-glad-devcap", "backup");

            try
            {
                lr = pr.Execute();
            }
            catch (Exception ex)
            {
                // Web-session login has the same headers and error handling as ticket login; only
                // the route and the WebSessionId form field differ.
                lr.Reason = ex.Message;
            }

            return lr;
        }

        // Second Step Auth
        public static LoginResult SecondStepAuth(string ap, string AgentString, string Context, string AuthCode)
        {
            user.LoginResult lr = new LoginResult();

            // Context and AuthCode go as form fields and the reply is a LoginResult, the same type
            // the first-step logins return.
            PostRequest<user.LoginResult> pr = new PostRequest<LoginResult>(ap, "xmlsecondstepauth", "XMLSecondStepAuth");
            pr.AddPara("Context", Context);
            pr.AddPara("AuthCode", AuthCode);

            pr.AddHeader("x-glad-client", ClientOSEnv.XClientString);
            pr.AddHeader("x-glad-agent", AgentString); // client side
            pr.AddHeader("x-glad-devcap", "backup"); // client side

            try
            {
                lr = pr.Execute();
            }
            catch (Exception ex)
            {
                lr.Reason = ex.Message;
            }

            return lr;
        }

        public static user.Result Send2FCodeToEmail(string ap, string SecondAuthToken)
        {
            user.Result res = new Result();

            PostRequest<user.Result> pr = new PostRequest<Result>(ap, "xasendcodetoemail", "XASend2FCodeToEmail");
            // Sends only the SecondAuthToken form field, with no token, client or agent headers.
            pr.AddPara("SecondAuthToken", SecondAuthToken);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

        public static user.MetaResult GetBrandingSettings(string ap, string Brid)
        {
            user.MetaResult res = new MetaResult();

            // Needs no session token; Brid is the only input sent.
            PostRequest<user.MetaResult> pr = new PostRequest<MetaResult>(ap, "xmlgetbrandingsettings", "XMLGetBrandingSettings");
            pr.AddPara("Brid", Brid);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

        public static user.MetaResult XAGetDevicePolicySettings(string ap, string Token, string HostId)
        {
            user.MetaResult res = new MetaResult();

            PostRequest<user.MetaResult> pr = new PostRequest<MetaResult>(ap, "xagetdevicepolicysettings", "XAGetDevicePolicySettings");
            pr.AddHeader("x-glad-token", Token);
            // HostId names the device whose policy is read; it goes as a form field, not as the
            // x-glad-hostid header.
            pr.AddPara("HostId", HostId);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

        public static user.Result XASetDevicePolicySetting(string ap, string Token, string HostId, string SettingName, string SettingValue)
        {
            user.Result res = new Result();

            PostRequest<user.Result> pr = new PostRequest<Result>(ap, "xasetdevicepolicysetting", "XASetDevicePolicySetting");
            pr.AddHeader("x-glad-token", Token);
            // The setting name and value are passed as plain form fields with no encoding here,
            // unlike CmdResult in XANodeResponse.
            pr.AddPara("HostId", HostId);
            pr.AddPara("SettingName", SettingName);
            pr.AddPara("SettingValue", SettingValue);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }
        // Multi Agent Lock Support
        public static user.Result XMLDistributedLockFileEx(string Path, bool PermLock, bool Refresh = false)
        {
            // Fills in this host's identity from ClientCtrl and the local machine name from
            // Dns.GetHostName(), so the lock is recorded against the current machine.
            return XMLDistributedLockFileEx(ClientCtrl.AccessPoint, ClientCtrl.SessionToken, Path, ClientCtrl.InstanceId, System.Net.Dns.GetHostName(), PermLock, Refresh);
        }

        public static user.Result XMLDistributedLockFileEx(string ap, string Token, string Path, string HostId, string HostName, bool PermLock, bool Refresh = false)
        {
            user.Result res = new Result();


            PostRequest<user.Result> pr = new PostRequest<Result>(ap, "xmllockfileex", "XMLDistributedLockFileEx");
            // x-glad-perm and x-glad-refresh are each sent as "1" only when their flag is true; a
            // false flag leaves the header out entirely.
            if (PermLock)
                pr.AddHeader("x-glad-perm", "1");

            pr.AddHeader("x-glad-token", Token);
            if (Refresh)
                pr.AddHeader("x-glad-refresh", "1");

            pr.AddPara("Path", Path);
            pr.AddPara("HostId", HostId);
            pr.AddPara("HostName", HostName);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {

                res.Reason = ex.Message;
            }

            return res;
        }

        public static user.Result XMLDistributedUnLockFileEx(string Path)
        {
            return XMLDistributedUnLockFileEx(ClientCtrl.AccessPoint, ClientCtrl.SessionToken, Path, ClientCtrl.InstanceId);
        }

        public static user.Result XMLDistributedUnLockFileEx(string ap, string Token, string Path, string HostId)
        {
            user.Result res = new Result();

            // The lock holder is named by the HostId form field, the same field
            // XMLDistributedLockFileEx sends when taking the lock.
            PostRequest<user.Result> pr = new PostRequest<Result>(ap, "xmlunlockfileex", "XMLDistributedUnLockFileEx");
            pr.AddHeader("x-glad-token", Token);

            pr.AddPara("Path", Path);
            pr.AddPara("HostId", HostId);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

        public static List<NamedValue> GetDistributedLocks(string ap, string Token)
        {
            user.Result res = new Result();

            PostRequest<user.Result> pr = new PostRequest<Result>(ap, "xagetdistributedlocks", "XAGetDistributedLocks");
            pr.AddHeader("x-glad-token", Token);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                // Request failures are logged through System.Diagnostics.Trace rather than GTrace
                // and yield null, not an error result.
                System.Diagnostics.Trace.WriteLine("[cshell][FileLockMgr]GetDistributedLocks " + ex.ToString());
                return null;
            }

            try
            {
                // The lock list comes back as JSON text in res.Context and is parsed into
                // NamedValue entries. A null result from Execute, or JSON that does not parse,
                // throws here, and the catch below turns that into null.
                return JsonConvert.DeserializeObject<List<NamedValue>>(res.Context);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][FileLockMgr]GetDistributedLocks " + ex.ToString());
                return null;
            }
        }

        public static user.Result UnlockDistributedLock(string ap, string Token, string InstanceId, string Path)
        {
            user.Result res = new Result();

            // Uses the unlockfile route and sends the instance id as the x-glad-hostid header,
            // whereas XMLDistributedUnLockFileEx sends HostId as a form field.
            PostRequest<user.Result> pr = new PostRequest<Result>(ap, "unlockfile", "UnLockFile");
            pr.AddHeader("x-glad-token", Token);

            pr.AddPara("Path", Path);
            pr.AddHeader("x-glad-hostid", InstanceId);

            try
            {
                res = pr.Execute();
                return res;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][FileLockMgr]UnlockDistributedLock " + ex.ToString());
                // On failure this returns null, so there is no Reason for callers to read.
                return null;
            }
        }

        public static user.Result XMLDistributedIsLockedFileEx(string Path)
        {
            return XMLDistributedIsLockedFileEx(ClientCtrl.AccessPoint, ClientCtrl.SessionToken, Path, ClientCtrl.InstanceId);
        }

        public static user.Result XMLDistributedIsLockedFileEx(string ap, string Token, string Path, string HostId)
        {
            user.Result res = new Result();

            // Calls the whohaslock route and passes the reply back unchanged, so the caller reads
            // the lock holder from the returned Result.
            PostRequest<user.Result> pr = new PostRequest<Result>(ap, "whohaslock", "WhoHasLockFile");
            pr.AddHeader("x-glad-token", Token);

            pr.AddPara("Path", Path);
            pr.AddPara("HostId", HostId);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

        public static user.BackupSessionResult CreateDeviceBackupSession(string ap, string Token, string InstanceId,
            string SetId, string SetName)
        {
            user.BackupSessionResult bs = new BackupSessionResult();

            PostRequest<user.BackupSessionResult> pr = new PostRequest<BackupSessionResult>(ap, "xacreatedevicebackupsession", "XACreateDeviceBackupSession");
            pr.AddHeader("x-glad-token", Token);
            // InstanceId travels as a form field here, not as the x-glad-hostid header.
            pr.AddPara("InstanceId", InstanceId);

            pr.AddPara("SetId", SetId);
            pr.AddPara("SetName", SetName);

            try
            {
                bs = pr.Execute();
            }
            catch (Exception ex)
            {
                bs.Reason = ex.Message;
            }

            return bs;
        }

        /// <summary>
        /// 记录Client里面的单个配置项
        /// </summary>
        public static user.Result XASetUserSetting(string ap, string Token, string Name, string Value, string Tag, string ChangeTime)
        {
            user.Result res = new Result();

            // Name, Value, Tag and ChangeTime are passed through as given, so the caller chooses
            // the format of ChangeTime.
            PostRequest<user.Result> pr = new PostRequest<Result>(ap, "xasetusersetting", "XASetUserSetting");
            pr.AddHeader("x-glad-token", Token);
            pr.AddPara("Name", Name);
            pr.AddPara("Value", Value);
            pr.AddPara("Tag", Tag);
            pr.AddPara("ChangeTime", ChangeTime);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

        public static user.Result XADeleteUserSetting(string ap, string Token, string Name, string Tag, string ChangeTime)
        {
            user.Result res = new Result();
            // Matches XASetUserSetting minus Value: Name and Tag select the setting, and
            // ChangeTime is sent as given.
            PostRequest<user.Result> pr = new PostRequest<Result>(ap, "xadeleteusersetting", "XADeleteUserSetting");
            pr.AddHeader("x-glad-token", Token);
            pr.AddPara("Name", Name);
            pr.AddPara("Tag", Tag);
            pr.AddPara("ChangeTime", ChangeTime);
            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

        public static user.MetaResult XAGetUserSettings(string ap, string Token, string Tag)
        {
            user.MetaResult res = new MetaResult();
            // Tag is the only filter sent; the reply comes back as a MetaResult, the same type the
            // device policy read returns.
            PostRequest<user.MetaResult> pr = new PostRequest<MetaResult>(ap, "xagetusersettings", "XAGetUserSettings");
            pr.AddHeader("x-glad-token", Token);
            pr.AddPara("Tag", Tag);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

        public static user.NodeRequestResult XANodeRequest(bool Synced)
        {
            user.NodeRequestResult res = new NodeRequestResult();
            PostRequest<user.NodeRequestResult> pr = new PostRequest<NodeRequestResult>(ClientOSEnv.AccessPoint, "xanoderequest", "XANodeRequest");
            
            // The device's identity comes entirely from ClientOSEnv: session token, host name and,
            // below, the instance id.
            pr.AddHeader("x-glad-token", ClientOSEnv.SessionToken);
            pr.AddHeader("x-glad-hostname", ClientOSEnv.HostName);
            pr.AddHeader("x-glad-allow", "1");
            // x-glad-verinfo joins a label, the fixed field 4 and the client version with
            // semicolons; for example, a ClientVersion of 5.1 gives "Windows Client;4;5.1". For
            // any other ClientEnvType, neither verinfo nor svragent is sent.
            if (ClientOSEnv.ClientEnvType == EnvOSType.winclient)
            {
                pr.AddHeader("x-glad-verinfo", "Windows Client;4;" + ClientOSEnv.ClientVersion);
                pr.AddHeader("x-glad-svragent", "false");
            }
            else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
            {
                pr.AddHeader("x-glad-verinfo", "Server Agent;4;" + ClientOSEnv.ClientVersion);
                pr.AddHeader("x-glad-svragent", "true");
            }
            else if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
            {
                pr.AddHeader("x-glad-verinfo", "Mac Client;4;" + ClientOSEnv.ClientVersion);
                pr.AddHeader("x-glad-svragent", "false");
            }

            pr.AddPara("InstanceId",ClientOSEnv.InstanceId);
            // Synced is sent as "True" or "False".
            pr.AddPara("Synced", Synced.ToString());

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

        public static user.Result XANodeResponse(string CmdId, string CmdResult, bool Success)
        {
            user.Result res = new Result();
            PostRequest<user.Result> pr = new PostRequest<Result>(ClientOSEnv.AccessPoint, "xanoderesponse", "XANodeResponse");

            // A non-empty CmdResult is Base64-encoded from its UTF-8 bytes without line breaks, so
            // "ok" is sent as "b2s="; a null or empty value is sent unchanged.
            if (!string.IsNullOrEmpty(CmdResult))
            {
                byte[] cmdbytes = System.Text.Encoding.UTF8.GetBytes(CmdResult);
                CmdResult = Convert.ToBase64String(cmdbytes, Base64FormattingOptions.None);
            }

            pr.AddHeader("x-glad-token", ClientOSEnv.SessionToken);

            // 我是哪一个Device
            pr.AddPara("InstanceId",ClientOSEnv.InstanceId);

            // 是回执哪一个Command
            pr.AddPara("CmdId", CmdId);

            // 为该Command返回的指定信息，比如为列目录返回的XML
            pr.AddPara("CmdResult", CmdResult);

            // 指定该Command是返回得成功还是失败
            pr.AddPara("Success", Success.ToString());

            try
            {
                res = pr.Execute();
                // A null or unsuccessful result is only logged and is still returned, so callers
                // must handle null. The CmdResult text in these logs is the Base64 form.
                if (res == null)
                {
                    GTrace.TraceE("XANodeResponse]falied:" + CmdResult);
                }
                else if (!res.Success)
                {
                    GTrace.TraceE("XANodeResponse]falied:" + res.Reason + "," + CmdResult);
                }
            }
            catch (Exception ex)
            {
                // If Execute throws, res still refers to the default Result created above, so
                // setting Reason here cannot hit null.
                res.Reason = ex.Message;
                GTrace.TraceException("XANodeResponse]" + CmdResult, ex);
            }

            return res;
        }

        public static user.EnumDeviceResult XAGetOwnDevices()
        {
            user.EnumDeviceResult res = new EnumDeviceResult();
            PostRequest<user.EnumDeviceResult> pr = new PostRequest<EnumDeviceResult>(ClientOSEnv.AccessPoint, "xagetowndevices", "XAGetOwnDevices");
            // Sends only the session token from ClientOSEnv, with no instance id or form fields.
            pr.AddHeader("x-glad-token", ClientOSEnv.SessionToken);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Look for Unused Drive Letter
        /// </summary>
        public static user.DriveLetterListResult GetDriveLetterList()
        {
            user.DriveLetterListResult res = new DriveLetterListResult();
            PostRequest<user.DriveLetterListResult> pr = new PostRequest<DriveLetterListResult>(ClientOSEnv.AccessPoint, "xagetdriveletterlist", "XAGetDriveLetterList");
            // Sends only the session token and no form fields; the reply is parsed as a
            // DriveLetterListResult.
            pr.AddHeader("x-glad-token", ClientOSEnv.SessionToken);

            try
            {
                res = pr.Execute();
            }
            catch (Exception ex)
            {
                res.Reason = ex.Message;
            }

            return res;
        }

    }
}
