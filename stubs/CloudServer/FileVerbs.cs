// Stand-in: the cloud server's file side over <data>/<user>/files - folders, file info, delete,
// rename, move and batch move (MOVEPATCH_CONTINUE), listing (n.svc/dir and XADir, snapshot-aware),
// single and chunked uploads, downloads (snapshot-aware) and distributed file locks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using user;

namespace CloudServer
{
    public partial class CloudServer
    {
        class UploadSession
        {
            public string User, CloudPath, LastModified, TempFile;
            public long Size;
            public Dictionary<long, long> Parts = new Dictionary<long, long>();
        }

        readonly Dictionary<string, UploadSession> mUploads = new Dictionary<string, UploadSession>();

        void AddFileVerbs()
        {
            AddVerb(NS + "xacreatefolder", "XACreateFolder", c =>
            {
                string d = Local(c.User, c["Folder"]);
                if (Directory.Exists(d) || File.Exists(d))
                    return Fail<Result>(Directory.Exists(d) ? FAILED_REASON.FILE_DIR_EXISTS : FAILED_REASON.DEST_EXISTS);
                Directory.CreateDirectory(d);
                Changed(c.User);
                return new Result { Success = true };
            });

            AddVerb(NS + "xagetfileinfo", "XAGetBasicFileInfo", c =>
            {
                string f = Local(c.User, c["path"]);
                FileSystemInfo e = File.Exists(f) ? new FileInfo(f) : Directory.Exists(f) ? new DirectoryInfo(f) : null;
                if (e == null)
                    return Fail<BasicFileInfo>(FAILED_REASON.FILE_NOT_FOUND);
                FileNode n = Node(e);
                return new BasicFileInfo { Success = true, FileExist = true, IsFolder = n.IsFolder, Size = n.Size, LastModified = n.LastModified };
            });

            AddVerb(NS + "xadeletefolder", "XADeleteFolder", c =>
            {
                string d = Local(c.User, c["Folder"]);
                if (IsRoot(c["Folder"]))
                    return new Result { Reason = "BAD_PATH" };
                if (!Directory.Exists(d))
                    return Fail<Result>(FAILED_REASON.FILE_NOT_FOUND);
                Directory.Delete(d, true);
                Changed(c.User);
                return new Result { Success = true };
            });

            AddVerb(NS + "xadeletefile", "XADeleteFile", c =>
            {
                string f = Local(c.User, c["FilePath"]);
                if (!File.Exists(f))
                    return Fail<Result>(FAILED_REASON.FILE_NOT_FOUND);
                if (LockedByOther(c.User, c["FilePath"], c.HostId) != null)
                    return new Result { Reason = "FILE_LOCKED" };
                File.Delete(f);
                mState.Locks.Remove(LockKey(c.User, c["FilePath"]));
                Changed(c.User);
                return new Result { Success = true };
            });

            // Name is the new name inside the same folder; files and folders alike.
            AddVerb(NS + "xarename", "XARename", c =>
            {
                string name = c["Name"] ?? "";
                if (IsRoot(c["FilePath"]) || name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                    return new Result { Reason = "BAD_NAME" };
                string src = Local(c.User, c["FilePath"]);
                string dst = Path.Combine(Path.GetDirectoryName(src), name);
                if (!File.Exists(src) && !Directory.Exists(src))
                    return Fail<Result>(FAILED_REASON.NO_SUCH_FILE);
                if ((File.Exists(dst) || Directory.Exists(dst)) && !string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                    return Fail<Result>(FAILED_REASON.DEST_EXISTS);
                if (LockedByOther(c.User, c["FilePath"], c.HostId) != null)
                    return new Result { Reason = "FILE_LOCKED" };
                if (File.Exists(src))
                    File.Move(src, dst);
                else
                    Directory.Move(src, dst);
                Changed(c.User);
                return new Result { Success = true };
            });

            // The destination comes URL-encoded in x-glad-newname.
            AddVerb(NS + "xamovefile", "XAMoveFile", c =>
            {
                bool copy = string.Equals(c.Header("x-glad-copyonly"), "True", StringComparison.OrdinalIgnoreCase);
                string src = Local(c.User, c["File"]);
                string dst = Local(c.User, WebUtility.UrlDecode(c.Header("x-glad-newname") ?? ""));
                if (!File.Exists(src))
                    return Fail<Result>(FAILED_REASON.FILE_NOT_FOUND);
                if (File.Exists(dst) || Directory.Exists(dst))
                    return Fail<Result>(FAILED_REASON.DEST_EXISTS);
                if (!copy && LockedByOther(c.User, c["File"], c.HostId) != null)
                    return new Result { Reason = "FILE_LOCKED" };
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                if (copy)
                {
                    File.Copy(src, dst);
                    File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src));
                }
                else
                    File.Move(src, dst);
                Changed(c.User);
                return new Result { Success = true };
            });

            // Moves (or copies) the files, not the subfolders, of Folder into the folder named raw
            // in x-glad-newname, MoveBatch files per call; MOVEPATCH_CONTINUE asks for another call.
            AddVerb(NS + "xamovefolderfiles", "XAMoveFolderFiles", c =>
            {
                bool copy = string.Equals(c.Header("x-glad-copyonly"), "True", StringComparison.OrdinalIgnoreCase);
                string src = Local(c.User, c["Folder"]);
                string dst = Local(c.User, c.Header("x-glad-newname"));
                if (!Directory.Exists(src))
                    return Fail<Result>(FAILED_REASON.FILE_NOT_FOUND);
                Directory.CreateDirectory(dst);
                List<string> todo = Directory.GetFiles(src).OrderBy(f => f, StringComparer.Ordinal)
                    .Where(f => !copy || !SameFile(f, Path.Combine(dst, Path.GetFileName(f)))).ToList();
                foreach (string f in todo.Take(MoveBatch))
                {
                    string d = Path.Combine(dst, Path.GetFileName(f));
                    if (copy)
                    {
                        File.Copy(f, d, true);
                        File.SetLastWriteTimeUtc(d, File.GetLastWriteTimeUtc(f));
                    }
                    else
                        File.Move(f, d, true);
                }
                Changed(c.User);
                if (todo.Count > MoveBatch)
                    return Fail<Result>(FAILED_REASON.MOVEPATCH_CONTINUE);
                return new Result { Success = true };
            });

            AddVerb(NS + "xadir", "XADir", c =>
            {
                int max;
                int.TryParse(c.Header("max-keys"), out max);
                return List(c.User, c["path"], null, string.Equals(c["folderonly"], "True", StringComparison.OrdinalIgnoreCase), c.Header("key-marker"), max);
            });

            AddVerb("/storage/u.svc/beginuploadsessionxml", "BeginUploadSessionXML", c =>
            {
                long size;
                if (!long.TryParse(c["Size"], out size) || size < 0)
                    return new ChunkUploadSessionResult { Reason = "INVALID_SIZE" };
                string f = Local(c.User, c["Path"]);
                if (Directory.Exists(f))
                    return Fail<ChunkUploadSessionResult>(FAILED_REASON.DEST_EXISTS);
                if (LockedByOther(c.User, c["Path"], c.HostId) != null)
                    return new ChunkUploadSessionResult { Reason = "FILE_LOCKED" };
                // The same content is already there when size and SHA-1 (the client's hash) agree.
                string hash = c.Header("x-glad-filehash");
                if (!string.IsNullOrEmpty(hash) && File.Exists(f) && new FileInfo(f).Length == size && string.Equals(Sha1(f), hash, StringComparison.OrdinalIgnoreCase))
                    return new ChunkUploadSessionResult { Success = true, ContentExists = true };
                return new ChunkUploadSessionResult { Success = true, SessionId = NewSession(c.User, c["Path"], size, c["LastModified"]), ChunkSize = ChunkSize };
            });

            AddVerb("/storage/u.svc/enduploadsessionxml", "EndUploadSessionXML", c =>
            {
                UploadSession s;
                if (c["SessionId"] == null || !mUploads.TryGetValue(c["SessionId"], out s) || s.User != c.User)
                    return new Result { Reason = "NO_SUCH_SESSION" };
                lock (s)
                {
                    long next = 0;
                    foreach (KeyValuePair<long, long> p in s.Parts.OrderBy(p => p.Key))
                        if (p.Key <= next)
                            next = Math.Max(next, p.Key + p.Value);
                    if (next != s.Size)
                        return new Result { Reason = "INCOMPLETE_UPLOAD" };
                    if (!File.Exists(s.TempFile))
                        File.WriteAllBytes(s.TempFile, new byte[0]);
                    mUploads.Remove(c["SessionId"]);
                    Place(s.TempFile, Local(s.User, s.CloudPath), s.LastModified);
                }
                Changed(c.User);
                return new Result { Success = true };
            });

            // Distributed locks: one holder (HostId) per path; locks not permanent expire unless refreshed.
            AddVerb(NS + "xmllockfileex", "XMLDistributedLockFileEx", c =>
            {
                string holder = LockedByOther(c.User, c["Path"], c["HostId"]);
                if (holder != null)
                    return new Result { Reason = "FILE_LOCKED", Context = holder };
                mState.Locks[LockKey(c.User, c["Path"])] = new FileLockRecord
                {
                    User = c.User, Path = Normal(c["Path"]), HostId = c["HostId"], HostName = c["HostName"],
                    Perm = c.Header("x-glad-perm") == "1", Expires = DateTime.UtcNow.AddMinutes(LockMinutes)
                };
                Save();
                return new Result { Success = true };
            });
            AddVerb(NS + "xmlunlockfileex", "XMLDistributedUnLockFileEx", c => Unlock(c, c["HostId"]));
            AddVerb(NS + "unlockfile", "UnLockFile", c => Unlock(c, null));
            AddVerb(NS + "whohaslock", "WhoHasLockFile", c =>
            {
                FileLockRecord l = LockOf(c.User, c["Path"]);
                if (l == null)
                    return new Result { Reason = "NOT_LOCKED" };
                return new Result { Success = true, Reason = l.HostName, Context = l.HostId };
            });
            AddVerb(NS + "xagetdistributedlocks", "XAGetDistributedLocks", c =>
            {
                List<NamedValue> locks = mState.Locks.Values.Where(l => l.User == c.User).ToList()
                    .Where(l => LockOf(c.User, l.Path) != null).Select(l => new NamedValue(l.Path, l.HostName)).ToList();
                return new Result { Success = true, Context = JsonSerializer.Serialize(locks) };
            });

            AddRaw("/namespace/n.svc/dir", ServeDir);
            AddRaw("/storage/proxiedupload.up", ServeUpload);
            AddRaw("/storage/part.up", ServePart);
            AddRaw("/storage/download.dn", ServeDownload);
        }

