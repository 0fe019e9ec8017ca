// Stand-in: the HTTP side of the local client service that DesktopAgent drives
// (ClientRequest.ClientEndPoint, default http://localhost:7654). Every request is a POST of a
// plain-text body to /nativelogin or /clientctrl/<verb>; every reply is HTTP 200 with a JSON
// WebResult whose ResultCode is 0 on success and whose Reason holds the payload (JSON as a string,
// a number) or the error text. The work is done by the core: NamespaceAPI and ClientCtrl for the
// session, TaskScheduler, ScheduledTasks, SubtaskTable and SubTaskMgr for the sync tasks,
// AttachedFolders and FileServer for the folders, ClientPolicySettings for the device policy and
// ClientBackupMgr (BackupMgrInterface, GladBackupLib.BackupMgrBase) for backup and restore, and
// GladBackupLib's sets and RestoreManager's tasks for the run and restore pages' own actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ClientShell;
using GladBackupLib;
using Newtonsoft.Json;
using PelleNex;
using user;

namespace ServerAgent
{
    public class ClientCtrlService : IDisposable
    {
        readonly HttpListener mListener = new HttpListener();
        readonly Dictionary<string, Func<string, WebResult>> mVerbs = new Dictionary<string, Func<string, WebResult>>(StringComparer.OrdinalIgnoreCase);

        public string EndPoint { get; private set; }

        public ClientCtrlService(int Port)
        {
            EndPoint = "http://127.0.0.1:" + Port;
            mListener.Prefixes.Add(EndPoint + "/");
            // The agent's default end point names the host localhost.
            mListener.Prefixes.Add("http://localhost:" + Port + "/");
            // The service runs: until a sign-in the agent is asked for a native login.
            if (ClientCtrl.ClientShellState == ClientState.not_running)
                ClientCtrl.ClientShellState = ClientState.native_login;
            AddSessionVerbs();
            AddTaskVerbs();
            AddFolderVerbs();
            AddBackupVerbs();
        }

        public void Start()
        {
            mListener.Start();
            Thread t = new Thread(Listen);
            t.IsBackground = true;
            t.Start();
        }

        public void Dispose()
        {
            mListener.Close();
        }

