// Stand-in: the cloud file server at the client's access point (n.svc / u.svc RPC verbs and the
// raw dir, upload, chunk and download endpoints the core calls). This part is the HTTP plumbing,
// the verb table, the session tokens and the layout of the data folder:
//   <data>/state.json                    tokens, settings, policies, devices, storages, locks
//   <data>/<user>/files/...              the user's cloud tree
//   <data>/<user>/snapshots/<id>/...     frozen copies read through x-glad-snapshotid
//   <data>/<user>/devices/<id>/<cmd>.cmd commands waiting for a device (answer: <cmd>.done)
//   <data>/tickets/<ticket>              one-time sign-in grants (the file holds the user name)
//   <data>/branding/<brid>.txt           branding settings, "name=value" lines
//   <data>/mail/<user>.txt               the last second-factor code "e-mailed" to the user
//   <data>/.uploads/                     uploads in progress
// Verbs are registered with AddVerb; another file adds its own in a partial AddSnapshotVerbs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using user;

namespace CloudServer
{
    /// <summary>
    /// One RPC call: the signed-in user (null on open verbs without a token), the body parameters
    /// and the request headers.
    /// </summary>
    public class Call
    {
        public string User { get; set; }
        public Dictionary<string, string> Paras { get; set; }
        public HttpListenerRequest Request { get; set; }

        public string this[string Para] { get { string v; return Paras.TryGetValue(Para, out v) ? v : null; } }
        public string Header(string Name) { return Request.Headers[Name]; }
        public string HostId { get { return Header("x-glad-hostid"); } }
    }

    /// <summary>
    /// What is kept across restarts, saved whole as JSON after each change. Partial, so that a
    /// verb file can keep its own records here too.
    /// </summary>
    public partial class State
    {
        public Dictionary<string, string> Tokens { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, Dictionary<string, NamedValue>> UserSettings { get; set; } = new Dictionary<string, Dictionary<string, NamedValue>>();
        public Dictionary<string, Dictionary<string, string>> Policies { get; set; } = new Dictionary<string, Dictionary<string, string>>();
        public Dictionary<string, Device> Devices { get; set; } = new Dictionary<string, Device>();
        public List<Storage> Storages { get; set; } = new List<Storage>();
        public Dictionary<string, FileLockRecord> Locks { get; set; } = new Dictionary<string, FileLockRecord>();
        public Dictionary<string, long> Changes { get; set; } = new Dictionary<string, long>();
    }

    public class Device
    {
        public string User { get; set; }
        public string InstanceId { get; set; }
        public string HostName { get; set; }
        public string SyncStatus { get; set; }
    }

    public class Storage
    {
        public string User { get; set; }
        public string Name { get; set; }
        public string HostId { get; set; }
        public string LocalFolder { get; set; }
        public string CloudFolder { get; set; }
        public bool Stopped { get; set; }
    }

    public class FileLockRecord
    {
        public string User { get; set; }
        public string Path { get; set; }
        public string HostId { get; set; }
        public string HostName { get; set; }
        public bool Perm { get; set; }
        public DateTime Expires { get; set; }
    }

    public partial class CloudServer
    {
        const string Ns = "http://tempuri.org/";

        class Verb
        {
            public string Func;
            public bool Open;
            public Func<Result> NewReply;
            public Func<Call, Result> Handler;
        }

        readonly Dictionary<string, Verb> mVerbs = new Dictionary<string, Verb>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Action<HttpListenerContext>> mRaw = new Dictionary<string, Action<HttpListenerContext>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> mPasswords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> mSecondFactor = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Every RPC handler runs under this lock; the long poll waits on it.</summary>
        protected readonly object mLock = new object();
        protected State mState = new State();
        HttpListener mListener;

