/*
 * Keeps one partition's per-file sync metadata in the FileSysFiles table and converts between its
 * rows and CloudFileInfo objects. Rows are looked up by full path. The constructor binds to the
 * database for a part number, and InitializeSchema must run before the other calls on a fresh
 * database. Readers (ListDir, GetCloudFileInfo, GetOfflineFolders) return null on failure. Writers
 * return false only when an exception is thrown. ApplyDirChanges runs a batch of cloud-side
 * deletes, adds and updates through DeleteItem, InsertFileItem, UpdateFileItem and
 * UpdateItemDeleting on one connection and transaction; the same helpers also run alone on the
 * default connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Data;

namespace PelleNex
{
    public class FileSysDBTable
    {
        /// <summary>
        /// Database wrapper for this partition, set in the constructor and cleared by Close. After
        /// Close, methods whose body is inside a try block log and return null or false, while
        /// InitializeSchema and IsPartitioned throw a NullReferenceException.
        /// </summary>
        CSDatabaseInterface mDB = null;
        /// <summary>
        /// Part number given to the constructor; after that it only appears in trace messages.
        /// </summary>
        int mPartNo = 0;

        //single process partial table
        public FileSysDBTable(int PartNo)
        {
            mPartNo = PartNo;
            // The part number decides which database ClientOSEnv hands back, so two instances with
            // different part numbers work on different handles.
            mDB = ClientOSEnv.GetFileSysDB(PartNo);
        }

        public void Close()
        {
            // Only drops the reference; nothing here disposes the database.
            mDB = null;
        }

        public void InitializeSchema()
        {
            GTrace.TraceI("[FilsSysDB]Initial schema:" + mPartNo);

            //must not recrate schema, when use normalized connections
            if (!mDB.TableExists("FileSysFiles"))
            {
                // The table is created only for the SQLite backend and only when it is missing.
                // FileName and Container use COLLATE NOCASE, so the equality lookups below ignore
                // ASCII case: 'Docs/A.txt' matches 'docs/a.txt'.
                if (mDB.Type == CSDBType.sqlite)
                    mDB.ExecuteCmd("CREATE TABLE FileSysFiles(FileName TEXT COLLATE NOCASE, State INTEGER, RunTimeData INTEGER, Dirty INTEGER, Flag INTEGER, UpdateTime Text, SyncedOffset INTEGER, Uploading INTEGER, NewFile INTEGER,ETag INTEGER, ETagUpdateTime Text, Deleting INTEGER, CreateTime INTEGER,LastUpdate INTEGER, FileAttr INTEGER, FileSize INTEGER, Container TEXT COLLATE NOCASE,UpdateTick INTEGER, CloudSize INTEGER, Perms INTEGER, DETag INTERGER, VendorData BLOB, Offline INTEGER, ChangeVer INTEGER, CacheDirty INTEGER, CacheTime INTEGER)");
            }

            // The index statements run on every call, and IF NOT EXISTS makes repeated runs
            // harmless. IndexName backs the FileName lookups, IndexContainer the ListDir query and
            // IndexOffline the Offline=1 query in GetOfflineFolders.
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexName ON FileSysFiles(FileName)");
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexContainer ON FileSysFiles(Container)");
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexPurge ON FileSysFiles(Uploading, Dirty, RuntimeData)");
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexWorkingItem ON FileSysFiles(Uploading, Dirty)");
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexRunTimeData ON FileSysFiles(RuntimeData)");
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexOffline ON FileSysFiles(Offline)");
        }

        //partition is never used, actually, one connection open one db, not attach here
        public bool IsPartitioned()
        {
            // True exactly when the backend type is SQLite; any other type reports false.
            if (mDB.Type == CSDBType.sqlite)
                return true;

            return false;
        }

        //only cached files could be offline
        public List<string> GetOfflineFolders()
        {
            List<string> r;
            try
            {
                r = new List<string>();

                // Returns the full stored paths, not names relative to a container as ListDir
                // does. Offline starts at 0 on insert and is set through UpdateItemOfflineflag.
                DataTable dt = mDB.GetData("Select FileName from FileSysFiles WHERE Offline=1");
                // A null table or null Rows yields null rather than an empty list, so callers must
                // handle both null and empty results.
                if (dt == null)
                {
                    GTrace.TraceI("[GetOfflineFolders]null table");
                    return null;
                }

                if (dt.Rows == null)
                {
                    GTrace.TraceI("[GetOfflineFolders]null rows");
                    return null;
                }

                foreach (DataRow dr in dt.Rows)
                {
                    try
                    {
                        // A FileName that is not a string, such as a database null, fails the
                        // cast. That row is logged and skipped, and the remaining rows are still
                        // returned.
                        string FileName = (string)dr["FileName"];
                        r.Add(FileName);
                    }catch(Exception ex)
                    {
                        GTrace.TraceI("[filesys][getoffline]ex:" + ex.ToString());
                    }
                }

                return r;
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][LA]ex:" + ex.Message);
            }

            return null;
        }

        //list items in container
        public List<CloudFileInfo> ListDir(string Container)
        {
            try
            {
                DbCommand cmd = null;
                // InsertFileItem stores Container as CloudPath.ContainerWithEndSlash, so the
                // argument must be in that same form to match. The comparison ignores case because
                // of the column collation.
                cmd = mDB.CreateDBCmd("Select *  from FileSysFiles where Container=@Container");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@Container", Container);

                    DataTable dt = mDB.GetData(cmd);
                    if (dt == null)
                    {
                        GTrace.TraceI("[ListDir]null table");
                        return null;
                    }

                    if (dt.Rows == null)
                    {
                        GTrace.TraceI("[ListDir]null rows");
                        return null;
                    }

                    List<CloudFileInfo> OutList = new List<CloudFileInfo>();

                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            // Each row becomes a CloudFileInfo whose RecordName is relative to its
                            // container. A row that throws while converting is logged and left
                            // out, so the list can be shorter than the row count.
                            CloudFileInfo cloudItem = GetCloudFileInfoFromDateRow(dr);

                            if(cloudItem != null)
                                OutList.Add(cloudItem);
                        }
                        catch (Exception ex)
                        {
                            GTrace.TraceI("[FileSysDBTable][GetCloudItem]ex:" + ex.ToString());
                        }
                    }

                    // An empty list means the container has no rows; null means the query or the
                    // read failed.
                    return OutList;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][ListDir]ex:" + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Applies a batch of cloud-side changes for one container. Each item's full path is
        /// Container followed directly by RecordName, with no separator added: 'docs/' plus 'a.txt'
        /// gives 'docs/a.txt'.
        /// </summary>
        public void ApplyDirChanges(string Container, List<CloudFileInfo> OpList)
        {
            // A null or empty list is logged as an error and returns before any connection is
            // opened.
            if (OpList == null || OpList.Count == 0)
            {
                GTrace.TraceE("[FileSysDB][ApplyDirChanges]" + Container + ", empty");
                return;
            }

            try
            {
                // Every item write goes through this one connection, and the transaction handle
                // DbT is passed explicitly to each helper so they all run inside it.
                using (CSDataBaseConnection Conn = mDB.GetDbConnection())
                {
                    using (IDisposable DbT = Conn.StartTranscation())
                    {
                        // The helpers catch their own exceptions and return false, and those
                        // results are ignored here. A failing item is therefore logged and the
                        // loop goes on. Operations other than delete, add and update match no case
                        // and have no effect.
                        foreach (CloudFileInfo cItem in OpList)
                        {
                            string fullName = Container + cItem.RecordName;
                            switch (cItem.Operation)
                            {
                                case CloudInfoOps.delete:
                                    GTrace.TraceI("[FileSysDB][ApplyDirChanges][delete]" + fullName);
                                    DeleteItem(fullName, Conn, DbT);
                                    break;

                                case CloudInfoOps.add:
                                    GTrace.TraceI("[FileSysDB][ApplyDirChanges][add]" + fullName + "," + cItem.Size + "," + cItem.Perms + "," + cItem.LastModifyTime + "," + cItem.dwFileAttributes);
                                    // An add is two statements. The insert creates the row with
                                    // defaults and the current local time. The update then
                                    // overwrites the times, size, ETag, permissions and UpdateTick
                                    // with the cloud values. Without the update the row would keep
                                    // local times and Perms 120.
                                    InsertFileItem(fullName, cItem.State, cItem.Dirty, cItem.Flag, cItem.dwFileAttributes, cItem.Size, Conn, DbT);
                                    UpdateFileItem(fullName, cItem.ETagStr, cItem.CreationTime, cItem.LastModifyTime, cItem.dwFileAttributes, cItem.Size, cItem.ChangeVer, cItem.ETagStr, cItem.Perms, true, Conn, DbT);

                                    break;

                                case CloudInfoOps.update:
                                    GTrace.TraceI("[FileSysDB][ApplyDirChanges][update]" + fullName + "," + cItem.dwFileAttributes);
                                    UpdateFileItem(fullName, cItem.ETagStr, cItem.CreationTime, cItem.LastModifyTime, cItem.dwFileAttributes, cItem.Size, cItem.ChangeVer, cItem.ETagStr, cItem.Perms, true, Conn, DbT);
                                    // An update also resets Deleting to 0 in the same transaction,
                                    // clearing any earlier mark set through UpdateItemDeleting.
                                    UpdateItemDeleting(fullName, 0, Conn, DbT);
                                    break;
                            }
                        }
                        // Reached only when no exception escapes the loop. Otherwise this call is
                        // skipped and the outer catch logs the error.
                        Conn.EndTranscation(DbT);
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDB][ApplyDirChanges]ex:" + Container + "," + ex.ToString());
            }
        }

        /// <summary>
        /// Looks up one row by full path, ignoring case. When several rows share the name, the
        /// first row the database returns is used. Returns null when nothing matches or on error.
        /// </summary>
        public CloudFileInfo GetCloudFileInfo(string FileName)
        {
            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("Select * from FileSysFiles where FileName=@FileName");

                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);

                    DataTable dt = mDB.GetData(cmd);
                    if (dt == null)
                    {
                        GTrace.TraceI("[GetCloudFileInfo]null table:" + FileName + "," + mPartNo);
                        return null;
                    }

                    if (dt.Rows == null || dt.Rows.Count == 0)
                    {
                        GTrace.TraceI("[GetCloudFileInfo]no rows:" + FileName + "," + mPartNo);
                        return null;
                    }

                    return GetCloudFileInfoFromDateRow(dt.Rows[0]);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][GetCloudFileInfo]ex:" + FileName + "," + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Writes the same value to both UpdateTick and ChangeVer. UpdateFileItem differs: it
        /// stores the cloud version in UpdateTick and the local clock in ChangeVer.
        /// </summary>
        public bool UpdateItemChangeVer(string FileName, ulong ChangeVer)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET UpdateTick=@UpdateTick, ChangeVer=@ChangeVer where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@ChangeVer", ChangeVer);
                    mDB.AddParameter(cmd, "@UpdateTick", ChangeVer);
                    mDB.ExecuteNonQuery(cmd);
                    // Returns true even when no row matched, because the affected-row count is not
                    // checked. The other single-row writers in this class follow the same rule.
                    return true;
                }

            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][UpdateItemChangeVer]ex:" + ex.Message);
            }

            return false;
        }

        public bool UpdateItemUploading(string FileName, uint Uploading)
        {
            try
            {
                DbCommand cmd = null;
                // InsertFileItem starts Uploading at 0, and the row reader copies it into
                // CloudFileInfo.Uploading.
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET Uploading=@Uploading where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@Uploading", Uploading);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }

            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][UpdateItemUploading]ex:" + ex.Message);
            }

            return false;
        }

        public bool UpdateItemOfflineflag(string FileName, uint Flag)
        {
            try
            {
                DbCommand cmd = null;
                // A value of 1 is what GetOfflineFolders selects; any other value keeps the path
                // out of that list.
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET Offline=@Offline where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@Offline", Flag);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }

            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][UpdateItemUploading]ex:" + ex.Message);
            }

            return false;
        }

        public bool UpdateItemCacheTime(string FileName, long CacheTime)
        {
            try
            {
                DbCommand cmd = null;
                // The same column is also written by SyncOnClose when its CacheTime is nonzero,
                // and the row reader copies it into CloudFileInfo.CacheTime.
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET CacheTime=@CacheTime where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@CacheTime", CacheTime);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDBTable][UpdateItemCacheTime]ex:" + ex.Message);
            }

            return false;
        }

        public bool UpdateItemDeleting(string FileName, uint Deleting)
        {
            try
            {
                DbCommand cmd = null;
                // Runs on the default connection. The overload with Conn and DbT runs the same
                // statement inside a caller's transaction.
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET Deleting=@Deleting where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@Deleting", Deleting);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDBTable][UpdateItemDeleting]ex:" + ex.Message);
            }

            return false;
        }

        public bool UpdateItemVendorData(string FileName, byte[] VendorData)
        {
            try
            {
                DbCommand cmd = null;

                // Stores the bytes as given in the VendorData BLOB column; InsertFileItem starts
                // it as null.
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET VendorData=@VendorData where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@VendorData", VendorData);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][UpdateItemVendorData]ex:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// When Conn is given, the delete runs on that connection inside the caller's transaction
        /// DbT; when Conn is null it runs on its own. Deleting a path that has no row still returns
        /// true.
        /// </summary>
        public bool DeleteItem(string FileName, CSDataBaseConnection Conn=null, IDisposable DbT = null)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("Delete  from FileSysFiles where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);

                    if (Conn != null)
                        mDB.ExecuteNonQuery(Conn, DbT, cmd);
                    else
                        mDB.ExecuteNonQuery(cmd);

                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][DeleteItem]ex:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Overwrites only CreateTime, LastUpdate and FileAttr; every other column keeps its value.
        /// </summary>
        public bool SetFileBasicInfo(string FileName, UInt64 CreateTime, UInt64 LastUpdateTime, uint FileAttr)
        {
            try
            {
                DbCommand cmd = null;
                long TicksNow = DateTime.Now.ToFileTime();
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET  CreateTime=@CreateTime, LastUpdate=@LastUpdate, FileAttr=@FileAttr where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@CreateTime", CreateTime);
                    mDB.AddParameter(cmd, "@LastUpdate", LastUpdateTime);
                    mDB.AddParameter(cmd, "@FileAttr", FileAttr);
                    mDB.AddParameter(cmd, "@ChangeVer", TicksNow);
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDBTable][SetFileBasicInfo]ex:" + ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Inserts a new row without checking for an existing one, so calling it twice for the same
        /// path leaves two rows. UpdateTime, CreateTime, LastUpdate and ChangeVer all get the
        /// current local time as a Windows file time from ToFileTime.
        /// </summary>
        public bool InsertFileItem(string FileName, uint State, uint Dirty, uint Flag, uint FileAttr, UInt64 FileSize, CSDataBaseConnection Conn = null, IDisposable DbT = null)
        {
            try
            {
                DbCommand cmd = null;
                CloudPath Path = new CloudPath(FileName);
                long TicksNow = DateTime.Now.ToFileTime();
                // Beyond the values listed below, Perms starts at 120, Offline, CacheDirty and
                // CacheTime at 0, and ETagUpdateTime at null.
                cmd = mDB.CreateDBCmd("INSERT INTO FileSysFiles (FileName, State, RunTimeData, Dirty, Flag, UpdateTime, SyncedOffset, Uploading, NewFile, ETag, ETagUpdateTime, Deleting, CreateTime, LastUpdate, FileAttr, FileSize, Container, UpdateTick, CloudSize, Perms, DETag, VendorData, Offline, ChangeVer, CacheDirty, CacheTime) Values (@FileName,@State,1,@Dirty,@Flag,@UpdateTime,0, 0, 0, 0, null,0, @CreateTime,@LastUpdate, @FileAttr,@FileSize,@Container,0, 0, 120, 0, null, 0, @ChangeVer, 0, 0)");
                //RuntimeData: 1
                //SynctedOffset: 0
                //Uploading:0
                //NewFile:0
                //ETag:0
                //Deleteing:0
                //UpdateTick:0
                //CloudSize:0
                //DETag:0
                //VendorData:null
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@State", State);
                    mDB.AddParameter(cmd, "@Dirty", Dirty);
                    mDB.AddParameter(cmd, "@Flag", Flag);
                    mDB.AddParameter(cmd, "@UpdateTime", TicksNow); 
                    mDB.AddParameter(cmd, "@CreateTime",  TicksNow);
                    mDB.AddParameter(cmd, "@LastUpdate",  TicksNow);
                    mDB.AddParameter(cmd, "@FileAttr", FileAttr);
                    mDB.AddParameter(cmd, "@FileSize", FileSize);
                    // Container is derived from the path by CloudPath and carries a trailing
                    // slash; ListDir compares against exactly this value.
                    mDB.AddParameter(cmd, "@Container", Path.ContainerWithEndSlash);
                    mDB.AddParameter(cmd, "@ChangeVer", TicksNow);
                    
                    if (Conn != null)
                        mDB.ExecuteNonQuery(Conn, DbT, cmd);
                    else
                        mDB.ExecuteNonQuery(cmd);

                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][InsertFileItem]ex:" + ex.Message);
            }
            return false;
        }



        /// <summary>
        /// Overwrites the cloud-facing columns of an existing row. With no matching row nothing
        /// changes and true is still returned. The ETag string is turned into one number that fills
        /// both ETag and DETag. FileSize fills both FileSize and CloudSize. Version goes to
        /// UpdateTick, and ChangeVer gets the current local file time.
        /// </summary>
        public bool UpdateFileItem(string FileName, string ETag, UInt64 CreateTime, UInt64 LastUpdateTime, uint FileAttr, UInt64 FileSize, ulong Version, string DTag, UInt32 Perms, bool FromCloud, CSDataBaseConnection Conn = null, IDisposable DbT = null)
        {
            try
            {
                DbCommand cmd = null;
                long TicksNow = DateTime.Now.ToFileTime();
                // Computed inside the try block, so a malformed '$$' value makes long.Parse throw.
                // The catch then logs it and the method returns false.
                ulong ulETagValue = GetETagValue(ETag);

                string SQL;

                SQL = "UPDATE FileSysFiles SET ETag=@ETag,ETagUpdateTime=@ETagUpdateTime, CreateTime=@CreateTime, LastUpdate=@LastUpdate, FileAttr=@FileAttr, FileSize=@FileSize, UpdateTick=@UpdateTick, CloudSize=@CloudSize, Perms=@Perms, DETag=@DETag, ChangeVer=@ChangeVer where FileName=@FileName";

                cmd = mDB.CreateDBCmd(SQL);
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@ETag", ulETagValue);
                    mDB.AddParameter(cmd, "@ETagUpdateTime", "");
                    mDB.AddParameter(cmd, "@CreateTime", CreateTime);
                    mDB.AddParameter(cmd, "@LastUpdate", LastUpdateTime);
                    mDB.AddParameter(cmd, "@FileAttr", FileAttr);
                    mDB.AddParameter(cmd, "@FileSize", FileSize);
                    mDB.AddParameter(cmd, "@UpdateTick", Version);
                    mDB.AddParameter(cmd, "@CloudSize", FileSize);
                    mDB.AddParameter(cmd, "@Perms", Perms);
                    mDB.AddParameter(cmd, "@DETag", ulETagValue);
                    mDB.AddParameter(cmd, "@ChangeVer", TicksNow);
                    mDB.AddParameter(cmd, "@FileName", FileName);

                    if (Conn != null)
                        mDB.ExecuteNonQuery(Conn, DbT, cmd);
                    else
                        mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDBTable][UpdateFileItem]ex:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The transaction form used by ApplyDirChanges. Conn is required here, unlike the optional
        /// Conn in DeleteItem and InsertFileItem.
        /// </summary>
        public bool UpdateItemDeleting(string FileName, uint Deleting, CSDataBaseConnection Conn, IDisposable DbT)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET Deleting=@Deleting where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@Deleting", Deleting);
                    mDB.ExecuteNonQuery(Conn,DbT,cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDBTable][UpdateItemDeleting]ex:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Records size, synced offset, Dirty and State for a file without touching CacheTime.
        /// Offset is what lands in SyncedOffset.
        /// </summary>
        public bool SyncOnCloseNoCacheTime(string FileName, long Offset, uint Dirty, uint State, long LastOffset, long FileSize)
        {
            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET FileSize=@FileSize, SyncedOffset=@SyncedOffset,   Dirty=@Dirty, State=@State where FileName=@FileName");

                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileSize", FileSize);
                    mDB.AddParameter(cmd, "@SyncedOffset", Offset);
                    mDB.AddParameter(cmd, "@Dirty", Dirty);
                    mDB.AddParameter(cmd, "@Dirty", Dirty);
                    mDB.AddParameter(cmd, "@State", State);
                    mDB.AddParameter(cmd, "@State", State);
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.ExecuteNonQuery(cmd);

                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][SyncOnCloseNoCacheTime]ex:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// A CacheTime of 0 means keep the stored CacheTime, so the call is routed to
        /// SyncOnCloseNoCacheTime. For example, CacheTime 0 updates size, offset, Dirty and State
        /// only, while CacheTime 5 also writes CacheTime = 5.
        /// </summary>
        public bool SyncOnClose(string FileName, long Offset, uint Dirty, uint State, long LastOffset, long FileSize, long CacheTime)
        {
            if (CacheTime == 0)
            {
                GTrace.TraceI("[FileSysDBTable][SyncOnCloseNoCacheTime]"+FileName + ", offset:"+Offset+", Dirty:"+Dirty+", State:"+State+", Size:"+FileSize);
                return SyncOnCloseNoCacheTime(FileName, Offset, Dirty, State, LastOffset, FileSize);
            }

            try
            {
                DbCommand cmd = null;
                //LastOffset could indicate APPEND or INSERT
              
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET FileSize=@FileSize, SyncedOffset=@SyncedOffset,   Dirty=@Dirty, State=@State, CacheTime=@CacheTime where FileName=@FileName");

                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileSize", FileSize);
                    mDB.AddParameter(cmd, "@SyncedOffset", Offset);
                    mDB.AddParameter(cmd, "@Dirty", Dirty);
                    mDB.AddParameter(cmd, "@State", State);
                    mDB.AddParameter(cmd, "@CacheTime", CacheTime);
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.ExecuteNonQuery(cmd);

                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][SyncOnClose]ex:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Turns an ETag string into a 64-bit number. Null or empty gives 0. A '$$' prefix marks a
        /// value already in decimal: '$$42' gives 42. Any other string is folded one char at a time
        /// as r = r*33 + c, starting from 0. For 'ab' that gives 97, then 97*33+98 = 3299.
        /// </summary>
        ulong GetETagValue(string ETag)
        {
            ulong r = 0;

            if (String.IsNullOrEmpty(ETag))
                return 0;
            
            if(ETag.StartsWith("$$"))
            {
                return (ulong)long.Parse(ETag.Substring(2));
            }else
            {
                char[] cEtag = ETag.ToCharArray();
                for (int i = 0; i < cEtag.Length; i++)
                    r = (r << 5) + r + cEtag[i];

                return r;			   
            }
        }


        /// <summary>
        /// Builds a CloudFileInfo from one FileSysFiles row. FileName is cut down to the name
        /// relative to its container with CloudPath.GetRelName, and numeric columns go through the
        /// DBUtils converters. Fields not assigned here keep their CloudFileInfo defaults.
        /// </summary>
        CloudFileInfo GetCloudFileInfoFromDateRow(DataRow dr)
        {
            CloudFileInfo cloudItem = new CloudFileInfo();

            cloudItem.RecordName = CloudPath.GetRelName(dr["FileName"] as string);
            cloudItem.State = DBUtils.SafeConvertToUInt32(dr["State"]);
            cloudItem.Dirty = DBUtils.SafeConvertToUInt32(dr["Dirty"]);
            cloudItem.Flag = DBUtils.SafeConvertToUInt32(dr["Flag"]);
            cloudItem.SyncedOffset = DBUtils.SafeConvertToULong(dr["SyncedOffset"]);
            cloudItem.Uploading = DBUtils.SafeConvertToUInt32(dr["Uploading"]);
            cloudItem.NewFile = DBUtils.SafeConvertToUInt32(dr["NewFile"]);
            cloudItem.ETag = DBUtils.SafeConvertToULong(dr["ETag"]);
            cloudItem.Deleting = DBUtils.SafeConvertToUInt32(dr["Deleting"]);
            cloudItem.CreationTime = DBUtils.SafeConvertToULong(dr["CreateTime"]);
            cloudItem.LastModifyTime = DBUtils.SafeConvertToULong(dr["LastUpdate"]);
            cloudItem.dwFileAttributes = DBUtils.SafeConvertToUInt32(dr["FileAttr"]);
            cloudItem.Size = DBUtils.SafeConvertToULong(dr["FileSize"]);
            cloudItem.CloudSize = DBUtils.SafeConvertToULong(dr["CloudSize"]);
            cloudItem.Perms = DBUtils.SafeConvertToUInt32(dr["Perms"]);
            cloudItem.DETag = DBUtils.SafeConvertToULong(dr["DETag"]);
            cloudItem.Offline = DBUtils.SafeConvertToUInt32(dr["Offline"]);
            cloudItem.CacheTime = DBUtils.SafeConvertToULong(dr["CacheTime"]);

            return cloudItem;
        }


    }
}
