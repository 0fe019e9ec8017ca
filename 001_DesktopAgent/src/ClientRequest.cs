/*
 * Sends commands and queries to a local HTTP control service and turns its replies into typed
 * objects. Each public method builds a plain-text body and passes it to PostRequest. The body is
 * either one argument, the literal "dummy", or several values joined with "\n". PostRequest posts
 * it under ClientEndPoint and decodes the JSON reply into a WebResult. Query methods require
 * ResultCode SCLOUD_RETCODE_SUCCESS and deserialize Reason as JSON into their return type, while
 * command methods hand the WebResult back as is. GetClientStatus reads the per-thread
 * LastConnectRefused flag that PostRequest sets, so the two must run on the same thread, one
 * straight after the other.
 */
using GladBackupLib;
using PelleNex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Media.Imaging;
using user;

namespace DesktopAgent
{
    /// <summary>
    /// Has only static members. Every caller shares ClientEndPoint, while each thread keeps its own
    /// LastConnectRefused, and no instance is needed to call anything.
    /// </summary>
    public class ClientRequest
    {
        public static string ClientEndPoint = "http://localhost:7654";

        /// <summary>
        /// ThreadStatic gives each thread its own copy, so a refusal seen on one thread cannot leak
        /// into a status check on another. The untimed PostRequest resets it to false at the start
        /// of each call and sets it in its WebException handler. The timed overload leaves it
        /// alone.
        /// </summary>
        [ThreadStatic]
        private static bool LastConnectRefused;

        /// <summary>
        /// Returns null on any failure, except when the socket is refused. In that case it returns
        /// a status whose ClientShellState is offline, so the UI can show a
        /// missing service instead of an error.
        /// </summary>
        public static ClientCtrlStatus GetClientStatus()
        {
            try
            {
                // This query takes no argument, so the body is just the literal "dummy".
                WebResult res = PostRequest("/clientctrl/status", "dummy");
                if (res == null)
                {
                    // A null reply alone cannot tell a stopped service from an unreadable answer,
                    // but the flag PostRequest just left on this thread can. The throw routes the
                    // refused case into the SocketException handler below, which builds the
                    // offline status. Any other null reply is traced and returns null.
                    if (LastConnectRefused)
                        throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.ConnectionRefused);
                    GAgentTrace.TraceE("[ClientStatus] null response");
                    return null;
                }

                // Any other code means the service answered but rejected the query. Reason then
                // holds its message rather than JSON, so it is traced and not deserialized.
                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[ClientStatus] failed:"+ res.ResultCode+", "+res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[ClientStatus]" + res.Reason);
                // On success, Reason carries the status as JSON text. Malformed JSON makes
                // Json.NET throw, which lands in the general handler below and ends in null.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ClientCtrlStatus>(res.Reason);

            }
            catch (System.Net.Sockets.SocketException )
            {
                // Only ClientShellState is set here. Every other field keeps whatever
                // ClientCtrlStatus's constructor gives it, so callers should look at the shell
                // state before trusting the rest.
                ClientCtrlStatus Ret = new ClientCtrlStatus();
                Ret.ClientShellState = ClientState.offline;
                return Ret;
            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[ClientStatus]", ex);
            }