        public string DataFolder { get; private set; }
        public string AccessPoint { get; private set; }
        /// <summary>The chunk size handed out by BeginUploadSessionXML.</summary>
        public int ChunkSize { get; } = 4 * 1024 * 1024;
        /// <summary>How many files one XAMoveFolderFiles call moves before answering MOVEPATCH_CONTINUE.</summary>
        public int MoveBatch { get; set; } = 100;
        /// <summary>How long XAPollSysStatus waits for a change.</summary>
        public int PollSeconds { get; set; } = 30;
        /// <summary>How long a lock that is not permanent lasts without a refresh.</summary>
        public int LockMinutes { get; } = 10;

        /// <summary>
        /// Users come as "name:password" or "name:password:2fa" (a second factor is asked for).
        /// </summary>
        public CloudServer(string Folder, IEnumerable<string> Users)
        {
            DataFolder = Path.GetFullPath(Folder);
            Directory.CreateDirectory(DataFolder);
            foreach (string line in Users)
            {
                string[] x = line.Trim().Split(':');
                if (x.Length < 2 || x[0].Length == 0)
                    continue;
                mPasswords[x[0]] = x[1];
                if (x.Length > 2 && x[2] == "2fa")
                    mSecondFactor.Add(x[0]);
            }
            string stateFile = Path.Combine(DataFolder, "state.json");
            if (File.Exists(stateFile))
                mState = JsonSerializer.Deserialize<State>(File.ReadAllText(stateFile));
            AddAccountVerbs();
            AddFileVerbs();
            AddSnapshotVerbs();
        }

        partial void AddSnapshotVerbs();

        /// <summary>
        /// Path is the request path, e.g. "/namespace/n.svc/xacreatefolder"; Func names the body's
        /// root element and the reply's Func + "Result" element. Verbs not Open need a valid
        /// x-glad-token.
        /// </summary>
        public void AddVerb<T>(string Path, string Func, Func<Call, T> Handler, bool Open = false) where T : Result, new()
        {
            mVerbs[Path] = new Verb { Func = Func, Open = Open, NewReply = () => new T(), Handler = c => Handler(c) };
        }

        public void AddRaw(string Path, Action<HttpListenerContext> Handler)
        {
            mRaw[Path] = Handler;
        }

        public void Start(int Port)
        {
            AccessPoint = "http://127.0.0.1:" + Port;
            mListener = new HttpListener();
            mListener.Prefixes.Add(AccessPoint + "/");
            mListener.Start();
            Task.Run(() =>
            {
                while (mListener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = mListener.GetContext(); }
                    catch (Exception) { break; }
                    Task.Run(() => Serve(ctx));
                }
            });
        }

        public void Stop()
        {
            mListener.Stop();
            mListener.Close();
        }

        void Serve(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                Action<HttpListenerContext> raw;
                Verb v;
                if (mRaw.TryGetValue(path, out raw))
                    raw(ctx);
                else if (ctx.Request.HttpMethod == "POST" && mVerbs.TryGetValue(path, out v))
                    RunVerb(ctx, v);
                else
                    Send(ctx, 404, "no such endpoint: " + path);
            }
            catch (Exception ex)
            {
                try { Send(ctx, 500, ex.Message); } catch (Exception) { }
            }
        }

