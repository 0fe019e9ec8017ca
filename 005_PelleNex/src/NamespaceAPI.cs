/*
 * Wraps the NamespaceAPIBase cloud calls so callers can leave out values the client already holds.
 * The agent string comes from ClientOSEnv.GetAgentString(), and the session token, access point
 * and instance id come from ClientOSEnv or ClientCtrl. The directory, storage, sync-folder and
 * polling methods build their own PostRequest: they add token and host headers and form fields,
 * then run it. If Execute throws, these methods return the freshly built result with only Reason
 * set to the exception message, so a failure arrives as a result object and not as an exception.
 * GetFileCloudStream instead opens a direct HTTP GET download and gives the caller the open
 * response stream and a release callback.
 */
using System;
using System.IO;
using user;
using System.Web;
using System.Collections.Generic;

namespace PelleNex
{
    /// <summary>
    /// Every member is static; deriving from NamespaceAPIBase lets the short overloads here reach
    /// the full-argument base overloads by simple name.
    /// </summary>
    public class NamespaceAPI : NamespaceAPIBase
    {
        /// <summary>
        /// Login to cloud service to get authority
        /// </summary>
        public static user.LoginResult LoginToCloud(string ap, string username, string password)
        {
            // Password login sends no session token, so only the agent string is added and the
            // other arguments go to LoginToCloudWithPassword unchanged.
            return LoginToCloudWithPassword(ap, ClientOSEnv.GetAgentString(), username, password);
        }

        /// <summary>
        /// Login with Token
        /// </summary>
        public static user.LoginResult LoginToCloud(string ap, string Token)
        {
            // LoginToCloudWithToken returns null on any exception other than a cast failure, so
            // this overload can return null too.
            return LoginToCloudWithToken(ap, ClientOSEnv.GetAgentString(), Token);
        }

        public static user.LoginResult LoginToCloudWithTicket(string ap, string Ticket)
        {
            // With the extra agent argument, this call resolves to the three-string base overload
            // in NamespaceAPIBase, not back to this method.
            return LoginToCloudWithTicket(ap, ClientOSEnv.GetAgentString(), Ticket);
        }

        /// <summary>
        /// Login to the Cloud with WebSessionId
        /// </summary>

        public static user.LoginResult WebLoginToCloud(string ap, string WebSessionId)
        {
            return WebLoginToCloud(ap, ClientOSEnv.GetAgentString(), WebSessionId);
        }

        public static LoginResult SecondStepAuth(string ap, string Context, string AuthCode)
        {
            // Same pattern as the logins: only the agent string is added, and Context and AuthCode
            // pass through unchanged.
            return SecondStepAuth(ap, ClientOSEnv.GetAgentString(), Context, AuthCode);
        }

        public static user.MetaResult XAGetDevicePolicySettings(string ap, string HostId)
        {
            // The token sent is whatever ClientOSEnv.SessionToken holds when this is called, so
            // these token-bearing wrappers depend on it having been set first.
            return XAGetDevicePolicySettings(ap, ClientOSEnv.SessionToken, HostId);
        }

        public static user.Result XASetDevicePolicySetting(string ap, string HostId, string SettingName, string SettingValue)
        {
            return XASetDevicePolicySetting(ap, ClientOSEnv.SessionToken, HostId, SettingName, SettingValue);
        }
        
        public static user.Result XMLDistributedLockFileEx(string ap, string Path, string HostId, string HostName, bool PermLock)
        {
            // Refresh keeps its default of false, so this wrapper never sends x-glad-refresh; the
            // base overload is needed to refresh a lock.
            return XMLDistributedLockFileEx(ap, ClientOSEnv.SessionToken, Path, HostId, HostName, PermLock);
        }

        public static user.Result XMLDistributedUnLockFileEx(string ap, string Path, string HostId)
        {
            return XMLDistributedUnLockFileEx(ap, ClientOSEnv.SessionToken, Path, HostId);
        }

        public static List<NamedValue> GetDistributedLocks(string ap)
        {
            // Returns null, not an empty list, when either the request or the JSON parse fails.
            return GetDistributedLocks(ap, ClientOSEnv.SessionToken);
        }

        public static user.Result UnlockDistributedLock(string ap, string Path)
        {
            // Unlike XMLDistributedUnLockFileEx, this targets the unlockfile route and always
            // sends this machine's ClientOSEnv.InstanceId as the host id.
            return UnlockDistributedLock(ap, ClientOSEnv.SessionToken, ClientOSEnv.InstanceId, Path);
        }