        static T Fail<T>(FAILED_REASON Reason) where T : Result, new()
        {
            return new T { Reason = Reason.ToString() };
        }

        static string Normal(string CloudPath)
        {
            return "/" + string.Join("/", (CloudPath ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
        }

        static bool IsRoot(string CloudPath)
        {
            return Normal(CloudPath) == "/";
        }

        static bool SameFile(string A, string B)
        {
            return File.Exists(B) && new FileInfo(A).Length == new FileInfo(B).Length && File.GetLastWriteTimeUtc(A) == File.GetLastWriteTimeUtc(B);
        }

        /// <summary>Lists one level; marker continues after that name, Max 0 means no limit.</summary>
        public DirResult List(string User, string CloudPath, string SnapshotId, bool FolderOnly, string Marker, int Max)
        {
            string d = Local(User, CloudPath, SnapshotId);
            if (!Directory.Exists(d))
                return Fail<DirResult>(FAILED_REASON.FILE_NOT_FOUND);
            IEnumerable<FileSystemInfo> all = new DirectoryInfo(d).GetFileSystemInfos()
                .Where(e => !FolderOnly || e is DirectoryInfo).OrderBy(e => e.Name, StringComparer.Ordinal)
                .Where(e => string.IsNullOrEmpty(Marker) || string.CompareOrdinal(e.Name, Marker) > 0);
            if (Max > 0)
                all = all.Take(Max);
            return new DirResult { Success = true, Contents = all.Select(Node).ToList() };
        }

        string NewSession(string User, string CloudPath, long Size, string LastModified)
        {
            string id = NewId();
            Directory.CreateDirectory(Path.Combine(DataFolder, ".uploads"));
            mUploads[id] = new UploadSession { User = User, CloudPath = CloudPath, Size = Size, LastModified = LastModified, TempFile = Path.Combine(DataFolder, ".uploads", id) };
            return id;
        }

        /// <summary>Moves an upload into place and gives it the client's last-modified time.</summary>
        static void Place(string Temp, string Dst, string LastModified)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Dst));
            File.Move(Temp, Dst, true);
            DateTime t;
            if (DateTime.TryParse(LastModified, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out t))
                File.SetLastWriteTimeUtc(Dst, t);
        }