        void RunVerb(HttpListenerContext ctx, Verb v)
        {
            XDocument doc = XDocument.Load(ctx.Request.InputStream);
            Call c = new Call { Request = ctx.Request, Paras = new Dictionary<string, string>() };
            foreach (XElement e in doc.Root.Elements())
                c.Paras[e.Name.LocalName] = e.Value;
            Result r;
            lock (mLock)
            {
                c.User = UserOf(ctx.Request);
                if (c.User == null && !v.Open)
                {
                    r = v.NewReply();
                    r.Reason = "INVALID_TOKEN";
                }
                else
                {
                    try { r = v.Handler(c); }
                    catch (ArgumentException ex) { r = v.NewReply(); r.Reason = ex.Message; }
                }
            }
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    w.WriteStartElement(v.Func + "Response", Ns);
                    new DataContractSerializer(r.GetType(), v.Func + "Result", Ns).WriteObject(w, r);
                    w.WriteEndElement();
                }
                Send(ctx, 200, ms.ToArray(), "application/xml; charset=utf-8");
            }
        }

        protected static void Send(HttpListenerContext ctx, int Status, string Text)
        {
            Send(ctx, Status, Encoding.UTF8.GetBytes(Text ?? ""), "text/plain; charset=utf-8");
        }

        protected static void Send(HttpListenerContext ctx, int Status, byte[] Body, string ContentType)
        {
            ctx.Response.StatusCode = Status;
            ctx.Response.ContentType = ContentType;
            ctx.Response.ContentLength64 = Body.Length;
            ctx.Response.OutputStream.Write(Body, 0, Body.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// The user whose session token the request carries, or null. Call under mLock.
        /// </summary>
        protected string UserOf(HttpListenerRequest Request)
        {
            string token = Request.Headers["x-glad-token"], user;
            return token != null && mState.Tokens.TryGetValue(token, out user) ? user : null;
        }

        protected static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>Saves the state. Call under mLock.</summary>
        protected void Save()
        {
            string file = Path.Combine(DataFolder, "state.json");
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(mState));
            File.Move(file + ".tmp", file, true);
        }

        /// <summary>
        /// Counts a change of the user's tree and wakes the long polls. Call under mLock.
        /// </summary>
        protected void Changed(string User)
        {
            long n;
            mState.Changes.TryGetValue(User, out n);
            mState.Changes[User] = n + 1;
            Save();
            System.Threading.Monitor.PulseAll(mLock);
        }

        /// <summary>
        /// The folder a user's tree lives in: the live tree, or the frozen copy of a snapshot.
        /// </summary>
        public string Root(string User, string SnapshotId = null)
        {
            if (string.IsNullOrEmpty(SnapshotId))
            {
                string root = Path.Combine(DataFolder, User, "files");
                Directory.CreateDirectory(root);
                return root;
            }
            if (SnapshotId.IndexOfAny(new[] { '/', '\\', '.' }) >= 0)
                throw new ArgumentException("BAD_SNAPSHOT");
            return Path.Combine(DataFolder, User, "snapshots", SnapshotId);
        }

        /// <summary>
        /// Maps a cloud path ("/a/b.txt") to its file under Root. "." and ".." are refused.
        /// </summary>
        public string Local(string User, string CloudPath, string SnapshotId = null)
        {
            string p = Root(User, SnapshotId);
            foreach (string part in (CloudPath ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == "." || part == "..")
                    throw new ArgumentException("BAD_PATH");
                p = Path.Combine(p, part);
            }
            return p;
        }

        /// <summary>
        /// Copies a folder tree; existing files are replaced.
        /// </summary>
        public static void CopyTree(string Src, string Dst)
        {
            Directory.CreateDirectory(Dst);
            foreach (string f in Directory.GetFiles(Src))
            {
                string d = Path.Combine(Dst, Path.GetFileName(f));
                File.Copy(f, d, true);
                File.SetLastWriteTimeUtc(d, File.GetLastWriteTimeUtc(f));
            }
            foreach (string sub in Directory.GetDirectories(Src))
                CopyTree(sub, Path.Combine(Dst, Path.GetFileName(sub)));
        }

        protected static FileNode Node(FileSystemInfo e)
        {
            FileInfo fi = e as FileInfo;
            return new FileNode
            {
                Key = e.Name,
                IsFolder = fi == null,
                Size = fi == null ? 0 : fi.Length,
                Perm = 120,
                ETag = "$$" + e.LastWriteTimeUtc.Ticks,
                LastModified = e.LastWriteTimeUtc.ToString("u"),
                CreateTime = e.CreationTimeUtc
            };
        }

        protected static string Sha1(string File)
        {
            using (FileStream fs = System.IO.File.OpenRead(File))
                return Convert.ToHexString(SHA1.HashData(fs));
        }
    }
}