        public static user.BackupSessionResult CreateDeviceBackupSession(string SetId, string SetName)
        {
            // The access point also comes from ClientOSEnv here, so unlike most wrappers this one
            // takes no ap argument.
            return CreateDeviceBackupSession(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, ClientOSEnv.InstanceId, SetId, SetName);
        }

        public static user.Result XASetUserSetting(string ap, string Name, string Value, string Tag, string ChangeTime)
        {
            return XASetUserSetting(ap, ClientOSEnv.SessionToken, Name, Value, Tag, ChangeTime);
        }

        public static user.Result XADeleteUserSetting(string ap, string Name, string Tag, string ChangeTime)
        {
            return XADeleteUserSetting(ap, ClientOSEnv.SessionToken, Name, Tag, ChangeTime);
        }

        public static user.MetaResult XAGetUserSettings(string Tag)
        {
            // Reads both the access point and the token from ClientOSEnv; only Tag comes from the
            // caller.
            return XAGetUserSettings(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, Tag);
        }

        /// <summary>
        /// 查看云盘目录，当Container为“/”的时候显示出Storage Name
        /// </summary>
        public static user.DirResult XADir(string Container, bool folderonly = false, string Marker = null, int PageSize = 0,
            bool Background = false)
        {
            // This object is what comes back if Execute throws: a default DirResult with only
            // Reason filled in.
            user.DirResult dr = new DirResult();

            PostRequest<user.DirResult> pr = new PostRequest<DirResult>(ClientOSEnv.AccessPoint, "xadir", "XADir");
            pr.AddHeader("x-glad-token", ClientOSEnv.SessionToken);

            // Paging headers are sent only when set: a null or empty Marker and a PageSize of 0
            // add no key-marker or max-keys header, while a PageSize of 100 sends max-keys as
            // "100".
            if (!string.IsNullOrEmpty(Marker))
                pr.AddHeader("key-marker", Marker);

            if (PageSize != 0)
                pr.AddHeader("max-keys", "" + PageSize);

            //添加HostId
            pr.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            // x-glad-background is added only when Background is true; when it is false the header
            // is left out rather than sent as 0.
            if (Background)
            {
                pr.AddHeader("x-glad-background", "1");
            }

            pr.AddPara("path", Container);
            // bool.ToString() yields "True" or "False" with a capital first letter.
            pr.AddPara("folderonly", folderonly.ToString());

            try
            {
                dr = pr.Execute();
            }
            catch (Exception ex)
            {
                dr.Reason = ex.Message;
            }

            return dr;
        }