        static string LockKey(string User, string CloudPath)
        {
            return User + "|" + Normal(CloudPath);
        }

        /// <summary>The live lock on a path, or null; expired ones are dropped.</summary>
        FileLockRecord LockOf(string User, string CloudPath)
        {
            FileLockRecord l;
            if (!mState.Locks.TryGetValue(LockKey(User, CloudPath), out l))
                return null;
            if (!l.Perm && l.Expires < DateTime.UtcNow)
            {
                mState.Locks.Remove(LockKey(User, CloudPath));
                return null;
            }
            return l;
        }

        /// <summary>The holder's name when another host holds the lock, else null.</summary>
        string LockedByOther(string User, string CloudPath, string HostId)
        {
            FileLockRecord l = LockOf(User, CloudPath);
            return l == null || l.HostId == HostId ? null : (l.HostName ?? l.HostId);
        }

        /// <summary>HostId null: the user removes the lock whoever holds it.</summary>
        Result Unlock(Call c, string HostId)
        {
            FileLockRecord l = LockOf(c.User, c["Path"]);
            if (l == null)
                return new Result { Reason = "NOT_LOCKED" };
            if (HostId != null && l.HostId != HostId)
                return new Result { Reason = "FILE_LOCKED", Context = l.HostName };
            mState.Locks.Remove(LockKey(c.User, c["Path"]));
            Save();
            return new Result { Success = true };
        }