        void Listen()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            string body, path = ctx.Request.Url.AbsolutePath;
            using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = sr.ReadToEnd();
            string verb = path.StartsWith("/clientctrl/", StringComparison.OrdinalIgnoreCase) ? path.Substring(12) : path;
            WebResult res;
            Func<string, WebResult> f;
            try
            {
                res = mVerbs.TryGetValue(verb, out f) ? f(body) : Fail("unknown request: " + path);
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[ClientCtrlService]" + path, ex);
                res = Fail(ex.Message);
            }
            byte[] raw = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res));
            try
            {
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = raw.Length;
                ctx.Response.OutputStream.Write(raw, 0, raw.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[ClientCtrlService][reply]" + path, ex);
            }
        }

        #region replies
        static WebResult Ok(object Payload)
        {
            return new WebResult { ResultCode = ResultCode.SCLOUD_RETCODE_SUCCESS, Reason = Payload as string ?? JsonConvert.SerializeObject(Payload) };
        }

        static WebResult Fail(string Reason)
        {
            return new WebResult { ResultCode = 1, Reason = Reason };
        }

        static WebResult Of(Result r)
        {
            if (r == null)
                return Fail("No reply from the server");
            return r.Success ? Ok(r.Reason ?? "") : Fail(r.Reason);
        }

        static WebResult Of(WOSRESULT r)
        {
            return r.Success ? Ok("") : Fail(r.Reason);
        }

        static WebResult Of(IntPtr r, string Failure)
        {
            return r != IntPtr.Zero ? Ok("") : Fail(Failure);
        }

        static string[] Lines(string Body)
        {
            return Body.Replace("\r\n", "\n").Split('\n');
        }
        #endregion

        void AddSessionVerbs()
        {
            mVerbs["/nativelogin"] = b =>
            {
                string[] l = Lines(b);
                if (l.Length < 3)
                    return Fail("Expected access point, user name and password");
                ClientCtrl.AccessPoint = l[0].Trim().TrimEnd('/');
                ClientCtrl.LoginMethod = LoginMethod.native;
                ClientCtrl.ClientShellState = ClientState.login;
                LoginResult lr = NamespaceAPI.LoginToCloud(ClientCtrl.AccessPoint, l[1], l[2]);
                if (lr == null || !lr.Success)
                {
                    ClientCtrl.ClientShellState = ClientState.native_login;
                    return Fail(lr == null ? "No reply from the server" : lr.Reason);
                }
                if (string.IsNullOrEmpty(lr.UserName))
                    lr.UserName = l[1];
                return ClientOSEnv.OnLoginDone(lr) ? Ok("") : Fail("The session could not start");
            };
            mVerbs["status"] = b => Ok(new ClientCtrlStatus
            {
                ClientShellState = ClientCtrl.ClientShellState,
                AccessPoint = ClientCtrl.AccessPoint,
                InstanceId = ClientCtrl.InstanceId,
                UserName = ClientCtrl.SessionUserName,
                MainColorCode = BrandingMgrBase.ProductColodCode ?? "0078d7",
                ProductName = BrandingMgrBase.ProductName,
                SessionToken = ClientCtrl.SessionToken,
                UserId = ClientCtrl.SessionUserId
            });
            mVerbs["signout"] = b =>
            {
                ServerAgentEnv.SignOut();
                return Ok("");
            };
            mVerbs["prodicon"] = b =>
            {
                string icon = Path.Combine(AppContext.BaseDirectory, "brand.ico");
                return File.Exists(icon) ? Ok(new Uri(icon).AbsoluteUri) : Fail("No product icon");
            };
            mVerbs["sysinfo"] = b =>
            {
                int State = 0, TotalSub = 0, Processed = 0, ECount = 0, Failed = 0;
                PelleNex.TaskScheduler.GetCombinedTaskStateEx(ref State, ref TotalSub, ref Processed, ref ECount, ref Failed);
                string quota = CYNOTIASettings.GetString("SavedQuota"), used = CYNOTIASettings.GetString("SavedQuotaUsed");
                long q, u;
                return Ok(new ClientSystemStatus
                {
                    Product = BrandingMgrBase.ProductName,
                    ClientType = ClientOSEnv.OSEnv.GetAgentString().Split(';')[0],
                    ClientVersion = ClientOSEnv.OSEnv.ClientVersion,
                    UserName = ClientCtrl.SessionUserName,
                    AccessPoint = ClientCtrl.AccessPoint,
                    StorageQuota = !long.TryParse(quota, out q) || !long.TryParse(used, out u) ? ""
                        : CommonUtilsShared.FormatBytes(u) + "/" + (q == 0 ? "Unlimited" : CommonUtilsShared.FormatBytes(q)),
                    CacheSize = CommonUtilsShared.FormatBytes(((long)TraceCounter.GetCounter(CommonDefs.CYNOTIA_CACHE_SIZE_HI)) << 32 | TraceCounter.GetCounter(CommonDefs.CYNOTIA_CACHE_SIZE_LOW)),
                    UploadSpeed = string.Format("Total: {0:0.##}  KB/Second", TraceCounter.CYNOTIA_BANDWIDTH_OUTBOUND / 1024d),
                    DownloadSpeed = string.Format("Total: {0:0.##}  KB/Second", TraceCounter.CYNOTIA_BANDWIDTH_INBOUND / 1024d),
                    SyncStatus = SyncText((SyncTaskStatus)State, TotalSub - Processed),
                    SyncProgress = TotalSub > 0 ? Processed * 100 / TotalSub : 0,
                    TaskStatus = (SyncTaskStatus)State
                });
            };
        }

        /// <summary>
        /// The sync line of the overview, as ClientShell's dashboard words it.
        /// </summary>
        static string SyncText(SyncTaskStatus State, int Remaining)
        {
            switch (State)
            {
                case SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING:
                    return Remaining == 0 ? "All data has been synced to " + BrandingMgrBase.ProductName + "." : "Sync is pending (" + Remaining + " subtasks remaining)";
                case SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING:
                    return "Syncing (" + Remaining + " items)";
                case SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED:
                    return "Sync is paused (" + Remaining + " subtasks remaining)";
                case SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED:
                    return "Sync failed (" + Remaining + " subtasks remaining)";
                default:
                    return "All data has been synced to " + BrandingMgrBase.ProductName + ".";
            }
        }

        void AddTaskVerbs()
        {
            mVerbs["syncstatus"] = b =>
            {
                int State = 0, TotalSub = 0, Progress = 0, ECount = 0, Failed = 0;
                PelleNex.TaskScheduler.GetCombinedTaskStateEx(ref State, ref TotalSub, ref Progress, ref ECount, ref Failed);
                return Ok(new ClientSyncStatus { TotalSub = TotalSub, Progress = Progress, ECount = ECount, Failed = Failed, TaskStatus = (SyncTaskStatus)State });
            };
            mVerbs["taskstats"] = b =>
            {
                int State = 0, TotalSub = 0, Pending = 0, Processed = 0, Running = 0, Ignored = 0, Failed = 0;
                if (!PelleNex.TaskScheduler.GetTaskStateEx(b, ref State, ref TotalSub, ref Pending, ref Processed, ref Running, ref Ignored, ref Failed))
                    return Fail("no such task: " + b);
                // The pending and failed counts come from the task's subtask table, as the pages list them.
                return Ok(new ClientSyncStatus { TaskStatus = (SyncTaskStatus)State, TotalSub = TotalSub, Pending = SubTaskMgr.GetPendingTaskCount(b), Running = Running, Failed = SubTaskMgr.GetFailedTaskCount(b) });
            };
            mVerbs["getstaskinfoex1"] = b =>
            {
                int TotalSub = 0, Running = 0, Failed = 0, Processed = 0, Verify = 0, Speed = 0;
                long TotalSize = 0, Processing = 0;
                if (!RunningScheduledTask.GetSTaskInfoEx1(b, ref TotalSub, ref Running, ref Failed, ref Processed, ref Verify, ref TotalSize, ref Processing, ref Speed))
                    return Fail("no such task: " + b);
                return Ok(new STaskInfoEx1 { TotalSub = TotalSub, Running = Running, Failed = Failed, Processed = Processed, Verify = Verify, TotalSize = TotalSize, Processing = Processing, Speed = Speed });
            };
            mVerbs["getscheduledtasks"] = b => Ok(PelleNex.TaskScheduler.GetScheduleTasks() ?? new List<CYNOTIACheduledTask>());
            mVerbs["runningsubtasks"] = b => Ok(TaskScoreBoard.GetRunningTasks(b));
            mVerbs["pendingsubtasks"] = b => Ok(SubTaskMgr.GetPendingTasks(b));
            mVerbs["failedsubtasks"] = b => Ok(SubTaskMgr.GetFailedTasks(b));
            mVerbs["getsystemfailedtasks"] = b => Ok(SubTaskMgr.GetSystemFailedTasks());
            mVerbs["deletesubtask"] = b =>
            {
                string[] l = Lines(b);
                SubTaskMgr.DeleteSubTask(l[0], long.Parse(l[1]));
                return Ok("");
            };
            mVerbs["forcestart"] = b => Of(ClientOSEnv.DeviceTaskScheduler.StartNowScheduledTask(b));
            mVerbs["pausetask"] = b => Of(ClientOSEnv.DeviceTaskScheduler.PauseScheduledTask(b));
            mVerbs["resumetask"] = b => Of(ClientOSEnv.DeviceTaskScheduler.ResumeScheduledTask(b));
            mVerbs["deletetask"] = b => Of(ClientOSEnv.DeviceTaskScheduler.DeleteScheduledTask(b));
            mVerbs["enablequicktrack"] = b =>
            {
                RunningScheduledTask.EnableQuickTaskTrack(bool.Parse(b.Trim()));
                return Ok("");
            };
            mVerbs["pausesynctask"] = b =>
            {
                ClientOSEnv.DeviceTaskScheduler.PauseSyncTask();
                return Ok("");
            };
            mVerbs["resumesynctask"] = b =>
            {
                ClientOSEnv.DeviceTaskScheduler.ResumeSyncTask();
                return Ok("");
            };
            mVerbs["resyncfailedtask"] = b =>
            {
                PelleNex.TaskScheduler.RetryFailedSubTasks();
                return Ok("");
            };
        }

        void AddFolderVerbs()
        {
            mVerbs["getattachfolders"] = b => Ok(AttachedFolders.GetAttachedFolders());
            mVerbs["attachfolder"] = b =>
            {
                string[] l = Lines(b);
                return Of(FileServer.AttachLocalFolder(l[0], l[1]));
            };
            mVerbs["stopsync"] = b => Of(AttachedFolders.StopTwoWaySync(b), "Could not stop the sync of " + b);
            mVerbs["detach"] = b => Of(AttachedFolders.Detach(b), "Not an attached folder: " + b);
            mVerbs["getexcludedfolders"] = b => Ok(AttachedFolders.GetExcludedFolders(null));
            mVerbs["addexcludedfolder"] = b =>
            {
                AttachedFolders.AddExcludFolder(b);
                return Ok("");
            };
            mVerbs["removeexcludedfolder"] = b =>
            {
                AttachedFolders.RemoveExcludedFolder(b);
                return Ok("");
            };
            mVerbs["getofflinefolders"] = b => Ok(FileSysDB.GetOfflineFolders() ?? new List<NamedValue>());
            mVerbs["enableoffline"] = b => Of(FileServer.EnableOffline(b), "Not a folder of the drive: " + b);
            mVerbs["disableoffline"] = b => Of(FileServer.DisableOffline(b), "Not a folder of the drive: " + b);
            mVerbs["forcedownload"] = b =>
            {
                FileServer.ForceSyncFolder(b);
                return Ok("");
            };
            mVerbs["purgecache"] = b =>
            {
                FileServer.PurgeCache();
                return Ok("");
            };
            mVerbs["setdevicepolicysetting"] = b =>
            {
                string[] l = Lines(b);
                return Of(ClientPolicySettings.SetPolicySetting(l[0], l.Length > 1 ? l[1] : ""));
            };
            mVerbs["getdevicepolicysettings"] = b => Meta(ClientPolicySettings.GetDevicePolicySettings());
            mVerbs["getusersettings"] = b => Meta(NamespaceAPIBase.XAGetUserSettings(ClientCtrl.AccessPoint, ClientCtrl.SessionToken, b));
            mVerbs["enumuserdevices"] = b =>
            {
                EnumDeviceResult r = NamespaceAPIBase.XAGetOwnDevices();
                return r != null && r.Success ? Ok(r) : Fail(r == null ? "No reply from the server" : r.Reason);
            };
        }

        static WebResult Meta(MetaResult r)
        {
            return r != null && r.Success ? Ok(r) : Fail(r == null ? "No reply from the server" : r.Reason);
        }

        /// <summary>
        /// The backup and restore verbs map one to one onto ClientBackupMgr; the body is its Para.
        /// </summary>
        void AddBackupVerbs()
        {
            Backup("getbackupsets", b => ClientBackupMgr.GetAllBackupSets());
            Backup("getbackupsetstatus", ClientBackupMgr.GetBackupSetStatus);
            Backup("getbackupschedule", ClientBackupMgr.GetBackupSetScheduleSettings);
            Backup("saveschedulesetting", ClientBackupMgr.SaveBackupSetScheduleSettings);
            Backup("getbackuptargetfoledrs", ClientBackupMgr.GetBackupSetTargetFolders);
            Backup("addbackupset", ClientBackupMgr.AddNewBackupSet);
            Backup("addtargetfoders", ClientBackupMgr.AddTargetFolder);
            Backup("edittargetfoder", ClientBackupMgr.EditTargetFolder);
            Backup("deletetargetfoder", ClientBackupMgr.DeleteTargetFolder);
            Backup("deletebackupset", ClientBackupMgr.DeleteBackupSet);
            Backup("forcestartbackupset", ClientBackupMgr.ForceStartBackupSet);
            Backup("pausebackupset", ClientBackupMgr.PauseBackupSet);
            Backup("resumebackupset", ClientBackupMgr.ResumeBackupSet);
            Backup("addbackupsetsnapshot", ClientBackupMgr.AddSnapshot);
            Backup("setbackupsetname", b =>
            {
                string[] l = Lines(b);
                return ClientBackupMgr.SetBackupSetName(l[0], l.Length > 1 ? l[1] : "");
            });
            Backup("enumsnapshots", ClientBackupMgr.GetSnapshots);
            Backup("listsnapshot", ClientBackupMgr.ListSnapshotDir);
            Backup("getbackuptaskruns", ClientBackupMgr.GetPastBackupRuns);
            Backup("getbackuppendingtasks", ClientBackupMgr.GetDisplayPendingSubTasks);
            Backup("getbackuptaskcountbystatus", ClientBackupMgr.GetSubTaskCountByStatus);
            Backup("getrestoretasks", b => ClientBackupMgr.GetRestoreTasks());
            Backup("getrestoretask", ClientBackupMgr.GetRestoreTask);
            Backup("getrestoretaskitems", ClientBackupMgr.GetRestoreTaskItems);
            Backup("getrestorerunningtasks", ClientBackupMgr.GetRestoreRunningTasks);
            Backup("getrestorependingtasks", ClientBackupMgr.GetRestorePendingSubTasks);
            Backup("getrestorependingtaskcount", ClientBackupMgr.GetRestoreSubTaskCountByStatus);
            Backup("getrestoreaudits", ClientBackupMgr.GetRestoreAuditEx);
            Backup("retryrestoretask", ClientBackupMgr.RetryRestoreTask);
            Backup("deleterestoretask", ClientBackupMgr.DeleteRestoreTask);
            Backup("addrestoretask", ClientBackupMgr.AddRestoreTask);
            Backup("enumdevicesnapshots", ClientBackupMgr.GetDeviceSnapshots);
            Backup("listdevicesnapshot", ClientBackupMgr.ListDeviceSnapshotDir);
            // The run and restore pages' own actions on the set or task that runs here; the body
            // is its id, then the subtask's.
            Backup("deletebackupsubtask", b =>
            {
                string[] l = Lines(b);
                return ((BackupMgrBase)ClientOSEnv.OSEnv.BackupManager).WithSet(l[0], bs =>
                {
                    bs.DeleteSubTask(long.Parse(l[1]));
                    return new Result { Success = true };
                });
            });
            Restore("pauserestoretask", (rt, l) => rt.PauseRestore());
            Restore("resumerestoretask", (rt, l) => rt.PesumeRestore());
            Restore("deleterestoresubtask", (rt, l) => rt.DeleteSubTask(long.Parse(l[1])));
        }

        void Restore(string Verb, Action<RestoreTask, string[]> Act)
        {
            Backup(Verb, b =>
            {
                string[] l = Lines(b);
                return ((BackupMgrBase)ClientOSEnv.OSEnv.BackupManager).WithRestoreTask(l[0], rt =>
                {
                    Act(rt, l);
                    return new Result { Success = true };
                });
            });
        }

        void Backup(string Verb, Func<string, Result> Call)
        {
            mVerbs[Verb] = b => ClientOSEnv.OSEnv.BackupManager == null ? Fail("Not signed in") : Of(Call(b));
        }
    }
}