        /// <summary>
        /// On success the caller owns stream and must call release after reading, because release
        /// disposes the underlying response. On any failure, stream and release stay null,
        /// totalSize stays 0, and the returned WOSRESULT carries the error text.
        /// </summary>
        public static WOSRESULT GetFileCloudStream(string path, out long totalSize, out Stream stream, out Action release)
        {
            stream = null;
            totalSize = 0;
            release = null;

            try
            {
                // 构造Stream
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(path);
                string str = Convert.ToBase64String(bytes);

                // The path travels in the query as UTF-8 Base64 with each '+' changed to ':', so
                // an encoded "ab+c" is sent as "ab:c"; '/' and '=' are left as they are.
                string url = ClientOSEnv.AccessPoint + "/storage/download.dn?uf=" + str.Replace("+", ":");
                GTrace.TraceI("[CloudFile][GetFileCloudStream]" + path + "," + url);

                System.Net.HttpWebRequest request =
                    (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

                request.AllowWriteStreamBuffering = false;
                request.Method = "GET";
                request.Headers["x-glad-token"] = ClientOSEnv.SessionToken;

                var response = request.GetResponse();
                // HttpWebResponse reports ContentLength as -1 when the server sends no
                // Content-Length, so totalSize can be negative.
                totalSize = response.ContentLength;
                stream = response.GetResponseStream();
                // The response is not disposed here, because that would close the stream being
                // returned; the lambda hands that step to the caller.
                release = () => response.Dispose();

                // 执行
                return WOSRESULT.WR_SUCCESS;
            }
            catch (System.Net.WebException ex)
            {
                // When the server's error body can be read, it replaces the exception text in the
                // result. ex.Response is null for failures such as timeouts or name-resolution
                // errors; the resulting NullReferenceException falls to the inner catch, which
                // returns the exception text instead.
                try
                {
                    WOSRESULT wr = new WOSRESULT(4294901896u, ex.ToString());
                    using (System.IO.Stream streamResponse = ex.Response.GetResponseStream())
                    {
                        using (StreamReader responseStreamReader = new StreamReader(streamResponse))
                        {
                            string err = responseStreamReader.ReadToEnd();
                            GTrace.TraceE("[CloudFile][GetFileCloudStream][exce]" + path + "," + err);

                            wr = new WOSRESULT(4294901896u, err);
                        }
                        streamResponse.Close();
                    }

                    return wr;
                }
                catch (Exception)
                {
                    GTrace.TraceException("[CloudFile][GetFileCloudStream][exce]" + path, ex);
                    return new WOSRESULT(4294901896u, ex.ToString());
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[CloudFile][GetFileCloudStream][exce]" + path, ex);
                return new WOSRESULT(4294901896u, ex.ToString());
            }
        }

        public static user.Result AddStorage(string Name, TallanorStorageDescriptor gsd)
        {
            // AddStorage, RemoveStorage, StopSync and GetAttachedFolders read the access point,
            // token and instance id from ClientCtrl, not ClientOSEnv.
            user.Result res = new Result();

            PostRequest<user.Result> pr = new PostRequest<Result>(ClientCtrl.AccessPoint, "xaaddstorage", "XAAddStorage");
            pr.AddHeader("x-glad-token", ClientCtrl.SessionToken);

            pr.AddPara("Name", Name);
            // The storage descriptor is sent as the Value form field, serialized by its own toXml
            // method.
            pr.AddPara("Value", gsd.toXml());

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

        public static user.Result RemoveStorage(string Name)
        {
            user.Result res = new Result();

            PostRequest<user.Result> pr = new PostRequest<Result>(ClientCtrl.AccessPoint, "xaremovestorage", "XARemoveStorage");

            pr.AddHeader("x-glad-token", ClientCtrl.SessionToken);
            // RemoveStorage and StopSync identify this host through the x-glad-hostid header,
            // while GetAttachedFolders sends the instance id as a HostId form field.
            pr.AddHeader("x-glad-hostid", ClientCtrl.InstanceId);
            pr.AddPara("Name", Name);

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
        /// Stop syncing a Local Sync Folder
        /// </summary>
        public static user.Result StopSync(string Name)
        {
            user.Result res = new Result();

            PostRequest<user.Result> pr = new PostRequest<Result>(ClientCtrl.AccessPoint, "xastopsync", "XAStopSyncLocalFolder");

            pr.AddHeader("x-glad-token", ClientCtrl.SessionToken);
            pr.AddHeader("x-glad-hostid", ClientCtrl.InstanceId);
            pr.AddPara("Name", Name);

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

        public static user.AttachedFoldersResult GetAttachedFolders()
        {
            user.AttachedFoldersResult res = new AttachedFoldersResult();
            PostRequest<user.AttachedFoldersResult> pr = new PostRequest<AttachedFoldersResult>(ClientCtrl.AccessPoint, "xagetattachedfolders", "XAGetAttachedFoldersforHost");
            pr.AddHeader("x-glad-token", ClientCtrl.SessionToken);
            // Here the host is named in the form body, not in a header, unlike RemoveStorage and
            // StopSync.
            pr.AddPara("HostId", ClientCtrl.InstanceId);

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
        
        // Long Polling...
        public static SysPollResult XAPollSysStatus(long ChangeId, string SyncStatus)
        {
            // Returned unchanged if Execute throws, with Reason set to the exception message.
            user.SysPollResult res = new SysPollResult();
            PostRequest<user.SysPollResult> pr = new PostRequest<SysPollResult>(ClientOSEnv.AccessPoint, "xapollstatus", "XAPollSysStatus");
            pr.AddHeader("x-glad-token", ClientOSEnv.SessionToken);
            // This method uses ClientOSEnv for the access point, token and instance id, unlike the
            // storage calls above it.
            pr.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);

            // to Report the Client Side ChangeId
            pr.AddHeader("x-glad_lastchange", "" + ChangeId);                                                         

            // Sync state with Cloud 
            if (!string.IsNullOrEmpty(SyncStatus))
            {
                // x-glad-syncstatus is sent only for a non-empty status; a null or empty status
                // sends no header and logs "no sync status" instead.
                pr.AddHeader("x-glad-syncstatus", SyncStatus ?? "");
                GTrace.TraceI("[ChangeMgr][poll]" + SyncStatus);
            }
            else
            {
                GTrace.TraceI("[ChangeMgr][poll]no sync status");
            }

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
