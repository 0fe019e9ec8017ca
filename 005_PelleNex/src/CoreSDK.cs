/*
 * Wraps a remote storage service's HTTP API for file and folder operations. ClientCoreSDKBase
 * builds each request from an access point, a token and the host instance id, and StorageClient
 * supplies the live values through one shared instance. Simple operations send a single request
 * and turn any exception into a result object that carries the message. Folder moves either rename
 * within one container or create the target, have the server move files in batches, and recurse;
 * if a batch times out, each file is downloaded and re-uploaded instead. Uploads below
 * ChunkThreshold go as one PUT, while larger ones open a session, send fixed-size chunks with
 * retries and then close it.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Security;
using System.Xml;
using System.Xml.XPath;
using System.Runtime.Serialization;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.Threading;
using System.Web;

using user;
using Newtonsoft.Json.Linq;

namespace PelleNex
{
    /// <summary>
    /// Request logic for the storage API. Every method reads AccessPoint, Token and ResolvePath
    /// through virtual members, so a subclass chooses the server, the credentials and the path
    /// mapping while the request code stays here.
    /// </summary>
    public class ClientCoreSDKBase
    {
        #region normal operation

        /// <summary>
        /// Base URL placed in front of every endpoint. The base returns null, so a subclass such as
        /// StorageClient must override it before any request can reach a server.
        /// </summary>
        public virtual string AccessPoint
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Sent as the x-glad-token header on every request except UploadChunk, which identifies
        /// itself only by session id and offset.
        /// </summary>
        public virtual string Token
        {
            get
            {
                return null;
            }
        }


        /// <summary>
        /// Maps a caller path to the form the server uses; the base returns it unchanged.
        /// Path-taking methods apply it themselves, with these exceptions: Rename's Name,
        /// BeginUploadSession's Path, and the Uri of UploadSmallFileToCloud and
        /// UploadLargeFileToCloud. Those expect a path that is already resolved, as
        /// UploadFileToCloud provides.
        /// </summary>
        public virtual string ResolvePath(string p)
        {
            return p;
        }

        /// <summary>
        /// Size cut-off between single-PUT and chunked uploads, 10 * 1024 * 1024 = 10485760 bytes.
        /// UploadFileToCloud tests FileSize &lt; ChunkThreshold, so a file of exactly 10485760
        /// bytes is sent in chunks.
        /// </summary>
        public virtual long ChunkThreshold
        {
            get
            {
                return 10 * 1024 * 1024;
            }
        }

        /// <summary>
        /// Creates a folder on the server. A null or empty name returns success without sending any
        /// request. If Execute returns null, that null is passed back, which is why callers such as
        /// RecursiveMoveFolderFiles test for null before reading Success.
        /// </summary>
        public Result CreateFolder(string Folder)
        {
            if (String.IsNullOrEmpty(Folder))
                return new Result() { Success = true };

            // Default result that is kept only when Execute throws; it then carries just the
            // exception message in Reason.
            Result ret = new Result();

            PostRequest<Result> restreq = 
             new PostRequest<user.Result>(AccessPoint, "xacreatefolder", "XACreateFolder");
            restreq.AddHeader("x-glad-token", Token);
            restreq.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            restreq.AddPara("Folder", ResolvePath(Folder));

            try
            {
                ret = restreq.Execute();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][CreateFolder]" + Folder, ex);
                ret.Reason = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Fetches basic metadata for one path, using the same request and error pattern as
        /// CreateFolder. A failure comes back as a BasicFileInfo whose Reason holds the exception
        /// message, not as a thrown exception.
        /// </summary>
        public BasicFileInfo GetFileInfo(string path)
        {
            BasicFileInfo fi = new BasicFileInfo();

            PostRequest<BasicFileInfo> restreq =
             new PostRequest<BasicFileInfo>(AccessPoint, "xagetfileinfo", "XAGetBasicFileInfo");
            restreq.AddHeader("x-glad-token", Token);
            restreq.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            restreq.AddPara("path", ResolvePath(path));

            try
            {
                fi = restreq.Execute();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][GetFileInfo]" + path, ex);
                fi.Reason = ex.Message;
            }
            return fi;
        }

        public void SetLastModified(string Path, DateTime LastModified)
        {
        }

        /// <summary>
        /// Deletes the folder at the resolved path. MoveFolder calls it after a successful non-copy
        /// move and does not check its result.
        /// </summary>
        public Result DeleteFolder(string Folder)
        {
            Result ret = new Result();

            PostRequest<Result> restreq = 
             new PostRequest<user.Result>(AccessPoint, "xadeletefolder", "XADeleteFolder");
            restreq.AddHeader("x-glad-token", Token);
            restreq.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            restreq.AddPara("Folder", ResolvePath(Folder));

            try
            {
                ret = restreq.Execute();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][DeleteFolder]" + Folder, ex);
                ret.Reason = ex.Message;
            }
            return ret;
        }



        /// <summary>
        /// Deletes one file. MoveFileStream calls it only after the copy to the new location has
        /// succeeded, and its result then replaces the upload result.
        /// </summary>
        public Result DeleteFile(string FilePath)
        {
            Result ret = new Result();

            PostRequest<Result> restreq = 
             new PostRequest<user.Result>(AccessPoint, "xadeletefile", "XADeleteFile");
            restreq.AddHeader("x-glad-token", Token);
            restreq.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            restreq.AddPara("FilePath", ResolvePath(FilePath));

            try
            {
                ret = restreq.Execute();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][DeleteFile]" + FilePath, ex);
                ret.Reason = ex.Message;
            }
            return ret;
        }


        /// <summary>
        /// FilePath goes through ResolvePath but Name is sent exactly as given. MoveFile and
        /// MoveFolder pass the target's CloudPath.RelName here.
        /// </summary>
        public Result Rename(string FilePath, string Name)
        {
            Result ret = new Result();

            PostRequest<Result> restreq =
             new PostRequest<Result>(AccessPoint, "xarename", "XARename");
            restreq.AddHeader("x-glad-token", Token);
            restreq.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            restreq.AddPara("FilePath", ResolvePath(FilePath));
            restreq.AddPara("Name", Name);
            try
            {
                ret = restreq.Execute();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][Rename]" + FilePath + "==>" + Name, ex);
                ret.Reason = ex.Message;
            }
            return ret;
        }

        // cloud api: move file, simple case
        public Result MoveFile(string SrcFile, string NewFile, bool CopyOnly)
        {


            // A move whose source and target share a Container (compared case-insensitively)
            // becomes a Rename to the target's RelName. Copies skip this branch because a rename
            // leaves no copy behind.
            if (!CopyOnly)
            {
                CloudPath NewPath = new CloudPath(NewFile);
                CloudPath SrcPath = new CloudPath(SrcFile);

                //  xxx/yy/file  ==> xx/yyzz/file2
                if (String.Compare(NewPath.Container, SrcPath.Container, true) == 0)
                {
                    return Rename(SrcFile, NewPath.RelName);
                }
            }

            Result ret = new Result();

            // create RESTful request
            PostRequest<Result> restreq = 
             new PostRequest<user.Result>(AccessPoint, "xamovefile", "XAMoveFile");
            restreq.AddHeader("x-glad-token", Token);
            restreq.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            // The target path is URL-encoded for the header. The copy flag is sent as "True" or
            // "False" from bool.ToString(), and the source path goes in the body as File.
            restreq.AddHeader("x-glad-newname", HttpUtility.UrlEncode(ResolvePath(NewFile)));
            restreq.AddHeader("x-glad-copyonly", CopyOnly.ToString());
            restreq.AddPara("File", ResolvePath(SrcFile));

            try
            {
                ret = restreq.Execute();
            }
            catch (Exception ex)
            {
                ret.Reason = ex.Message;
                GTrace.TraceException("[api][MoveFile]" + SrcFile + "==>" + NewFile, ex);
            }
            return ret;
        }



        /// <summary>
        /// Moves or copies one file by streaming it through this client. The source is downloaded
        /// with the same URL scheme as DownloadFileFromCloud, and the response stream is fed
        /// straight into UploadFileToCloud, so nothing is stored locally. gt receives the upload's
        /// progress.
        /// </summary>
        public Result MoveFileStream(TaskProcessTrackInterface gt, string SrcFile, string NewFile, bool CopyOnly)
        {
            Result ret = new Result();
            // create RESTful request
            try
            {
                // The resolved path is UTF-8 encoded and Base64-encoded into the uf query value,
                // with each '+' of the Base64 text replaced by ':'.
                byte[] buf = System.Text.Encoding.UTF8.GetBytes(ResolvePath(SrcFile));
                string FileHeader = System.Convert.ToBase64String(buf);

                WebRequest webReq = WebRequest.Create(
                                AccessPoint + "/storage/download.dn?uf=" + FileHeader.Replace("+", ":"));

                ((HttpWebRequest)webReq).AllowWriteStreamBuffering = false;
                // set operation
                webReq.Method = "GET";
                webReq.Headers["x-glad-token"] = Token;
                webReq.Headers["x-glad-hostid"] = ClientOSEnv.InstanceId;
                WebResponse response = webReq.GetResponse();

                using (var s = response.GetResponseStream())
                {
                    // response.ContentLength is -1 when the server sends no length. That is below
                    // ChunkThreshold, so the upload takes the single-PUT path with chunked
                    // transfer, and CopyStream then copies until the stream ends.
                    ret = UploadFileToCloud(gt, NewFile, s, response.ContentLength, null, null);
                }

                // The source is deleted only after a successful upload and only for a move, so a
                // failed upload leaves the source in place.
                if(ret != null && ret.Success && !CopyOnly)
                    ret = DeleteFile(SrcFile);
                return ret;
            }
            catch (WebException wex)
            {
                HttpWebResponse hwr = wex.Response as HttpWebResponse;
                // A 404 on the download is reported as FAILED_REASON.NO_SUCH_FILE without logging,
                // so callers can tell a missing source from other failures. Other web errors keep
                // the full exception text.
                if(hwr != null && hwr.StatusCode == HttpStatusCode.NotFound)
                {
                    ret.Reason = FAILED_REASON.NO_SUCH_FILE.ToString();
                    return ret;
                }
                ret.Reason = wex.ToString();
                GTrace.TraceE("[MoveFileStream]" + SrcFile + "===>" + NewFile + ", failed:" + wex.ToString());
            }
            catch (Exception ex)
            {
                ret.Reason = ex.ToString();
                GTrace.TraceException("[api][MoveSream]" + SrcFile + "===>" + NewFile, ex);
                GTrace.TraceE("[MoveFileStream]" + SrcFile + "===>" + NewFile + ", failed:" + ex.ToString());
            }
            return ret;
        }



        /// <summary>
        /// Moves or copies a folder. A move within one container is a single Rename. Every other
        /// case copies the tree through RecursiveMoveFolderFiles and, for a move, then deletes the
        /// source.
        /// </summary>
        public Result MoveFolder(string SrcFolder, string NewFolder, bool CopyOnly)
        {
            Result ret;
            if (!CopyOnly)
            {
                CloudPath NewPath = new CloudPath(NewFolder);
                CloudPath SrcPath = new CloudPath(SrcFolder);
                if (String.Compare(NewPath.Container, SrcPath.Container, true) == 0)
                {

                    GTrace.TraceI("[MoveFolder][rename]" + SrcFolder + "===>" + NewPath.RelName);

                    ret = Rename(SrcFolder, NewPath.RelName);
                    // A null result or a successful rename ends the move here. Any other failure
                    // except NO_SUCH_FILE is returned unchanged.
                    if (ret == null || ret.Success)
                        return ret;
                    // this is a directory, need convert to regular move
                    if (ret.Reason == FAILED_REASON.NO_SUCH_FILE.ToString())
                    {
                        GTrace.TraceI("[MoveFolder][rename]" + SrcFolder + "===>" + NewPath.RelName + ", convert create folder");
                        return CreateFolder(NewFolder);
                    }
                    return ret;
                }
            }



            // Cross-container moves and all copies arrive here. The source folder is removed only
            // after the whole tree has been copied.
            ret = RecursiveMoveFolderFiles(SrcFolder, NewFolder, CopyOnly);
            if (ret == null || ret.Success == false)
            {
                GTrace.TraceE("[MoveFolder][move]" + SrcFolder + "===>" + NewFolder + ", failed");
                return ret;
            }
            else
            {
                GTrace.TraceI("[MoveFolder][move]" + SrcFolder + "===>" + NewFolder + ", down");
                if(!CopyOnly)
                    DeleteFolder(SrcFolder);
                return ret;
            }

        }

        /// <summary>
        /// Handles one folder level and then recurses. It creates the target, has the server move
        /// this folder's files through MoveFolderFiles, lists the source, and recurses into each
        /// subfolder. Files in the listing are skipped because the server call already handled
        /// them, unless that call failed with MOVEPATCH_TIMEOUT; in that case each file is streamed
        /// with MoveFileStream instead. The first failure returns at once, so levels already copied
        /// stay where they are.
        /// </summary>
        public Result RecursiveMoveFolderFiles(string SrcFolder, string NewFolder, bool CopyOnly)
        {
            Result ret = CreateFolder(NewFolder);


            // The flag is per call: a timeout at one level switches only that level's files to
            // streaming, and each recursive call starts with it false again.
            bool AttemptMoveFileStream = false;

            if (ret == null)
            {
                GTrace.TraceE("[RecursiveMoveFolderFiles][mkdir]" + SrcFolder + "===>" + NewFolder + ", failed");
                return ret;
            }
            if (ret.Success == false)
            {
                GTrace.TraceE("[RecursiveMoveFolderFiles][mkdir]" + SrcFolder + "===>" + NewFolder + ",  failed:" + ret.Reason);
                return ret;
            }

            ret = MoveFolderFiles(SrcFolder, NewFolder, CopyOnly);
            if (ret == null)
            {
                GTrace.TraceE("[RecursiveMoveFolderFiles][movefiles]" + SrcFolder + "===>" + NewFolder + ", failed");
                return ret;
            }
            if (ret.Success == false)
            {
                GTrace.TraceE("[RecursiveMoveFolderFiles][movefiles]" + SrcFolder + "===>" + NewFolder + ",  failed:" + ret.Reason);

                // The reason string is compared case-insensitively; any failure other than a
                // timeout aborts this level.
                if (String.Compare(ret.Reason, FAILED_REASON.MOVEPATCH_TIMEOUT.ToString(), true) == 0)
                {
                    AttemptMoveFileStream = true;
                }
                else
                {
                    return ret;
                }
            }

            // No marker is passed and maxkey 0 leaves out the max-keys header, so only what one
            // listing call returns is walked, files and folders alike.
            DirResult dres = ListDir(SrcFolder, null, 0, false, null);
            if (dres == null)
            {
                GTrace.TraceE("[RecursiveMoveFolderFiles][dir]" + SrcFolder + "===>" + NewFolder + ", failed");
                // A listing failure is always returned as a failure, so the source is kept.
                ret.Success = false;
                ret.Reason = FAILED_REASON.GENERAL.ToString();
                return ret;
            }

            if (dres.Success == false)
            {
                GTrace.TraceE("[RecursiveMoveFolderFiles][dir]" + SrcFolder + "===>" + NewFolder + ",  failed:" + dres.Reason);
                ret.Success = false;
                ret.Reason = dres.Reason;
                return ret;
            }

            if ((dres.Contents == null) || (dres.Contents.Count == 0))
            {
                GTrace.TraceW("[RecursiveMoveFolderFiles][dir]" + SrcFolder + "===>" + NewFolder + ", no folder");
                return ret;
            }

            foreach (var x in dres.Contents)
            {
                if (x.IsFolder == false)
                {
                    if (AttemptMoveFileStream)
                    {
                        SubTask subMoveFileStream = new SubTask();
                        subMoveFileStream.TaskName = "MOVEFILE";
                        // Child paths are joined with '/'. For SrcFolder "a/b" and key "c.txt",
                        // the stream copy reads "a/b/c.txt" and writes "c.txt" under NewFolder.
                        // The SubTask is passed to MoveFileStream as the progress tracker for the
                        // upload.
                        subMoveFileStream.Para1 = NewFolder + "/" + x.Key;
                        subMoveFileStream.Para2 = SrcFolder + "/" + x.Key;

                        ret = MoveFileStream(subMoveFileStream, subMoveFileStream.Para2, subMoveFileStream.Para1, CopyOnly);
                        if (ret == null)
                        {
                            GTrace.TraceE("[RecursiveMoveFolderFiles][movefilestream]" + SrcFolder + "/" + x.Key + "===>" + NewFolder + "/" + x.Key + ", failed");
                            return ret;
                        }

                        if (!ret.Success)
                        {
                            GTrace.TraceE("[RecursiveMoveFolderFiles][movefilestream]" + SrcFolder + "/" + x.Key + "===>" + NewFolder + "/" + x.Key + ", failed:" + ret.Success.ToString());
                            return ret;
                        }
                    }
                    continue;
                }
                // Subfolders recurse with the same CopyOnly flag, and the first failure anywhere
                // in the subtree is returned upward unchanged.
                ret = RecursiveMoveFolderFiles(SrcFolder + "/" + x.Key, NewFolder + "/" + x.Key, CopyOnly);
                if (ret == null)
                {
                    GTrace.TraceE("[RecursiveMoveFolderFiles][recur]" + SrcFolder + "/" + x.Key + "===>" + NewFolder + "/" + x.Key + ", failed");
                    return ret;
                }
                if (!ret.Success)
                {
                    GTrace.TraceE("[RecursiveMoveFolderFiles][recur]" + SrcFolder + "/" + x.Key + "===>" + NewFolder + "/" + x.Key + ", failed:" + ret.Reason);
                    return ret;
                }
            }

            // Reaching this point means every streamed file and every subfolder call succeeded.
            ret.Success = true;
            return ret;


        }

        /// <summary>
        /// Repeats SinglePatchMoveFolderFiles for as long as the server answers with the reason
        /// MOVEPATCH_CONTINUE, matched exactly and case-sensitively. Success, null or any other
        /// reason ends the loop and is returned. There is no iteration cap, so the loop stops only
        /// when the server gives a different answer.
        /// </summary>
        public Result MoveFolderFiles(string Folder, string Dest, bool CopyOnly)
        {
            Result ret = null;
            while (true)
            {
                ret = SinglePatchMoveFolderFiles(Folder, Dest, CopyOnly);
                if (ret == null)
                    return ret;

                if (ret.Success)
                    return ret;

                if (String.Compare(ret.Reason, FAILED_REASON.MOVEPATCH_CONTINUE.ToString()) != 0)
                {
                    return ret;
                }
            }
        }


        /// <summary>
        /// One server-side batch move of the files in Folder into Dest. The resolved target goes in
        /// the x-glad-newname header and the copy flag is sent as "True" or "False".
        /// </summary>
        public Result SinglePatchMoveFolderFiles(string Folder, string Dest, bool CopyOnly)
        {
            Result ret = new Result();

            // create RESTful request
            PostRequest<Result> restreq = 
             new PostRequest<Result>(AccessPoint, "xamovefolderfiles", "XAMoveFolderFiles");
            restreq.AddHeader("x-glad-token", Token);
            restreq.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            restreq.AddHeader("x-glad-newname", ResolvePath(Dest));
            restreq.AddHeader("x-glad-copyonly", CopyOnly.ToString());
            restreq.AddPara("Folder", ResolvePath(Folder));

            try
            {
                ret = restreq.Execute();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][MoveFolderFiles]" + Folder + "==>" + Dest, ex);
                ret.Reason = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Lists a folder by GET, with the path in the x-glad-altpath header. folderOnly adds
        /// ?f=true, and marker, maxkey and snapshotid become headers only when they are non-empty
        /// or non-zero. Returns null if the response has no stream. Otherwise it returns the
        /// deserialized DirResult, or on any exception a DirResult with Success false and the
        /// exception message.
        /// </summary>
        public DirResult ListDir(string path, string marker = null, int maxkey = 0, bool folderOnly = false, string snapshotid = null)
        {
            string reqUri = AccessPoint + "/namespace/n.svc/dir";
            if (folderOnly)
                reqUri = reqUri + "?f=true";

            DirResult dirRes = new DirResult();

            try
            {
                WebRequest webReq = WebRequest.Create(reqUri);
                webReq.Method = "GET";
                webReq.Headers["x-glad-token"] = Token;
                // After ResolvePath, each '+' in the path header becomes '|' and each '#' becomes
                // ':'.
                webReq.Headers["x-glad-altpath"] = ResolvePath(path).Replace("+","|").Replace("#",":");
                webReq.Headers["x-glad-hostid"] = ClientOSEnv.InstanceId;
                if (!String.IsNullOrEmpty(marker))
                    webReq.Headers["key-marker"] = marker;

                if (maxkey != 0)
                    webReq.Headers["max-keys"] = maxkey.ToString();

                if (!String.IsNullOrEmpty(snapshotid))
                    webReq.Headers["x-glad-snapshotid"] = snapshotid;

                using (WebResponse webResponse = webReq.GetResponse())
                {
                    using (Stream s = webResponse.GetResponseStream())
                    {
                        if (s == null)
                        {
                            return null;
                        }

                        using (XmlTextReader reader = new XmlTextReader(s))
                        {
                            // Advances the reader to the DirResult start element so the serializer
                            // begins on the root it expects, using the element name and namespace
                            // given below.
                            while (reader.Read())
                            {
                                if (reader.IsStartElement("DirResult"))
                                {
                                    break;
                                }

                            }
                            DataContractSerializer ser = new DataContractSerializer(dirRes.GetType(), "DirResult", "http://tempuri.org/");
                            dirRes = (ser.ReadObject(reader) as DirResult);
                            return dirRes;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][List]" + path, ex);
                dirRes.Success = false;
                dirRes.Reason = ex.Message;
                return dirRes;
            }
        }

        /// <summary>
        /// Entry point for uploads. It resolves the path once and then chooses the method by size:
        /// for example, 4 MB goes as a single PUT, 50 MB goes through a chunk session, and an
        /// unknown length of -1 goes as a single PUT with chunked transfer. The two methods it
        /// calls do not resolve paths, so calling them directly bypasses ResolvePath.
        /// </summary>
        public Result UploadFileToCloud(TaskProcessTrackInterface gt, string Uri, Stream OrigStream, long FileSize, string LastModified, string FileHash)
        {
            Uri = ResolvePath(Uri);
            if (FileSize < ChunkThreshold)
                return UploadSmallFileToCloud(gt, Uri, OrigStream, FileSize, LastModified, FileHash);
            else
                return UploadLargeFileToCloud(gt, Uri, OrigStream, FileSize, LastModified, FileHash);
        }

        /// <summary>
        /// Sends the whole stream in one PUT to the proxied upload endpoint. The path is
        /// URL-encoded in x-glad-altpath, and the modified-date and hash headers are added only
        /// when present. Write buffering is off, so the body goes straight to the network and
        /// FileSize must be either exact or negative.
        /// </summary>
        public Result UploadSmallFileToCloud(TaskProcessTrackInterface gt, string Uri, Stream OrigStream, long FileSize, string LastModified, string FileHash)
        {
            Result ret = new Result();
            try
            {
                GTrace.TraceI("[bca]UploadSmallFileStream:" + Uri + "," + AccessPoint + "," + FileHash);
                WebRequest webReq = WebRequest.Create(AccessPoint + "/storage/proxiedupload.up");

                ((HttpWebRequest)webReq).AllowWriteStreamBuffering = false;
                webReq.Headers["x-glad-hostid"] = ClientOSEnv.InstanceId;
                webReq.Headers["x-glad-token"] = Token;
                webReq.Headers["x-glad-altpath"] = HttpUtility.UrlEncode(Uri);

                if (!String.IsNullOrEmpty(LastModified))
                {
                    webReq.Headers["x-glad-lastdate"] = LastModified;
                }

                if (!String.IsNullOrEmpty(FileHash))
                {
                    webReq.Headers["x-glad-filehash"] = FileHash;
                }

                webReq.Method = "PUT";
                if (FileSize >= 0)
                    webReq.ContentLength = FileSize;
                else
                    ((HttpWebRequest)webReq).SendChunked = true;
                // 24 * 60 * 60 * 1000 = 86400000 ms, one day, so a long single PUT is not cut off
                // by HttpWebRequest's much shorter default timeout.
                webReq.Timeout = 24 * 60 * 60 * 1000;

                // Receives -1 when the length is unknown, before any bytes are copied.
                gt.SetTotalSize(FileSize);

                WebResponse response;
                // The request stream must be closed before GetResponse so the body is complete.
                // ContentLength, when set, must equal the bytes CopyStream writes, or the request fails.
                using (Stream toWriteStream = webReq.GetRequestStream())
                {
                    Stream s = toWriteStream;
                    CopyStream(gt, OrigStream, s, FileSize);
                }
                response = webReq.GetResponse();
                // The response is closed at once without reading its body; reaching this point
                // without an exception is what marks success.
                if (response != null)
                {
                    response.Close();
                    response.Dispose();
                    response = null;
                }
                ret.Success = true;
            }
            catch (WebException wex)
            {
                GTrace.TraceException("[bca]UploadSmallFileStream, wex:" + Uri, wex);
                // The server's error body becomes the Reason text. Reading it can fail too, for
                // example when wex.Response is null after a connection failure, and then the
                // WebException message is used instead.
                try
                {
                    using (Stream s = wex.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(s))
                        {
                            string reason = reader.ReadToEnd();
                            ret.Reason = reason;
                        }
                        s.Close();
                    }
                }
                catch (Exception readex)
                {
                    GTrace.TraceException("[bca]UploadSmallFileStream, read ex:" + Uri, readex);
                    GTrace.TraceException("[bca]UploadSmallFileStream, oldex:" + Uri, wex);
                    ret.Reason = wex.Message;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[bca]UploadSmallFileStream, ex:" + Uri, ex);
                ret.Reason = ex.Message;
            }
            return ret;
        }


        /// <summary>
        /// Chunked upload: open a session, finish early if the server already has the content, read
        /// the stream in blocks of the server's ChunkSize, send each block with retries, then close
        /// the session. Any exception while reading or sending, including the stream ending early,
        /// returns FAILED_REASON.GENERAL.
        /// </summary>
        public Result UploadLargeFileToCloud(TaskProcessTrackInterface gsub, string Uri, Stream OrigStream, long FileSize, string LastModified, string FileHash)
        {
            GTrace.TraceI("[bca]UploadLargeFileToCloud:" + Uri + "," + AccessPoint + "," + FileHash);

            Result ret = new Result();
            // First create the session. If this is a smaller file (single chunk), the file will be uploaded in single operation inside here.
            // Server will return the ID of the upload session.

            ChunkUploadSessionResult c = 
                BeginUploadSession(Uri, FileSize, 0, LastModified, FileHash);

            if (c == null)
            {
                ret.Reason = "Failed to create upload session";
                GTrace.TraceI("[bca]CreateSessiion:" + Uri + "," + ret.Reason);
                return ret;
            }
            if (c.Success == false)
            {
                GTrace.TraceI("[bca]CreateSessiion, failed:" + Uri + "," + c.Reason);
                ret.Reason = "Failed to create upload session:" + c.Reason;
                return ret;
            }


            // File exists in storage with same content, we are done
            if (c.ContentExists)
            {
                GTrace.TraceI("[bca]skip upload same file:" + Uri);
                ret.Success = true;
                return ret;
            }

            GTrace.TraceI("[bca]new uppload:" + Uri);

            // One buffer sized by the server's chunk size, reused for every chunk.
            byte[] Data = new byte[c.ChunkSize];
            long ChunkSize = c.ChunkSize;
            long sizeRemains = FileSize;
            long offset = 0;

            gsub.SetTotalSize(FileSize);

            try
            {

                while (sizeRemains != 0)
                {
                    // Example: a FileSize of 26214400 with a ChunkSize of 10485760 gives chunks of
                    // 10485760, 10485760 and 5242880 bytes at offsets 0, 10485760 and 20971520.
                    long CurrentChunkSize = (sizeRemains <= ChunkSize) ? sizeRemains : ChunkSize;

                    long HaveRead = 0;

                    // Read can return fewer bytes than requested, so this loop keeps reading until
                    // the chunk is full. Progress advances as bytes are read, before the chunk is
                    // sent. A zero read before the chunk is full throws, and the catch below turns
                    // that into GENERAL.
                    while (HaveRead != CurrentChunkSize)
                    {
                        int r = OrigStream.Read(Data, (int)HaveRead, (int)(CurrentChunkSize - HaveRead));
                        if (r == 0)
                        {
                            throw new Exception("Connection lost");
                        }
                        HaveRead = HaveRead + r;
                        sizeRemains = sizeRemains - r;
                        gsub.IncreaseProgressSize(r);
                    }


                    GTrace.TraceI("[bca]UploadLargeFileToCloud:" +
                            Uri + "," + FileSize + ",chunk:" + offset + "," + CurrentChunkSize);

                    // Up to five attempts per chunk, each resending the same buffer and offset;
                    // after the fifth failure the last result decides.
                    for (int r = 0; r < 5; r++)
                    {
                        ret = UploadChunk(c.SessionId, Data, CurrentChunkSize, offset);

                        if (ret != null && ret.Success)
                        {
                            break;
                        }
                    }

                    if (ret == null)
                    {
                        ret = new Result();
                        GTrace.TraceE("[bca]UploadLargeFileToCloud:" +
                            Uri + "," + FileSize + ",chunk:" + offset + "," + CurrentChunkSize + ", failed");
                        ret.Reason = "Failed to create upload chunk data";
                        return ret;
                    }
                    if (!ret.Success)
                    {
                        GTrace.TraceE("[bca]UploadLargeFileToCloud:" +
                            Uri + "," + FileSize + ",chunk:" + offset + "," + CurrentChunkSize + ", failed:" + ret.Reason);
                        return ret;
                    }

                    // offset advances only after a chunk is accepted, so it always holds the
                    // server-side position of the next chunk.
                    offset = offset + CurrentChunkSize;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[bca]UploadLargeFileToCloud:" + Uri + "," + FileSize, ex);
                ret = new Result();
                ret.Reason = FAILED_REASON.GENERAL.ToString();
                return ret;
            }
            // The session is closed only after every chunk has succeeded, and its result becomes
            // the upload's result.
            return EndUploadSession(c.SessionId);

        }



        /// <summary>
        /// Opens a chunked upload session. The sizes are sent as decimal strings, and the hash is
        /// added as a header only when present. Path is sent as given. The returned SessionId,
        /// ChunkSize and ContentExists drive UploadLargeFileToCloud.
        /// </summary>
        public ChunkUploadSessionResult BeginUploadSession(string Path, long Size, long OrigSize, string LastModified, string FileHash)
        {
            ChunkUploadSessionResult ret = new ChunkUploadSessionResult();

            // create RESTful request
            PostRequest<ChunkUploadSessionResult> restreq = 
             new PostRequest<ChunkUploadSessionResult>(AccessPoint, "beginuploadsessionxml", "BeginUploadSessionXML");
            restreq.AddHeader("x-glad-token", Token);
            restreq.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            restreq.AddPara("Path", Path);
            restreq.AddPara("Size", "" + Size);
            restreq.AddPara("OrigSize", "" + OrigSize);
            restreq.AddPara("LastModified", LastModified);
            if (!String.IsNullOrEmpty(FileHash))
                restreq.AddHeader("x-glad-filehash", FileHash);


            try
            {
                ret = restreq.StorageExecute();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][BeginUpload]" + Path, ex);
                ret.Reason = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Sends the first ChunkSize bytes of Data as one PUT at the given offset, identified only
        /// by session id. ContentLength is set to ChunkSize, so the write must match that count
        /// exactly. A WebException yields the server's error body as Reason, or the exception
        /// message if the body can't be read.
        /// </summary>
        public Result UploadChunk(string SessionId, byte[] Data, long ChunkSize, long offset)
        {
            Result ret = new Result();
            try
            {
                WebRequest webReq = WebRequest.Create(AccessPoint + "/storage/part.up");
                webReq.ContentLength = ChunkSize;
                webReq.Headers["x-glad-offset"] = "" + offset;
                webReq.Headers["x-glad-sessionid"] = SessionId;
                ((HttpWebRequest)webReq).AllowWriteStreamBuffering = false;

                webReq.Method = "PUT";
                WebResponse response;
                using (Stream toWriteStream = webReq.GetRequestStream())
                {
                    Stream s = toWriteStream;
                    s.Write(Data, 0, (int)ChunkSize);
                }
                response = webReq.GetResponse();
                if (response != null)
                {
                    response.Close();
                    response.Dispose();
                    response = null;
                }
                ret.Success = true;
            }
            catch (WebException wex)
            {
                try
                {
                    using (Stream s = wex.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(s))
                        {
                            string reason = reader.ReadToEnd();
                            ret.Reason = reason;
                        }
                        s.Close();
                    }
                }
                catch (Exception)
                {
                    ret.Reason = wex.Message;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][UploadChunk]", ex);
                ret.Reason = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Closes an upload session by id; UploadLargeFileToCloud returns this result as its own.
        /// </summary>
        public Result EndUploadSession(string SessionId)
        {
            Result ret = new Result();

            // create RESTful request
            PostRequest<Result> restreq = 
             new PostRequest<Result>(AccessPoint, "enduploadsessionxml", "EndUploadSessionXML");
            restreq.AddHeader("x-glad-token", Token);
            restreq.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            restreq.AddPara("SessionId", SessionId);
            try
            {
                ret = restreq.StorageExecute();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][Endupload]", ex);
                ret.Reason = ex.Message;
            }
            return ret;
        }


        //Download from cloud to local
        public Result DownloadFileFromCloud(TaskProcessTrackInterface gt, string Uri, string LocalPath, string SnapshotId)
        {
            Result ret = new Result();
            try
            {
                byte[] buf = System.Text.Encoding.UTF8.GetBytes(ResolvePath(Uri));
                string FileHeader = System.Convert.ToBase64String(buf);

                WebRequest webReq = WebRequest.Create(AccessPoint + "/storage/download.dn?uf=" + FileHeader.Replace("+", ":"));
                ((HttpWebRequest)webReq).AllowWriteStreamBuffering = false;
                webReq.Method = "GET";

                webReq.Headers["x-glad-token"] = Token;
                if (!String.IsNullOrEmpty(SnapshotId))
                {
                    webReq.Headers["x-glad-snapshotid"] = SnapshotId;
                }
                webReq.Headers["x-glad-hostid"] = ClientOSEnv.InstanceId;
                WebResponse response = webReq.GetResponse();

                using (var fs = LocalOSFileSys.GetLocalFileWriteStream(LocalPath))
                    using (var s = response.GetResponseStream())
                {
                    CopyStream(gt, s, fs, response.ContentLength);
                }

                ret.Success = true;
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][Download]" + Uri, ex);
                ret.Reason = ex.ToString();
            }
            return ret;
        }


        /// <summary>
        /// Requests an upload session for one file. The path goes through ResolvePath and the hash
        /// is sent as given.
        /// </summary>
        public UploadResult CreateFileUploadSession(string FilePath, string FileHash)
        {
            UploadResult ret = new UploadResult();

            // create RESTful request
            PostRequest<UploadResult> restreq = 
             new PostRequest<UploadResult>(AccessPoint, "xauploadfile", "XACreateFileUploadSession");
            restreq.AddHeader("x-glad-token", Token);
            restreq.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            restreq.AddPara("FilePath", ResolvePath(FilePath));
            restreq.AddPara("FileHash", FileHash);
                
            try
            {
                ret = restreq.Execute();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[api][UploadSession]" + FilePath, ex);
                ret.Reason = ex.Message;
            }
            return ret;

        }


        /// <summary>
        /// Copies exactly TotalSize bytes in blocks of up to 128 * 1024 = 131072 bytes and reports
        /// each write to gsub. For example, 300000 bytes are read as 131072, 131072 and 37856 when
        /// each read fills its request. A negative size means the length is unknown, so the whole
        /// source is copied to its end without progress updates. A size of zero copies nothing. If
        /// Src ends early, the method throws "Connection lost".
        /// </summary>
        public static void CopyStream(TaskProcessTrackInterface gsub, Stream Src, Stream Dst, long TotalSize)
        {
            int BufSize = 128 * 1024;
            byte[] buf = new byte[BufSize];
            GTrace.TraceE("[CopyStream]" + TotalSize);

            if (TotalSize < 0)
            {
                GTrace.TraceE("[CopyStream][chunked]" + TotalSize);
                Src.CopyTo(Dst);
                return;
            }
            while (TotalSize != 0)
            {
                long CurrentBufSize = TotalSize;

                if (CurrentBufSize > BufSize)
                    CurrentBufSize = BufSize;

                int r = Src.Read(buf, 0, (int)CurrentBufSize);
                if (r == 0)
                {
                    throw new Exception("Connection lost");
                }

                Dst.Write(buf, 0, r);

                TotalSize = TotalSize - r;
                gsub.IncreaseProgressSize(r);

            }

            return;

        }

        #endregion
    }

    /// <summary>
    /// Concrete client used through the shared Client instance. AccessPoint and Token are read from
    /// ClientOSEnv on every access, so a changed session token applies to the next request without
    /// creating a new client. ResolvePath and ChunkThreshold keep the base behaviour.
    /// </summary>
    public class StorageClient: ClientCoreSDKBase
    {

        public override string AccessPoint { get { return ClientOSEnv.AccessPoint; } }
        public override string Token { get { return ClientOSEnv.SessionToken; } }

        /// <summary>
        /// Created once when the class is first used and handed out by Client; this is the only
        /// field the class has.
        /// </summary>
        private static StorageClient mClient = new StorageClient();
        public static StorageClient Client
        {
            get
            {
                return mClient;
            }
        }

    }


    /// <summary>
    /// Plain value holder pairing a numeric type with trace text and a date kept as a string.
    /// </summary>
    public class AuditTrace
    {
        public AuditTrace(int type, string trace, string dt)
        {
            this.Type = type;
            this.Trace = trace;
            this.Dt = dt;
        }

        public int Type { get; set; }
        public string Trace { get; set; }
        public string Dt { get; set; }
    }

}
