/*
 * Provides a client's shared support code: a process-wide web proxy, gzip plus Base64 string
 * compression, audit entry records, and static trace and audit logging. It also wraps numbered OS
 * counters in typed properties. ProxyMgr keeps its proxy settings in static fields, and builds a
 * WebProxy from them on each call that configures a request or client. GTrace chooses an output
 * from ClientOSEnv.ClientEnvType and the cached mTraceEnabled flag. On mac it writes lazily opened
 * trace and audit files under the profile's "logging" folder; on other environments it writes to
 * System.Diagnostics.Trace. The audit writer is flushed by the background loop of a constructed
 * GTrace. TraceCounter reads and writes its values through ClientOSEnv.GetCounter and SetCounter.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using user;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Text;
using Newtonsoft.Json;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Web;


namespace PelleNex
{
    /// <summary>
    /// Proxy settings live in static fields shared by every caller, and GetProxy reads them afresh
    /// on each call. A setting changed now therefore affects only requests and clients configured
    /// afterwards, not ones already set up.
    /// </summary>
    public class ProxyMgr : CommonDefs
    {
        /// <summary>
        /// This is the master switch: while it is false, GetProxy returns null whatever the other
        /// fields hold.
        /// </summary>
        private static bool mUseProxy = false;
        private static string mProxyAddr = null;
        private static string mProxyPort = null;
        private static string mProxyUser = null;
        private static string mProxyPwd = null;
        private static string mProxyByPass = null;

        static public bool UseProxy
        {
            get { return mUseProxy; }
            set { mUseProxy = value; }
        }
        static public string PorxyAddr
        {
            get { return mProxyAddr; }
            set { mProxyAddr = value; }
        }
        static public string ProxyPort
        {
            get { return mProxyPort; }
            set { mProxyPort = value; }
        }
        static public string ProxyUser
        {
            get { return mProxyUser; }
            set { mProxyUser = value; }
        }
        static public string ProxyPwd
        {
            get { return mProxyPwd; }
            set { mProxyPwd = value; }
        }
        static public string ProxyByPass
        {
            get { return mProxyByPass; }
            set { mProxyByPass = value; }
        }


        /// <summary>
        /// Builds a new WebProxy from the current settings, or returns null when the proxy is
        /// disabled. It also returns null when construction throws, for example when int.Parse
        /// fails on a non-numeric port such as "80a".
        /// </summary>
        static private WebProxy GetProxy()
        {
            try
            {
                if (!UseProxy) return null;
                WebProxy WebProxy = null;

                // With no port the address string is passed alone, so it must carry any port
                // itself. With a port of "8080" the proxy is built from the address and the
                // integer 8080.
                if (!string.IsNullOrEmpty(ProxyPort))
                    WebProxy = new WebProxy(PorxyAddr, int.Parse(ProxyPort));
                else
                    WebProxy = new WebProxy(PorxyAddr);
                // The bypass list is separated by semicolons: "localhost;10.*" gives two entries,
                // "localhost" and "10.*".
                if (!string.IsNullOrEmpty(ProxyByPass))
                    WebProxy.BypassList = ProxyByPass.Split(';');
                // Credentials are attached only when a user name is set; the password is passed as
                // stored, even if null. Default credentials are switched off so that only these
                // explicit ones are sent.
                if (!string.IsNullOrEmpty(ProxyUser))
                {
                    NetworkCredential Credentials = new NetworkCredential(ProxyUser, ProxyPwd);
                    WebProxy.UseDefaultCredentials = false;
                    WebProxy.Credentials = Credentials;
                }
                return WebProxy;
            }
            catch (Exception e) { };
            // This is reached only when the try block threw, so callers cannot tell a failure
            // apart from a disabled proxy.
            return null;
        }
        /// <summary>
        /// When GetProxy returns null the request keeps whatever Proxy it already had. Any
        /// exception is swallowed, so the call never fails.
        /// </summary>
        static public void SetWebRequestProxy(WebRequest webRequest)
        {
            try
            {
                WebProxy webProxy = ProxyMgr.GetProxy();
                if (webProxy != null)
                    webRequest.Proxy = webProxy;

            }
            catch (Exception e) { }
        }
        /// <summary>
        /// Does the same for a WebClient: its Proxy is replaced only when a proxy could be built.
        /// </summary>
        static public void SetWebClientProxy(WebClient client)
        {
            try
            {
                WebProxy webProxy = ProxyMgr.GetProxy();
                if (webProxy != null)
                    client.Proxy = webProxy;

            }
            catch (Exception e) { }
        }
    }

    /// <summary>
    /// Converts between strings and gzip-compressed bytes, with UTF-8 as the text encoding at both
    /// ends. Zip pairs with Unzip, and ZipToString pairs with UnzipFromString.
    /// </summary>
    public class StringCompressor
    {
        /// <summary>
        /// Copies until Read returns 0, using a 4096-byte buffer. A 10000-byte source is written in
        /// three chunks of 4096, 4096 and 1808 bytes. Neither stream is rewound or closed here.
        /// </summary>
        public static void CopyTo(Stream src, Stream dest) {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0) {
                dest.Write(bytes, 0, cnt);
            }
        }

        /// <summary>
        /// Returns the compressed bytes as Base64, so the result can travel as text. Only
        /// UnzipFromString, which decodes Base64 before decompressing, reverses it.
        /// </summary>
        public static String ZipToString(string str) {
            var bytes = Zip(str);
            return Convert.ToBase64String(bytes);
        }

        public static string UnzipFromString(string str) {
            var bytes = Convert.FromBase64String(str);
            return Unzip(bytes);
        }

        /// <summary>
        /// The input is encoded as UTF-8 and then compressed into a memory buffer.
        /// </summary>
        public static byte[] Zip(string str) {
            var bytes = Encoding.UTF8.GetBytes(str);

            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream()) {
                using (var gs = new System.IO.Compression.GZipStream(mso, System.IO.Compression.CompressionMode.Compress)) {
                    CopyTo(msi, gs);
                }

                // The gzip stream was disposed just above, which writes its final block and
                // trailer into mso. Reading the array any earlier would return incomplete gzip
                // data.
                return mso.ToArray();
            }
        }

        /// <summary>
        /// Expects a complete gzip stream; input that is not gzip makes GZipStream throw to the
        /// caller.
        /// </summary>
        public static string Unzip(byte[] bytes) {
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream()) {
                using (var gs = new System.IO.Compression.GZipStream(msi, System.IO.Compression.CompressionMode.Decompress)) {
                    CopyTo(gs, mso);
                }

                // The decompressed bytes are decoded as UTF-8, matching the encoding Zip used.
                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }
    }

    /// <summary>
    /// The contract name differs from the class name, so serialized data carries
    /// "ProcessAuditEntry". Only the four members marked DataMember are serialized.
    /// </summary>
    [DataContract(Name = "ProcessAuditEntry")]
    public class TaskProcessAuditEntrty
    {
        [DataMember]
        public TaskProcessAuditType AuditType { get; set; }
        [DataMember]
        public string Subject { get; set; }
        [DataMember]
        public string Trace { get; set; }
        [DataMember]
        public DateTime TraceTime { get; set; }
        /// <summary>
        /// This value is computed from AuditType and has no DataMember attribute, so it is never
        /// serialized. The info, error and default cases decode HTML character references on each
        /// read.
        /// </summary>
        public string TraceIcon
        {
            get
            {
                switch (AuditType)
                {
                    case TaskProcessAuditType.info: return WebUtility.HtmlDecode("&#XD8;");
                    case TaskProcessAuditType.warning: return "I";
                    case TaskProcessAuditType.error: return WebUtility.HtmlDecode("&#X10F;");
                    default: return WebUtility.HtmlDecode("&#XF9;");
                }
            }
        }
        /// <summary>
        /// The default case returns the same color as info, so an audit type outside the three
        /// listed cases looks like info.
        /// </summary>
        public string TraceIconColor
        {
            get
            {
                switch (AuditType)
                {
                    case TaskProcessAuditType.info: return "#565656";
                    case TaskProcessAuditType.warning: return "#A0A000";
                    case TaskProcessAuditType.error: return "#A00000";
                    default: return "#565656";
                }
            }
        }
        /// <summary>
        /// The value is computed on every read from TraceTime, so it changes as time passes without
        /// the entry changing.
        /// </summary>
        public string DisplayTraceTime
        {
            get
            {
                return CommonUtilsShared.GetRelativeTimeString(TraceTime);
            }
        }

        /// <summary>
        /// This parameterless constructor lets serializers create instances before setting the
        /// properties.
        /// </summary>
        public TaskProcessAuditEntrty() { }
        public TaskProcessAuditEntrty(TaskProcessAuditType AType, string s, string t, DateTime dt)
        {
            AuditType = AType;
            Subject = s;
            Trace = t;
            TraceTime = dt;
        }

    }
    /// <summary>
    /// Binds one task id to its own TaskProcessAuditTraceTable. Every method forwards to that
    /// table, and the three Audit methods differ only in the audit type they pass.
    /// </summary>
    public class TaskProcessAudit
    {
        private string mTaskId = null;
        private TaskProcessAuditTraceTable mAuditTable = null;

        public TaskProcessAudit(string TaskId)
        {
            mTaskId = TaskId;
            mAuditTable = new TaskProcessAuditTraceTable(mTaskId);
        }
        /// <summary>
        /// Returns the table's own Initialize result unchanged.
        /// </summary>
        public bool Initialize()
        {
            return mAuditTable.Initialize();
        }
        public void AuditI(string Subject, string Trace)
        {
            mAuditTable.AddTraceEntry(TaskProcessAuditType.info, Subject, Trace);
        }
        public void AuditW(string Subject, string Trace)
        {
            mAuditTable.AddTraceEntry(TaskProcessAuditType.warning, Subject, Trace);
        }
        public void AuditE(string Subject, string Trace)
        {
            mAuditTable.AddTraceEntry(TaskProcessAuditType.error, Subject, Trace);
        }
        /// <summary>
        /// Forwards the tick value and the entry limit as given; the table decides how they filter
        /// and cap the result.
        /// </summary>
        public List<TaskProcessAuditEntrty> GetAuditTrace(Int64 TraceTimeTick, int MaxEntry)
        {
            return mAuditTable.GetAuditTrace(TraceTimeTick, MaxEntry);
        }
    }
    public class GTrace
    {
        /// <summary>
        /// The worker thread is a background thread that loops forever; it does not keep the
        /// process alive after the main thread ends.
        /// </summary>
        public GTrace()
        {
            // Each constructed instance starts its own thread. Several instances give several
            // loops, all flushing the same static audit writer.
            ThreadStart job = new ThreadStart(WorkerFunc);
            mThread = new Thread(job);
            mThread.IsBackground = true;
            mThread.Start();
        }
        private Thread mThread;
        /// <summary>
        /// Sleeps first and then flushes, so the first flush comes about 30 seconds after
        /// construction. Exceptions are swallowed so the loop never ends.
        /// </summary>
        private void WorkerFunc()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(30000);
                    Flush();

                }
                catch (System.Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Set once, when the static fields are initialized. It is the zero point for
        /// ClientStartTime and the date used in the default trace and audit file names.
        /// </summary>
        static DateTime mStartTime = DateTime.Now;
        /// <summary>
        /// Gives seconds since mStartTime as a double. Log lines format it with "{0,10:0.000}", so
        /// 12.3456 seconds appears as "    12.346", right-aligned in ten characters.
        /// </summary>
        static public double ClientStartTime
        {
            get
            {
                return (DateTime.Now - mStartTime).TotalSeconds;
            }
        }
        /// <summary>
        /// Cached when the class is initialized, so later edits to the setting take effect only
        /// through ToggleDebugTrace or Restart.
        /// </summary>
        static public bool mTraceEnabled = IsTraceEnabled();
        /// <summary>
        /// Tracing is on only when the "CanTrace" setting in the "CYNOTIASettings" section parses
        /// as true. An empty setting, "false", or text that does not parse gives false.
        /// </summary>
        static public bool IsTraceEnabled()
        {
            try
            {
                Trace.WriteLine("[NVS]IsTraceEnabled-1");

                string t = CSSettings.GetSingleSetting("CanTrace", "CYNOTIASettings");
                if(!string.IsNullOrEmpty(t)) {
                    try {
                        bool bb = Boolean.Parse(t);
                        if(bb) return true;
                    } catch(Exception ec) {
                        Trace.WriteLine("[trace] IsTraceEnabled failed: " + ec.ToString());
                    }
                }
                return false;
            }catch(Exception  e)
            {
                Trace.WriteLine("[trace] IsTraceEnabled failed: " + e.ToString());
            }
            // This is reached only when reading the setting throws, and in that case tracing is
            // treated as enabled.
            return true;
        }
        /// <summary>
        /// The cached flag changes only if the setting is saved; otherwise the result is returned
        /// without Success being set here. The same string is then parsed with Boolean.Parse, which
        /// accepts "true" or "false" in any letter case.
        /// </summary>
        static public user.Result ToggleDebugTrace(string enable)
        {
            user.Result result = new user.Result();

            if (CSSettings.AddOrUpdateSetting("CanTrace", enable, "CYNOTIASettings")) {
                result.Success = true;
                mTraceEnabled = Boolean.Parse(enable);
            }
            return result;

        }

        /// <summary>
        /// Every Trace and Audit method returns silently until ClientOSEnv.OSEnv is set.
        /// </summary>
        static public void TraceV(string t)
        {
            if (ClientOSEnv.OSEnv == null)
                return;

            // On mac with tracing off this condition fails, so control reaches the last branch and
            // writes a "[cs]" line to Trace instead of the file.
            if (ClientOSEnv.ClientEnvType == EnvOSType.mac && mTraceEnabled)
                WriteLogFile(string.Format("[{0,10:0.000}][V]{1}", GTrace.ClientStartTime, t));
            else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
                Trace.WriteLine("[sa][V]" + t);
            else
                Trace.WriteLine("[cs][V]" + t);
        }
        static public void TraceI(string t)
        {
            if (ClientOSEnv.OSEnv == null)
                return;
            if (ClientOSEnv.ClientEnvType == EnvOSType.mac && mTraceEnabled)
                WriteLogFile(string.Format("[{0,10:0.000}][I]{1}", GTrace.ClientStartTime, t));
            else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
                Trace.WriteLine("[sa][I]" + t);
            else
                Trace.WriteLine("[cs][I]" + t);
        }
        /// <summary>
        /// On mac, exceptions always go to the audit file, and to the log file too when tracing is
        /// on. Elsewhere each newline in the exception text gets the environment tag appended, so
        /// every stack line keeps the "[sa]" or "[cs]" prefix.
        /// </summary>
        static public void TraceException(string t, Exception e)
        {
            if (ClientOSEnv.OSEnv == null)
                return;
            if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
            {
                string s = string.Format("[{0,10:0.000}][E]{1}", GTrace.ClientStartTime, t + ",ex:" + e.ToString());
                WriteAuditFile(s);
                if (mTraceEnabled)
                {
                    WriteLogFile(s);
                }

            } else  if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
                Trace.WriteLine("[sa][E]" + t + ",ex:" + e.ToString().Replace("\n", "\n[sa]"));
            else
                Trace.WriteLine("[cs][E]" + t + ",ex:" + e.ToString().Replace("\n", "\n[cs]"));
        }
        static public void TraceW(string t)
        {
            if (ClientOSEnv.OSEnv == null)
                return;
            if (ClientOSEnv.ClientEnvType == EnvOSType.mac && mTraceEnabled)
                WriteLogFile(string.Format("[{0,10:0.000}][W]{1}", GTrace.ClientStartTime, t));
            else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
                Trace.WriteLine("[sa][W]" + t);
            else
                Trace.WriteLine("[cs][W]" + t);
        }
        /// <summary>
        /// Errors on mac are always audited, whatever the trace flag. This differs from TraceV,
        /// TraceI and TraceW, which write on mac only when tracing is on.
        /// </summary>
        static public void TraceE(string t)
        {
            if (ClientOSEnv.OSEnv == null)
                return;
            if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
            {
                string s = string.Format("[{0,10:0.000}][E]{1}", GTrace.ClientStartTime, t);
                WriteAuditFile(s);
                if (mTraceEnabled)
                {
                    WriteLogFile(s);
                }
            } else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
                Trace.WriteLine("[sa][E]" + t);
            else
                Trace.WriteLine("[cs][E]" + t);
        }
        /// <summary>
        /// On mac this writes an "[AI]" line to the audit file, and also to the log file when
        /// tracing is on. The final branch tags the line "[cs][I]", the same tag TraceI uses.
        /// </summary>
        static public void AuditI(string t)
        {
            if (ClientOSEnv.OSEnv == null)
                return;
            if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
            {
                string s = string.Format("[{0,10:0.000}][AI]{1}", GTrace.ClientStartTime, t);
                WriteAuditFile(s);
                if (mTraceEnabled)
                {
                    WriteLogFile(s);
                }
            } else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
                Trace.WriteLine("[sa][AI]" + t);
            else
                Trace.WriteLine("[cs][I]" + t);
        }
        /// <summary>
        /// This mirrors AuditI with the "[AW]" tag; in the final branch it is tagged "[cs][W]".
        /// </summary>
        static public void AuditW(string t)
        {
            if (ClientOSEnv.OSEnv == null)
                return;
            if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
                {
                    string s = string.Format("[{0,10:0.000}][AW]{1}", GTrace.ClientStartTime, t);
                    WriteAuditFile(s);
                    if (mTraceEnabled)
                    {
                        WriteLogFile(s);
                    }
                } else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
                Trace.WriteLine("[sa][AW]" + t);
            else
                Trace.WriteLine("[cs][W]" + t);

        }
        /// <summary>
        /// Flushes only the audit writer, because the log writer uses AutoFlush. Taking mAuditLock
        /// keeps the flush from running in the middle of a WriteAuditFile or RestartAuditFile call.
        /// </summary>
        static public void Flush()
        {
            try
            {
                lock (mAuditLock)
                {
                    if (mAuditFile != null)
                    {
                        mAuditFile.Flush();
                        mLastFlush = DateTime.Now;
                    }
                }
            }
            catch (System.Exception ex)
            {
            }
        }
        /// <summary>
        /// Both log files and their restart versions are created in this folder, and
        /// purgeAuditTrace deletes files from it.
        /// </summary>
        static string getTracePathRoot()
        {
            return ClientOSEnv.ProfilePathRoot + LocalOSFileSys.PathSeperator + "logging";
        }
        static StreamWriter mLogFile = null;
        static object mLogLock = new object();
        /// <summary>
        /// Opens the trace file on first use and keeps it open for the life of the process. A
        /// failure to create the folder is only reported, and the open is still tried.
        /// </summary>
        static void WriteLogFile(string t)
        {
            try
            {
                // The line is echoed to the console before the lock, so it still appears even when
                // opening or writing the file fails.
                Console.WriteLine(t);
                lock (mLogLock)
                {
                    if(mLogFile == null)
                    { 
                        if (mLogFile == null)
                        {
                            string ProtoPath = getTracePathRoot();

                            try
                            {
                                if(!Directory.Exists(ProtoPath))
                                  Directory.CreateDirectory(ProtoPath);
                            }
                            catch (Exception ee)
                            {
                                Console.WriteLine("[ProfilePath][ex]" + ProtoPath + "," + ee.ToString());
                            }
                            // The name uses the start time's short date, with "/" replaced by "_"
                            // so the date does not split into path segments. Every run started on
                            // the same day appends to the same file.
                            string logFilePath = ProtoPath + LocalOSFileSys.PathSeperator + "trace." + mStartTime.ToLocalTime().ToShortDateString().ToString().Replace("/", "_") + ".log";
                            mLogFile = File.AppendText(logFilePath);
                            // AutoFlush writes each line through at once, which is why Flush does
                            // not handle this writer.
                            mLogFile.AutoFlush = true;
                            // A banner with the start time separates this run's lines from earlier
                            // runs appended to the same file.
                            mLogFile.WriteLine("\n\n\n\n******************************" + mStartTime.ToLocalTime().ToString() + "************************************");
                        }
                    }
                    if(mLogFile != null)
                       mLogFile.WriteLine(t);
                }
            }catch(Exception e)
            {
                Console.WriteLine("[trace]ex:" + e.ToString());
            }
        }
        /// <summary>
        /// Counts restarts in this process so that successive restart files get distinct "r1", "r2"
        /// and so on prefixes. It changes only under mLogLock.
        /// </summary>
        static int mRIndex = 0;
        /// <summary>
        /// Closes the current trace file and opens a new one named from the restart counter and the
        /// full current local time. WriteLogFile then writes to it, because mLogFile is no longer
        /// null.
        /// </summary>
        static void RestartWriteLogFile()
        {
            try
            {
                lock (mLogLock)
                {
                    if (mLogFile != null)
                    {
                        mLogFile.Close();
                        mLogFile = null;
                    }

                    string ProtoPath = getTracePathRoot();

                    try
                    {
                        if (!Directory.Exists(ProtoPath))
                            Directory.CreateDirectory(ProtoPath);
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine("[ProfilePath][ex]" + ProtoPath + "," + ee.ToString());
                    }

                    mRIndex++;
                    DateTime dd = DateTime.Now;
                    string logFilePath = ProtoPath + LocalOSFileSys.PathSeperator + "r" + mRIndex + "." + dd.ToLocalTime().ToString().Replace("/", "_") + ".log";
                    mLogFile = File.AppendText(logFilePath);
                    mLogFile.AutoFlush = true;
                    mLogFile.WriteLine("\n\n\n\n******************************Restart:" + dd.ToLocalTime().ToString() + "************************************");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[RestartWriteLogFile]ex:" + e.ToString());
            }
        }

        static StreamWriter mAuditFile = null;
        static object mAuditLock = new object();
        static DateTime mLastFlush = DateTime.Now;
        /// <summary>
        /// Opens the audit file on first use, named by the start date in the same way as the trace
        /// file.
        /// </summary>
        static void WriteAuditFile(string t)
        {
            try
            {
                lock (mAuditLock)
                {
                    if(mAuditFile == null) 
                    { 
                        if (mAuditFile == null)
                        {
                            string ProtoPath = getTracePathRoot();

                            try
                            {
                                if(!Directory.Exists(ProtoPath))
                                   Directory.CreateDirectory(ProtoPath);
                            }
                            catch (Exception ee)
                            {
                                Console.WriteLine("[ProfilePath][ex]" + ProtoPath + "," + ee.ToString());
                            }
                            string logFilePath = ProtoPath + LocalOSFileSys.PathSeperator + "audit." + mStartTime.ToLocalTime().ToShortDateString().ToString().Replace("/", "_") + ".log";
                            // Unlike the trace file this writer has no AutoFlush, so lines reach
                            // disk only on Flush, which the GTrace worker calls every 30 seconds,
                            // on Close, or when the buffer fills.
                            mAuditFile = File.AppendText(logFilePath);
                            mAuditFile.WriteLine("\n\n\n\n******************************" + mStartTime.ToLocalTime().ToString() + "************************************");
                        }
                    }
                    if(mAuditFile != null)
                         mAuditFile.WriteLine(t);
                }
            }catch(Exception e)
            {
                Console.WriteLine("[audit]ex:" + e.ToString());
            }
        }
        /// <summary>
        /// Closing the old writer flushes its buffered lines before the new audit file, named from
        /// the current local time, takes its place.
        /// </summary>
        static void RestartAuditFile()
        {
            try
            {
                lock (mAuditLock)
                {
                    if (mAuditFile != null)
                    {
                        mAuditFile.Close();
                        mAuditFile = null;
                    }
                    string ProtoPath = getTracePathRoot();

                    try
                    {
                        if (!Directory.Exists(ProtoPath))
                            Directory.CreateDirectory(ProtoPath);
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine("[ProfilePath][ex]" + ProtoPath + "," + ee.ToString());
                    }
                    DateTime dd = DateTime.Now;
                    string logFilePath = ProtoPath + LocalOSFileSys.PathSeperator + "audit." + dd.ToLocalTime().ToString().Replace("/", "_") + ".log";
                    mAuditFile = File.AppendText(logFilePath);
                    mAuditFile.WriteLine("\n\n\n\n******************************Restart:" + dd.ToLocalTime().ToString() + "************************************");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[audit]ex:" + e.ToString());
            }
        }
        /// <summary>
        /// Forces tracing on for this process, without saving the setting, and then starts fresh
        /// trace and audit files.
        /// </summary>
        static public void Restart()
        {
            mTraceEnabled = true;
            RestartWriteLogFile();
            RestartAuditFile();
        }
        /// <summary>
        /// Deletes every top-level file in the logging folder whose last write time is earlier than
        /// the given time, whether it is a trace, audit or restart file. Subfolders are not
        /// visited.
        /// </summary>
        static public void purgeAuditTrace(DateTime olderThanDate)
        {
            string ProtoPath = getTracePathRoot();
            try
            {
                if (Directory.Exists(ProtoPath))
                {
                    DirectoryInfo dir= new DirectoryInfo(ProtoPath);
                    FileInfo[] files = dir.GetFiles();
                    if (files != null)
                    {
                        int cnt = 0;
                        foreach (FileInfo f in files)
                        {
                            // Files still open for appending have recent write times, so the
                            // current run's files normally fall outside the cutoff.
                            if (f.LastWriteTime < olderThanDate)
                            {
                                // If a deletion throws, the catch below ends the whole loop, and
                                // the remaining files and the count line are skipped.
                                f.Delete();
                                cnt++;

                            }
                        }
                        Console.WriteLine("[PurgeAuditTrace]");
                        // The count goes through TraceI, so it reaches the log only under the same
                        // environment and flag rules as any other TraceI line.
                        GTrace.TraceI("[PurgeAuditTrace] Older than" + olderThanDate + ", " + cnt + "deletions");

                    }
                }

            }
            catch (Exception ee)
            {
                Console.WriteLine("[PurgeAuditTrace][ex]" + ProtoPath + "," + ee.ToString());
            }

        }

    }
    //IOP23		0x17	Drive Letter
    //IOP26		0x1A	Running Task Ver
    //IOP27		0x1B	Time Stamp Schedule changed

    public class TraceCounter : CommonDefs
    {

        /// <summary>
        /// Every flag property here treats a non-zero counter as true, and its setter stores 1 or
        /// 0. This one reads and writes counter 53.
        /// </summary>
        public static bool CYNOTIA_IS_OFFLINE_EX
        {
            get
            {
                if (GetCounter(53u) != 0)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    SetCounter(53u, 1);
                else
                    SetCounter(53u, 0);

            }
        }
        /// <summary>
        /// Uses counter 70, which CYNOTIA_IS_OFFLINE also checks.
        /// </summary>
        public static bool CYNOTIA_IS_FORCE_OFFLINE
        {
            get
            {
                if (GetCounter(70u) != 0)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    SetCounter(70u, 1);
                else
                    SetCounter(70u, 0);

            }
        }
        /// <summary>
        /// Read only: true when either counter 53 or counter 70 is non-zero, so either setter can
        /// make it true.
        /// </summary>
        public static bool CYNOTIA_IS_OFFLINE
        {
            get
            {
                if (GetCounter(53u) != 0)
                    return true;
                else if (GetCounter(70u) != 0)
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Tests bit 10 of the account capability counter. A cap of 1040 (1024 + 16) gives true
        /// here, and false for CYNOTIA_NO_OFFLINE, which needs 16384.
        /// </summary>
        public static bool CYNOTIA_KEEP_CMD_CHANNLE
        {
            get
            {
                if ((1024u & CYNOTIA_ACCOUNT_CAP) == 1024u)
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Tests bit 14 (16384) of the same capability value.
        /// </summary>
        public static bool CYNOTIA_NO_OFFLINE
        {
            get
            {
                if ((16384u & CYNOTIA_ACCOUNT_CAP) == 16384u)
                    return true;
                else
                    return false;
            }
        }
        public static bool CYNOTIA_TERM_MODE
        {
            get
            {
                if (GetCounter(71u) != 0)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value)
                    SetCounter(71u, 1);
                else
                    SetCounter(71u, 0);

            }
        }

        /// <summary>
        /// The value is passed straight through to counter 42, which the two bit-test properties
        /// above read.
        /// </summary>
        public static UInt32 CYNOTIA_ACCOUNT_CAP
        {
            get
            {
                return GetCounter(42u);
            }
            set
            {
                SetCounter(42u, (uint)value);

            }
        }
        /// <summary>
        /// True whenever counter 72 holds any value other than 41, including 0.
        /// </summary>
        public static bool CYNOTIA_IS_SYNCING
        {
            get
            {
   
                 if (GetCounter(72u) != 41u)
                    return true;
                 else
                    return false;
            }
        }
        public static bool CYNOTIA_IS_SYNCED
        {
            get
            {

                if (GetCounter(89u) != 0)
                    return true;
                else
                    return false;
            }
        }
        public static UInt32 CYNOTIA_RUNNING_TASK_VER
        {
            get
            {
                return GetCounter(26u);
            }
            set
            {
                SetCounter(26u, (uint)value);

            }
        }
        /// <summary>
        /// The unsigned counter is widened to Int64, so the result is never negative and never
        /// exceeds UInt32.MaxValue. Counter 87 below is handled the same way.
        /// </summary>
        public static Int64 CYNOTIA_BANDWIDTH_INBOUND
        {
            get
            {
                return GetCounter(88u);
            }

        }
        public static Int64 CYNOTIA_BANDWIDTH_OUTBOUND
        {
            get
            {
                return GetCounter(87u);
            }

        }

        /// <summary>
        /// Stores the millisecond tick count as a change stamp. In the default unchecked context
        /// the cast keeps the bit pattern, so a negative TickCount becomes a large unsigned value.
        /// </summary>
        public static void OnScheduleTaskChanged()
        {
            SetCounter(27u, (uint)Environment.TickCount);
        }

        /// <summary>
        /// Returns null when counter 23 is 0. Otherwise the counter value becomes a single
        /// character, so a stored 67 is read back as "C".
        /// </summary>
        public static string GetDriveLetter()
        {
            UInt32 driveletter = GetCounter(23u);
            if (driveletter == 0)
                return null;
            char[] s = new char[1];
            s[0] = (char)driveletter;
            return new string(s);
        }
        /// <summary>
        /// Only the first character is stored, as its UTF-16 code: "D:\" stores 68, and
        /// GetDriveLetter then returns "D". Null or empty input clears the counter to 0.
        /// </summary>
        public static void SetDriveLetter(string DriveLetter)
        {
            if (string.IsNullOrEmpty(DriveLetter))
                SetCounter(23u, 0);
            else
                SetCounter(23u, Convert.ToUInt16(DriveLetter[0]));
        }

        /// <summary>
        /// Every counter read and write in this class goes through these two methods to
        /// ClientOSEnv.
        /// </summary>
        public static void SetCounter(uint Index, uint Value)
        {
            ClientOSEnv.SetCounter(Index,Value);
        }
        public static uint GetCounter(uint Index)
        {
            return ClientOSEnv.GetCounter(Index);
            
        }
        /// <summary>
        /// Passes through ClientOSEnv's value; nothing in GTrace consults it.
        /// </summary>
        public static uint GetTraceLevel()
        {
            return ClientOSEnv.GetTraceLevel();
        }

    }

}