        void ServeDir(HttpListenerContext ctx)
        {
            HttpListenerRequest r = ctx.Request;
            DirResult res;
            lock (mLock)
            {
                string user = UserOf(r);
                int max;
                int.TryParse(r.Headers["max-keys"], out max);
                try
                {
                    res = user == null ? new DirResult { Reason = "INVALID_TOKEN" }
                        : List(user, (r.Headers["x-glad-altpath"] ?? "").Replace("|", "+").Replace(":", "#"), r.Headers["x-glad-snapshotid"],
                            r.QueryString["f"] == "true", r.Headers["key-marker"], max);
                }
                catch (ArgumentException ex)
                {
                    res = new DirResult { Reason = ex.Message };
                }
            }
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractSerializer(typeof(DirResult), "DirResult", Ns).WriteObject(ms, res);
                Send(ctx, 200, ms.ToArray(), "application/xml; charset=utf-8");
            }
        }

        void ServeUpload(HttpListenerContext ctx)
        {
            HttpListenerRequest r = ctx.Request;
            string user, dst, temp = Path.Combine(DataFolder, ".uploads", NewId());
            lock (mLock)
            {
                user = UserOf(r);
                if (user == null)
                {
                    Send(ctx, 401, "INVALID_TOKEN");
                    return;
                }
                string path = WebUtility.UrlDecode(r.Headers["x-glad-altpath"] ?? "");
                dst = Local(user, path);
                if (IsRoot(path) || Directory.Exists(dst))
                {
                    Send(ctx, 409, FAILED_REASON.DEST_EXISTS.ToString());
                    return;
                }
                if (LockedByOther(user, path, r.Headers["x-glad-hostid"]) != null)
                {
                    Send(ctx, 409, "FILE_LOCKED");
                    return;
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(temp));
            using (FileStream fs = File.Create(temp))
                r.InputStream.CopyTo(fs);
            if (r.ContentLength64 >= 0 && new FileInfo(temp).Length != r.ContentLength64)
            {
                File.Delete(temp);
                Send(ctx, 400, "INCOMPLETE_UPLOAD");
                return;
            }
            lock (mLock)
            {
                Place(temp, dst, r.Headers["x-glad-lastdate"]);
                Changed(user);
            }
            Send(ctx, 200, "ok");
        }

        /// <summary>One chunk of an upload session; the session id stands for the token.</summary>
        void ServePart(HttpListenerContext ctx)
        {
            HttpListenerRequest r = ctx.Request;
            UploadSession s;
            long offset;
            lock (mLock)
            {
                if (r.Headers["x-glad-sessionid"] == null || !mUploads.TryGetValue(r.Headers["x-glad-sessionid"], out s))
                {
                    Send(ctx, 404, "NO_SUCH_SESSION");
                    return;
                }
            }
            if (!long.TryParse(r.Headers["x-glad-offset"], out offset) || offset < 0 || r.ContentLength64 < 0
                || offset + r.ContentLength64 > s.Size)
            {
                Send(ctx, 400, "CHUNK_OUT_OF_RANGE");
                return;
            }
            lock (s)
            {
                long start;
                using (FileStream fs = new FileStream(s.TempFile, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    fs.Position = start = offset;
                    r.InputStream.CopyTo(fs);
                    if (fs.Position - start != r.ContentLength64)
                    {
                        Send(ctx, 400, "INCOMPLETE_CHUNK");
                        return;
                    }
                }
                s.Parts[offset] = r.ContentLength64;
            }
            Send(ctx, 200, "ok");
        }

        /// <summary>uf is Base64 of the UTF-8 path with '+' sent as ':'; x-glad-snapshotid reads a snapshot.</summary>
        void ServeDownload(HttpListenerContext ctx)
        {
            HttpListenerRequest r = ctx.Request;
            string file;
            lock (mLock)
            {
                string user = UserOf(r);
                if (user == null)
                {
                    Send(ctx, 401, "INVALID_TOKEN");
                    return;
                }
                string path = Encoding.UTF8.GetString(Convert.FromBase64String((r.QueryString["uf"] ?? "").Replace(':', '+')));
                file = Local(user, path, r.Headers["x-glad-snapshotid"]);
            }
            if (!File.Exists(file))
            {
                Send(ctx, 404, FAILED_REASON.FILE_NOT_FOUND.ToString());
                return;
            }
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = fs.Length;
                fs.CopyTo(ctx.Response.OutputStream);
                ctx.Response.Close();
            }
        }
    }
}