            return null;
        }

        /// <summary>
        /// Asks the service where the product icon is and loads it into a WPF BitmapImage. It
        /// returns null when the reply is missing, carries a failure code, or holds a Reason that
        /// cannot be used as an absolute URI.
        /// </summary>
        public static BitmapImage GetProdIcon()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/prodicon", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[ProdIcon] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[ProdIcon] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceE("[ProdIcon]:"+ res.Reason);
                // BitmapImage properties such as UriSource may only be set between BeginInit and
                // EndInit, so these calls must stay in this order.
                BitmapImage bi3 = new BitmapImage();
                bi3.BeginInit();
                // A relative string such as "icons/a.png" makes the Uri constructor throw
                // UriFormatException. The handler below catches it and the method returns null. An
                // absolute URL or a rooted file path is accepted.
                bi3.UriSource = new Uri(res.Reason);
                bi3.EndInit();

                return bi3;
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[msg]load icon,excep:", ex);
            }

            return null;
        }

        /// <summary>
        /// Asks the service to sign the user out and reduces the outcome to a bool. It returns true
        /// only when the reply carries the success code; no reply, a failure code or any exception
        /// gives false.
        /// </summary>
        public static bool Signout()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/signout", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[Signout] null response");
                    return false;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[Signout] failed:" + res.ResultCode + ", " + res.Reason);
                    return false;
                }
                // On success Reason is ignored; only the code matters here.
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                
            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[ClientStatus]", ex);
            }

            // Reached after either exception handler. A SocketException ends here without any
            // trace entry.
            return false;
        }

        /// <summary>
        /// Fetches system information as a ClientSystemStatus. It follows the same success-code and
        /// JSON rules as the other queries and returns null for every kind of failure.
        /// </summary>
        public static ClientSystemStatus GetClientSysIno()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/sysinfo", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[clientinfo] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[clientinfo] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[clientinfo]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ClientSystemStatus>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[ClientStatus]", ex);
            }

            return null;
        }

        /// <summary>
        /// Sends two fields, task id then index, joined by "\n": DeleteSubTask("t1", 3) posts
        /// "t1\n3". The reply is returned unchecked, so callers must test it for null and check
        /// ResultCode themselves.
        /// </summary>
        public static WebResult DeleteSubTask(string TaskId, int TaskIndex)
        {
            return PostRequest("/clientctrl/deletesubtask", TaskId + "\n" + TaskIndex);
        }
        /// <summary>
        /// Like the other command wrappers, it sends only the task id and returns PostRequest's
        /// result directly. Null means the exchange failed or the reply was unreadable. A WebResult
        /// with a non-success ResultCode means the service refused the command.
        /// </summary>
        public static WebResult PauseScheduledTask(string TaskId)
        {
            return PostRequest("/clientctrl/pausetask", TaskId);

        }
        public static WebResult ResumeScheduledTask(string TaskId)
        {
            return PostRequest("/clientctrl/resumetask", TaskId);
        }
        public static WebResult DeleteScheduledTask(string TaskId)
        {
            return PostRequest("/clientctrl/deletetask", TaskId);
        }
        /// <summary>
        /// Posts to the "forcestart" path and follows the same raw-return contract as the pause,
        /// resume and delete wrappers above.
        /// </summary>
        public static WebResult StartNowScheduledTask(string TaskId)
        {
            return PostRequest("/clientctrl/forcestart", TaskId);
        }
        /// <summary>
        /// Reads the overall sync status into the same ClientSyncStatus type that GetTaskStatus
        /// returns for a single task.
        /// </summary>
        public static ClientSyncStatus GetClientSyncStatus()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/syncstatus", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetClientSyncStatus] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetClientSyncStatus] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[clientinfo]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ClientSyncStatus>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetClientSyncStatus]", ex);
            }
            return null;
        }
        /// <summary>
        /// Per-task variant of the sync status, keyed by TaskId. GetPendingTaskCount,
        /// GetFailedTaskCount and GetTaskStateEx all call it, and each call issues its own request.
        /// </summary>
        public static ClientSyncStatus GetTaskStatus(string TaskId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/taskstats", TaskId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetTaskStatus] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetTaskStatus] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetTaskStatus]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ClientSyncStatus>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetTaskStatus]", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns extended counters for one task. The ref-parameter overload below unpacks this
        /// object for callers that want plain values.
        /// </summary>
        public static STaskInfoEx1 GetSTaskInfoEx1(string TaskId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getstaskinfoex1", TaskId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetSTaskInfoEx1] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetSTaskInfoEx1] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetSTaskInfoEx1]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<STaskInfoEx1>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetSTaskInfoEx1]", ex);
            }
            return null;
        }
        /// <summary>
        /// Flattens GetSTaskInfoEx1 into ref outputs, and the return value says whether they are
        /// real. On false every output is zero; on true each output is copied from the reply.
        /// </summary>
        public static Boolean GetSTaskInfoEx1(string TaskId,
           ref int TotalSub, ref int Running, ref int Failed, ref int Processed,
           ref int Verify, ref long TotalSize, ref long Processing, ref int Speed)
        {
            // Zeroing comes first so a caller never keeps its own leftover values after a failed
            // call.
            TotalSub = 0;
            Running = 0;
            Failed = 0;
            Processed = 0;
            Verify = 0;
            TotalSize = 0;
            Processing = 0;
            Speed = 0;
            // All eight outputs come from this single request, so they describe the same moment.
            STaskInfoEx1 TaskInfo = GetSTaskInfoEx1(TaskId);
            if (TaskInfo == null)
                return false;

            TotalSub = TaskInfo.TotalSub;
            Running = TaskInfo.Running;
            Failed = TaskInfo.Failed;
            Processed = TaskInfo.Processed;
            Verify = TaskInfo.Verify;
            TotalSize = TaskInfo.TotalSize;
            Processing = TaskInfo.Processing;
            Speed = TaskInfo.Speed;

            return true;
        }
        /// <summary>
        /// Returns -1 when the status could not be fetched, which lets a caller tell a failed
        /// lookup from a real count of zero.
        /// </summary>
        public static int GetPendingTaskCount(string TaskId)
        {
            ClientSyncStatus Status = GetTaskStatus(TaskId);
            if (Status == null)
                return -1;

            return Status.Pending;
        }
        /// <summary>
        /// Behaves like GetPendingTaskCount but reads the failed count. Calling both helpers costs
        /// two separate requests, so the two numbers may come from different moments.
        /// </summary>
        public static int GetFailedTaskCount(string TaskId)
        {
            ClientSyncStatus Status = GetTaskStatus(TaskId);
            if (Status == null)
                return -1;

            return Status.Failed;
        }
        /// <summary>
        /// Looks up one backup set's status by SetId and deserializes it as BackupSetStatus.
        /// </summary>
        public static BackupSetStatus GetBackupSetStatus(string SetId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getbackupsetstatus", SetId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetBackupSetStatus] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetBackupSetStatus] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetBackupSetStatus]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<BackupSetStatus>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetBackupSetStatus]", ex);
            }
            return null;
        }
        /// <summary>
        /// Reads the schedule settings of one backup set. It returns null on any failure, including
        /// a successful reply whose JSON does not parse.
        /// </summary>
        public static BackupScheduleSettings GetBackupScheduleSetting(string SetId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getbackupschedule", SetId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetBackupScheduleSetting] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetBackupScheduleSetting] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetBackupScheduleSetting]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<BackupScheduleSettings>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetBackupSetStatus]", ex);
            }
            return null;
        }
        /// <summary>
        /// The success payload must be a JSON array for the deserialization into
        /// List&lt;TargetFolder&gt; to work. Anything else throws and is turned into null.
        /// </summary>
        public static List<TargetFolder> GetBackupSetTargetFolders(string SetId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getbackuptargetfoledrs", SetId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetBackupSetTargetFolders] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetBackupSetTargetFolders] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetBackupSetTargetFolders]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<TargetFolder>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetBackupSetTargetFolders]", ex);
            }
            return null;
        }
        /// <summary>
        /// An empty JSON array gives an empty list, so a null result means failure unless the
        /// service sends the JSON literal null.
        /// </summary>
        public static List<Snapshot> GetBackupSetSnapshots(string SetId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/enumsnapshots", SetId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetBackupSetSnapshots] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetBackupSetSnapshots] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetBackupSetSnapshots]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Snapshot>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetBackupSetSnapshots]", ex);
            }
            return null;
        }
        /// <summary>
        /// Lists the snapshots of a backup set identified by device, set id and set name.
        /// </summary>
        public static List<Snapshot> GetDeviceBackupSetSnapshots(string DeviceId, string SetId, string SetName)
        {
            try
            {
                // Sends three fields in this order: DeviceId, SetId, SetName. ("d1", "s1", "Docs")
                // posts "d1\ns1\nDocs". A null argument concatenates as an empty line, so the
                // field count stays at three.
                WebResult res = PostRequest("/clientctrl/enumdevicesnapshots", DeviceId+"\n"+SetId+"\n"+SetName);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetDeviceBackupSetSnapshots] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetDeviceBackupSetSnapshots] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetDeviceBackupSetSnapshots]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Snapshot>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetDeviceBackupSetSnapshots]", ex);
            }
            return null;
        }
        /// <summary>
        /// Returns the past runs of a backup set as a list of BackupTaskRun.
        /// </summary>
        public static List<BackupTaskRun> GetPastBackupRuns(string SetId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getbackuptaskruns", SetId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetPastBackupRuns] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetPastBackupRuns] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetPastBackupRuns]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<BackupTaskRun>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetPastBackupRuns]", ex);
            }
            return null;
        }
        /// <summary>
        /// Returns at most MaxCount sub-tasks of a backup set that have the given Status, as the
        /// service reports them.
        /// </summary>
        public static List<SubTask> GetDisplayPendingSubTasks(string SetId, string Status, long MaxCount)
        {
            try
            {
                // MaxCount is written as decimal text: ("s1", "X", 50) posts "s1\nX\n50". A
                // newline inside an argument would add a field and shift every later one.
                WebResult res = PostRequest("/clientctrl/getbackuppendingtasks", SetId + "\n" + Status + "\n" + MaxCount);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetDisplayPendingSubTasks] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetDisplayPendingSubTasks] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetDisplayPendingSubTasks]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<SubTask>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetDisplayPendingSubTasks]", ex);
            }
            return null;
        }
        /// <summary>
        /// Counts the sub-tasks of a backup set that have a given status. The result is -1 on any
        /// failure.
        /// </summary>
        public static long GetSubTaskCountByStatus(string SetId, string Status)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getbackuptaskcountbystatus", SetId+"\n"+Status);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetSubTaskCountByStatus] null response");
                    return -1;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetSubTaskCountByStatus] failed:" + res.ResultCode + ", " + res.Reason);
                    return -1;
                }
                GAgentTrace.TraceI("[GetSubTaskCountByStatus]" + res.Reason);
                // Reason carries the bare number rather than JSON, so it is parsed directly: "42"
                // returns 42. Text that is not a whole number throws FormatException, which the
                // handler below catches, giving -1.
                return long.Parse(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetDisplayPendingSubTasks]", ex);
            }
            return -1;
        }
        /// <summary>
        /// Lists one directory of a snapshot through a single request.
        /// </summary>
        public static DirResult ListSnapshotDir(string SetId,string path,
            string snapshotid, string marker, int maxkey,
            bool folderOnly)
        {
            try
            {
                // Sends six fields in fixed order: SetId, path, snapshotid, marker, maxkey,
                // folderOnly. ("s1", "/docs", "p7", null, 100, true) posts
                // "s1\n/docs\np7\n\n100\nTrue". The null marker becomes an empty line, and
                // bool.ToString writes "True" or "False".
                WebResult res = PostRequest("/clientctrl/listsnapshot", SetId+"\n"+ path +"\n"
                    + snapshotid + "\n" + marker + "\n" + maxkey + "\n" 
                    + folderOnly.ToString());
                if (res == null)
                {
                    GAgentTrace.TraceE("[ListSnapshotDir] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[ListSnapshotDir] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[ListSnapshotDir]" + res.Reason);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<DirResult>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[ListSnapshotDir]", ex);
            }
            return null;
        }

        /// <summary>
        /// Device variant of ListSnapshotDir that identifies the set by device id, set id and set
        /// name.
        /// </summary>
        public static DirResult ListDeviecSnapshotDir(string DviceId, string SetId, string SetName, 
            string path, string snapshotid, string marker=null, int maxkey=0, bool folderOnly=false)
        {
            try
            {
                // Sends five fields: DviceId, SetId, SetName, path, snapshotid. ("d1", "s1",
                // "Docs", "/docs", "p7") posts "d1\ns1\nDocs\n/docs\np7".
                WebResult res = PostRequest("/clientctrl/listdevicesnapshot", DviceId+ "\n" + SetId + "\n" + SetName + "\n" + path + "\n"+snapshotid);
                if (res == null)
                {
                    GAgentTrace.TraceE("[ListSnapshotDir] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[ListSnapshotDir] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[ListSnapshotDir]" + res.Reason);

                return Newtonsoft.Json.JsonConvert.DeserializeObject<DirResult>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[ListSnapshotDir]", ex);
            }
            return null;
        }

        /// <summary>
        /// Fetches audit entries of a restore task.
        /// </summary>
        public static List<TaskProcessAuditEntrty> GetRestoreTaskAudits(string RestoreTaskId, 
            long TraceTimeTick, 
            int MaxEntry)
        {
            try
            {
                // Sends three fields: task id, TraceTimeTick and MaxEntry, both numbers as decimal
                // text. ("r1", 637000000000000000, 200) posts "r1\n637000000000000000\n200".
                WebResult res = PostRequest("/clientctrl/getrestoreaudits", RestoreTaskId + "\n" + TraceTimeTick + "\n" + MaxEntry);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetRestoreTaskAudits] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetRestoreTaskAudits] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetRestoreTaskAudits]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<TaskProcessAuditEntrty>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetRestoreTaskAudits]", ex);
            }
            return null;
        }

        /// <summary>
        /// Lists the sub-tasks of a restore task that the service reports as running.
        /// </summary>
        public static List<GladBackupSubRunningTask> GetRestoreRunningTasks(string RestoreTaskId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getrestorerunningtasks", RestoreTaskId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetRestoreRunningTasks] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetRestoreRunningTasks] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetRestoreRunningTasks]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<GladBackupSubRunningTask>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetRestoreRunningTasks]", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the items that belong to a restore task.
        /// </summary>
        public static List<RestoreItem> GetRestoreTaskItems(string RestoreTaskId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getrestoretaskitems", RestoreTaskId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetRestoreTaskItems] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetRestoreTaskItems] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetRestoreTaskItems]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<RestoreItem>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetRestoreTaskItems]", ex);
            }
            return null;
        }

        /// <summary>
        /// Restore counterpart of GetDisplayPendingSubTasks, with the same three-field body of id,
        /// status and count.
        /// </summary>
        public static List<SubTask> GetRestorePendingSubTasks(string RestoreTaskId, string Status, long MaxCount)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getrestorependingtasks", RestoreTaskId + "\n" + Status + "\n" + MaxCount);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetRestorePendingSubTasks] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetRestorePendingSubTasks] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetRestorePendingSubTasks]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<SubTask>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetRestoreTaskAudits]", ex);
            }
            return null;
        }
        /// <summary>
        /// Restore counterpart of GetSubTaskCountByStatus, with -1 as the failure value.
        /// </summary>
        public static long GetRestoreSubTaskCountByStatus(string RestoreTaskId, string Status)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getrestorependingtaskcount", RestoreTaskId + "\n" + Status);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetRestoreSubTaskCountByStatus] null response");
                    return -1;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetRestoreSubTaskCountByStatus] failed:" + res.ResultCode + ", " + res.Reason);
                    return -1;
                }
                GAgentTrace.TraceI("[GetRestoreSubTaskCountByStatus]" + res.Reason);
                // As in the backup version, Reason is a bare number. "0" yields 0, which is
                // distinct from the -1 failure result.
                return long.Parse(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetRestoreSubTaskCountByStatus]", ex);
            }
            return -1;
        }


        /// <summary>
        /// Fetches a single restore task by id.
        /// </summary>
        public static RestoreTask GetRestoreTask(string RestoreTaskId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getrestoretask", RestoreTaskId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetRestoreTask] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetRestoreTask] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetRestoreTask]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<RestoreTask>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetRestoreTask]", ex);
            }
            return null;
        }

        /// <summary>
        /// Lists every backup set. An empty JSON array gives an empty list, distinct from the null
        /// returned on failure.
        /// </summary>
        public static List<BackupSet> GetAllBackupSets()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getbackupsets", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetAllBackupSets] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetAllBackupSets] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetAllBackupSets]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<BackupSet>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetAllBackupSets]", ex);
            }
            return null;
        }
        /// <summary>
        /// Lists every restore task, using the same null-on-failure rule.
        /// </summary>
        public static List<RestoreTask> GetRestoreTasks()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getrestoretasks", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetRestoreTasks] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetRestoreTasks] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetRestoreTasks]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<RestoreTask>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetRestoreTasks]", ex);
            }
            return null;
        }

        /// <summary>
        /// Lists attached folders as GladLinkedFolder entries.
        /// </summary>
        public static List<GladLinkedFolder> GetAttachedFolders()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getattachfolders", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetAttachedFolders] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetAttachedFolders] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetAttachedFolders]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<GladLinkedFolder>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetAttachedFolders]", ex);
            }

            return null;
        }
        /// <summary>
        /// The body is the cloud folder string exactly as given. A null argument throws
        /// ArgumentNullException inside PostRequest before its try, and that exception reaches this
        /// method's caller.
        /// </summary>
        public static WebResult StopSync(string CloudFolder)
        {
            return PostRequest("/clientctrl/stopsync",
                CloudFolder);
        }
        /// <summary>
        /// Detaches by local path and returns the raw WebResult for the caller to check.
        /// </summary>
        public static WebResult Detach(string LocalPath)
        {
            return PostRequest("/clientctrl/detach",
                LocalPath);
        }
        /// <summary>
        /// Sends "True" or "False", the text bool.ToString produces.
        /// </summary>
        public static WebResult EnableQuickTaskTrack(bool Enable)
        {
            return PostRequest("/clientctrl/enablequicktrack",
                Enable.ToString());
        }
        /// <summary>
        /// Lists the scheduled tasks known to the service.
        /// </summary>
        public static List<CYNOTIACheduledTask> GetScheduleTasks()
        {

            try
            {
                WebResult res = PostRequest("/clientctrl/getscheduledtasks", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetScheduleTasks] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetScheduleTasks] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetScheduleTasks]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<CYNOTIACheduledTask>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetScheduleTasks]", ex);
            }

            return null;

        }
        /// <summary>
        /// Enumerates the user's devices into an EnumDeviceResult.
        /// </summary>
        public static EnumDeviceResult GetOwnDevices()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/enumuserdevices", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetOwnDevices] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetOwnDevices] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetOwnDevices]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<EnumDeviceResult>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetOwnDevices]", ex);
            }

            return null;
        }
        /// <summary>
        /// Reads the user settings stored under one Tag and deserializes them as MetaResult.
        /// </summary>
        public static MetaResult GetUserSettings(string Tag)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getusersettings", Tag);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetOwnDevices] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetOwnDevices] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetOwnDevices]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<MetaResult>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetOwnDevices]", ex);
            }

            return null;
        }
        /// <summary>
        /// Lists the sub-tasks the service returns from its system failed-task query.
        /// </summary>
        public static List<SubTask> GetSystemFailedTasks()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getsystemfailedtasks", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetSystemFailedTasks] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetSystemFailedTasks] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetSystemFailedTasks]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<SubTask>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetSystemFailedTasks]", ex);
            }

            return null;
        }
        /// <summary>
        /// Returns the pending sub-tasks of one task as a list, rather than the count
        /// GetPendingTaskCount gives.
        /// </summary>
        public static List<SubTask> GetPendingTasks(string TaskId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/pendingsubtasks", TaskId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetPendingTasks] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetPendingTasks] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetPendingTasks]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<SubTask>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetPendingTasks]", ex);
            }

            return null;
        }
        /// <summary>
        /// Returns the running sub-tasks of a task as scoreboard entries.
        /// </summary>
        public static List<CYNOTIATaskScoreBoardTask> GetRunningTasks(string TaskId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/runningsubtasks", TaskId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetPendingTasks] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetRunningTasks] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetRunningTasks]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<CYNOTIATaskScoreBoardTask>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetRunningTasks]", ex);
            }

            return null;
        }


        /// <summary>
        /// Unpacks GetTaskStatus into ref outputs and returns false when the status cannot be
        /// fetched.
        /// </summary>
        public static Boolean GetTaskStateEx(string TaskId,
            ref int TaskState, ref int SubTaskState, ref int Total,
            ref int Pending, ref int Running, ref int Failed,
            ref int WaitVerify)
        {
            // Both states start as SubTaskStatusFailed, so a false return reads as a failed task
            // rather than as state zero. All counts start at zero.
            TaskState = (int)user.Defs.SubTaskStatus.SubTaskStatusFailed;
            SubTaskState = (int)user.Defs.SubTaskStatus.SubTaskStatusFailed;
            Total = 0;
            Pending = 0;
            Running = 0;
            Failed = 0;
            WaitVerify = 0;

            ClientSyncStatus Status = GetTaskStatus(TaskId);
            if (Status == null)
                return false;

            // Only TaskState and the four counts are copied from the reply. SubTaskState and
            // WaitVerify are not assigned again, so even on success they hold the values set
            // above.
            TaskState = (int)Status.TaskStatus;
            Total = Status.TotalSub;
            Pending = Status.Pending;
            Running = Status.Running;
            Failed = Status.Failed;


            return true;
        }
        /// <summary>
        /// Returns the failed sub-tasks of a task as a list.
        /// </summary>
        public static List<SubTask> GetFailedTasks(string TaskId)
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/failedsubtasks", TaskId);
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetFailedTasks] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetFailedTasks] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetFailedTasks]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<SubTask>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetFailedTasks]", ex);
            }

            return null;
        }
        /// <summary>
        /// Sends two fields, cloud folder first: ("/Cloud/A", "D:\\A") posts "/Cloud/A\nD:\\A".
        /// Swapping the arguments swaps their meaning on the service side.
        /// </summary>
        public static WebResult AttachFolder(string CloudFolder, string LocalFolder)
        {
            return PostRequest("/clientctrl/attachfolder", CloudFolder + "\n"+ LocalFolder);
        }
        /// <summary>
        /// Reads the excluded folders as a plain list of strings.
        /// </summary>
        public static List<string> GetExcludedFolders()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getexcludedfolders", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetExcludedFolders] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetExcludedFolders] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetExcludedFolders]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetExcludedFolders]", ex);
            }
            return null;
        }
        /// <summary>
        /// Adds an excluded folder and returns the raw reply, which the caller must check.
        /// </summary>
        public static WebResult AddExcludedFolder(string LocalFolder)
        {
            return PostRequest("/clientctrl/addexcludedfolder", LocalFolder);
        }
        /// <summary>
        /// Removes an excluded folder and returns the raw reply, which the caller must check.
        /// </summary>
        public static WebResult RemoveExcludedFolder(string LocalFolder)
        {
            return PostRequest("/clientctrl/removeexcludedfolder", LocalFolder);
        }
        /// <summary>
        /// Has three outcomes: null when no reply could be read, Success true on success, or a
        /// Result whose Success was never set true with Reason holding the service message or the
        /// exception text.
        /// </summary>
        public static Result SetPolicySetting(string SettingName,
            string SettingValue)
        {
            Result ret = new Result();
            try
            {
                // Sends name then value: ("limit", "10") posts "limit\n10".
                WebResult res = PostRequest("/clientctrl/setdevicepolicysetting", SettingName + "\n" + SettingValue);
                if (res == null)
                {
                    GAgentTrace.TraceE("[SetPolicySetting] null response");
                    // This path returns null rather than ret, so callers must test for null before
                    // reading Success.
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[SetPolicySetting] failed:" + res.ResultCode + ", " + res.Reason);
                    ret.Reason = res.Reason;
                    return ret;
                }
                ret.Success = true;

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[SetPolicySetting]", ex);
                // ex.ToString includes the exception type, message and stack trace, and all of it
                // ends up in Reason.
                ret.Reason = ex.ToString();
            }

            return ret;
        }
        /// <summary>
        /// Reads the device policy settings as MetaResult. The extra pair of braces forms a plain
        /// block and does not change behavior.
        /// </summary>
        public static MetaResult GetDevicePolicySettings()
        {
            {
                try
                {
                    WebResult res = PostRequest("/clientctrl/getdevicepolicysettings", "dummy");
                    if (res == null)
                    {
                        GAgentTrace.TraceE("[GetDevicePolicySettings] null response");
                        return null;
                    }

                    if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                    {
                        GAgentTrace.TraceE("[GetDevicePolicySettings] failed:" + res.ResultCode + ", " + res.Reason);
                        return null;
                    }
                    GAgentTrace.TraceI("[GetExcludedFolders]" + res.Reason);
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<MetaResult>(res.Reason);

                }
                catch (Exception ex)
                {
                    GAgentTrace.TraceException("[GetDevicePolicySettings]", ex);
                }
                return null;
            }
        }
        /// <summary>
        /// Lists offline folders as NamedValue pairs.
        /// </summary>
        public static List<NamedValue> GetOfflineFolders()
        {
            try
            {
                WebResult res = PostRequest("/clientctrl/getofflinefolders", "dummy");
                if (res == null)
                {
                    GAgentTrace.TraceE("[GetOfflineFolders] null response");
                    return null;
                }

                if (res.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    GAgentTrace.TraceE("[GetOfflineFolders] failed:" + res.ResultCode + ", " + res.Reason);
                    return null;
                }
                GAgentTrace.TraceI("[GetOfflineFolders]" + res.Reason);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<NamedValue>>(res.Reason);

            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[GetOfflineFolders]", ex);
            }

            // An exception gives an empty list here, while a null or failed reply above gives
            // null, so callers must handle both shapes.
            return new List<NamedValue>();
        }
        /// <summary>
        /// Turns offline availability on for the named cloud folder and returns the raw reply.
        /// </summary>
        public static WebResult EnableOfflineFolder(string CloudFolder)
        {
            return PostRequest("/clientctrl/enableoffline", CloudFolder);

        }
        public static WebResult DisableOfflineFolder(string CloudFolder)
        {
            return PostRequest(
                "/clientctrl/disableoffline", CloudFolder);
        }
        /// <summary>
        /// Posts to the "forcedownload" path for the given cloud folder and returns the raw reply.
        /// </summary>
        public static WebResult ForceSyncFolder(string CloudFolder)
        {
            return PostRequest("/clientctrl/forcedownload", CloudFolder);
        }
        /// <summary>
        /// This and the next three commands take no argument and all post the literal "dummy".
        /// </summary>
        public static WebResult PurgeCache()
        {
            return PostRequest("/clientctrl/purgecache", "dummy");
        }
        public static WebResult ResyncFailedTask()
        {
            return PostRequest("/clientctrl/resyncfailedtask", "dummy");
        }
        public static WebResult PauseSync()
        {
            return PostRequest("/clientctrl/pausesynctask", "dummy");
        }
        public static WebResult ResumeSync()
        {
            return PostRequest("/clientctrl/resumesynctask", "dummy");

        }
        /// <summary>
        /// Pauses a restore task by id. This method and the next two return the raw WebResult.
        /// </summary>
        public static WebResult PauseRestoreTask(string RestoreTaskId)
        {
            return PostRequest("/clientctrl/pauserestoretask", RestoreTaskId);
        }
        public static WebResult ResumeRestoreTask(string RestoreTaskId)
        {
            return PostRequest("/clientctrl/resumerestoretask", RestoreTaskId);
        }
        /// <summary>
        /// Sends two fields, task id then sub-task id as decimal text: ("r1", 12) posts "r1\n12".
        /// </summary>
        public static WebResult DeleteRestoreSubTask(string RestoreTaskId, long SubtaskId)
        {
            return PostRequest("/clientctrl/deleterestoresubtask", RestoreTaskId + "\n" + SubtaskId);
        }
        /// <summary>
        /// Sends Body to RelUrl and returns the decoded WebResult, or null when the reply cannot be
        /// read or decoded. A WebException is traced and falls through to the final null. Every
        /// other exception is traced and also yields null. A refused connection is recorded in
        /// LastConnectRefused for the calling thread, so it can be told apart from a bad reply.
        /// </summary>
        public static WebResult PostRequest(string RelUrl, string Body)
        {
            // This sits outside the try, so a malformed ClientEndPoint throws UriFormatException
            // straight to the caller. The typed getters catch it in their own try blocks, while
            // the command wrappers pass it on.
            WebRequest req = WebRequest.Create(ClientEndPoint + RelUrl);
            req.ContentType = "text/plain; charset=utf-8";
            req.Method = "POST";
            // Cleared before any network I/O so the flag describes this call only, never an
            // earlier call on the same thread.
            LastConnectRefused = false;
            // Also outside the try, so a null Body makes Encoding.UTF8.GetBytes throw
            // ArgumentNullException to the caller.
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(Body);
            Stream os = null;
            WebResponse resp = null;
            try
            {
                // HttpWebRequest requires ContentLength before GetRequestStream; setting it
                // afterwards throws. The value is a byte count, not a character count: "é" counts
                // as 2.
                req.ContentLength = raw.Length;
                // Opening the request stream connects to the service. A refused connection shows
                // up here as a WebException.
                os = req.GetRequestStream();
                os.Write(raw, 0, raw.Length);
                os.Flush();


                // The using block disposes the response, and with it the response stream, on every
                // path out of the block, including the returns inside it.
                using(resp = req.GetResponse())
                {
                    if (resp == null)
                    {
                        GAgentTrace.TraceE("[PostRequest]" + RelUrl + ", no response");
                        return null;
                    }

                    Stream MyResponseStream = resp.GetResponseStream();
                    if (MyResponseStream == null)
                    {
                        GAgentTrace.TraceE("[PostRequest]" + RelUrl + ", no response stream");
                        return null;
                    }
                    // StreamReader decodes as UTF-8 unless a byte-order mark in the reply says
                    // otherwise.
                    StreamReader MyStreamReader = new StreamReader(MyResponseStream);
                    string Ret = MyStreamReader.ReadToEnd();
                    // The raw reply is traced in full before decoding, so a reply that fails to
                    // parse still appears in the trace.
                    GAgentTrace.TraceI("[PostRequest]"+ RelUrl+ ", ret:"+Ret);
                    // The reply must be JSON shaped like WebResult. Malformed text throws and is
                    // caught below as a general exception, giving null.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<WebResult>(Ret);
                }

                

            }
            catch (System.Net.WebException webex)
            {
                // GetBaseException follows InnerException down to the innermost exception. The
                // flag becomes true for any socket-level cause, since the error code is not
                // checked, and GetClientStatus then reports offline for all of them. An HTTP error
                // status leaves it false.
                LastConnectRefused = webex.GetBaseException() is System.Net.Sockets.SocketException;
                // No return here, so control runs through finally to the null at the end.
                GAgentTrace.TraceException("[PostRequest]"+RelUrl, webex);
            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[PostRequest]" + RelUrl, ex);
                return null;
            }
            finally
            {
                // Closes the request stream whether the write succeeded or not. os stays null if
                // GetRequestStream itself threw.
                if (os != null)
                    os.Close();
            }
            // Reached only after a WebException, because every path that completes inside the try
            // returns.
            return null;

        }
        /// <summary>
        /// Follows the same flow as the other overload, plus a Timeout in milliseconds for
        /// GetRequestStream and GetResponse. It neither resets nor sets LastConnectRefused, so the
        /// flag keeps whatever the last untimed call on this thread left.
        /// </summary>
        public static WebResult PostRequest(string RelUrl, string Body, int TimeOut)
        {
            WebRequest req = WebRequest.Create(ClientEndPoint + RelUrl);
            req.ContentType = "text/plain; charset=utf-8";
            req.Method = "POST";
            // 5000 allows five seconds, and -1 means no limit. Values below -1 make the setter
            // throw ArgumentOutOfRangeException, which is outside the try and reaches the caller.
            req.Timeout = TimeOut;
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(Body);
            Stream os = null;
            WebResponse resp = null;
            try
            {
                req.ContentLength = raw.Length;
                os = req.GetRequestStream();
                os.Write(raw, 0, raw.Length);
                os.Flush();


                using (resp = req.GetResponse())
                {
                    if (resp == null)
                    {
                        GAgentTrace.TraceE("[PostRequest]" + RelUrl + ", no response");
                        return null;
                    }

                    Stream MyResponseStream = resp.GetResponseStream();
                    if (MyResponseStream == null)
                    {
                        GAgentTrace.TraceE("[PostRequest]" + RelUrl + ", no response stream");
                        return null;
                    }
                    StreamReader MyStreamReader = new StreamReader(MyResponseStream);
                    string Ret = MyStreamReader.ReadToEnd();
                    GAgentTrace.TraceI("[PostRequest]" + RelUrl + ", ret:" + Ret);
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<WebResult>(Ret);
                }



            }
            catch (System.Net.WebException webex)
            {
                // As in the first overload, a WebException falls through to the final null, but
                // here no flag is touched.
                GAgentTrace.TraceException("[PostRequest]" + RelUrl, webex);
            }
            catch (Exception ex)
            {
                GAgentTrace.TraceException("[PostRequest]" + RelUrl, ex);
                return null;
            }
            finally
            {
                if (os != null)
                    os.Close();
            }
            return null;

        }
    }
}
