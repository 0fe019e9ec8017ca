/*
 * Checks local file helpers and the folder change pipeline, each test in its own fresh folder.
 * Path building, duplicate names and safe move/copy are called directly. Change events are tested
 * once through FolderChangeMonitorMgr with real files, and once by feeding FSEvent objects
 * straight into a FolderChangeMonitor. A Subscriber records every event under a lock, since events
 * are added by the monitor while the test polls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PelleNex;
using user;
using Xunit;
using static PelleNex.Tests.CoreBinding;

namespace PelleNex.Tests.Local
{
    /// <summary>
    /// Local path helpers and safe move/copy (LocalOSFileSys), folder change events
    /// (FolderChangeMonitorMgr, FolderChangeMonitor).
    /// </summary>
    public class LocalFileTests
    {
        readonly string mDir;

        public LocalFileTests()
        {
            // xUnit builds a new instance for each test, so no two tests share this folder.
            mDir = NewFolder();
        }

        [Fact]
        public void LocalPathIsBuiltWithTheSeparator()
        {
            // Backslashes become forward slashes and a leading slash on the second part does not
            // double the separator; an empty second part returns the first unchanged.
            Assert.Equal("a/b/c/d", LocalOSFileSys.BuildLocalPath("a\\b", "c\\d", false, false));
            Assert.Equal("a/c", LocalOSFileSys.BuildLocalPath("a", "/c", false, false));
            Assert.Equal("a", LocalOSFileSys.BuildLocalPath("a", "", false, false));

            // With the third argument true the built path is also created as a directory.
            string made = LocalOSFileSys.BuildLocalPath(mDir, "x/y", true, false);
            Assert.True(Directory.Exists(made));
        }

        [Fact]
        public void DuplicateNameGetsTicksBeforeTheLastDot()
        {
            // The ticks, at least 15 digits, go before the last dot only, so a.b.txt keeps .txt; a
            // name with no dot gets them at the end.
            Assert.Matches(new Regex(@"^dir/a\.b[0-9]{15,}\.txt$"), LocalOSFileSys.GetDupFileName("dir/a.b.txt"));
            Assert.Matches(new Regex(@"^dir/noext[0-9]{15,}$"), LocalOSFileSys.GetDupFileName("dir/noext"));
        }

        [Fact]
        public void SafeMoveAndCopyGoThroughATemporaryName()
        {
            string src = Path.Combine(mDir, "src.txt"), moved = Path.Combine(mDir, "moved.txt"), copy = Path.Combine(mDir, "copy.txt");
            File.WriteAllText(src, "data");

            Assert.True(LocalOSFileSys.SyncSafeMoveFile(src, moved).Success);
            Assert.False(File.Exists(src));
            Assert.True(LocalOSFileSys.SyncSafeCopyFile(moved, copy).Success);
            Assert.Equal("data", File.ReadAllText(copy));
            Assert.Equal("data", File.ReadAllText(moved));
            // No file with .gcdmid in its name is left in the folder afterwards.
            Assert.DoesNotContain(Directory.GetFiles(mDir), f => f.Contains(".gcdmid"));

            // src was already moved away, so the move fails with src_not_exist.
            Result missing = LocalOSFileSys.SyncSafeMoveFile(src, copy);
            Assert.Equal((false, FAILED_REASON.src_not_exist.ToString()), (missing.Success, missing.Reason));
            File.WriteAllText(moved, "new");
            // Neither copy nor move overwrites an existing destination: both fail with dst_exist
            // and leave both files as they were.
            Result exists = LocalOSFileSys.SyncSafeCopyFile(moved, copy);
            Assert.Equal((false, FAILED_REASON.dst_exist.ToString()), (exists.Success, exists.Reason));
            Assert.Equal("data", File.ReadAllText(copy));
            Result taken = LocalOSFileSys.SyncSafeMoveFile(moved, copy);
            Assert.Equal((false, FAILED_REASON.dst_exist.ToString()), (taken.Success, taken.Reason));
            Assert.Equal("new", File.ReadAllText(moved));
        }

        class Subscriber : FolderChangeSubscriberInterface
        {
            /// <summary>
            /// Filled by the monitor while the test reads it, so every access takes the list's
            /// lock.
            /// </summary>
            public readonly List<(WatcherChangeTypes Type, string Path)> Events = new List<(WatcherChangeTypes, string)>();
            public string MonitorRootFolder { get; set; }

            public void OnChange(WatcherChangeTypes type, string ChangeTarget, string OldTarget)
            {
                lock (Events)
                    Events.Add((type, ChangeTarget));
            }

            /// <summary>
            /// Polls up to 40 times at 100 ms, about 4 seconds, and returns false if no event
            /// matched by then.
            /// </summary>
            public bool WaitFor(Func<(WatcherChangeTypes Type, string Path), bool> Match)
            {
                for (int i = 0; i < 40; i++)
                {
                    lock (Events)
                        if (Events.Any(Match))
                            return true;
                    Thread.Sleep(100);
                }
                return false;
            }
        }

        [Fact]
        public void FolderChangesReachTheSubscriber()
        {
            Subscriber s = new Subscriber { MonitorRootFolder = mDir };
            Assert.True(FolderChangeMonitorMgr.SubscribeToFolderChange(mDir, s));

            // More than 100 queued events wake the monitor at once instead of after 5 s.
            for (int i = 0; i < 110; i++)
                File.WriteAllText(Path.Combine(mDir, "f" + i + ".txt"), "x");

            // Only the creation of f0.txt is awaited, and it arrives with its full path under the
            // subscribed folder.
            Assert.True(s.WaitFor(e => e.Type == WatcherChangeTypes.Created && e.Path == Path.Combine(mDir, "f0.txt")));
            // Unsubscribing a second time returns false because the subscriber is already gone.
            Assert.True(FolderChangeMonitorMgr.UnsubscribeFolderChange(s));
            Assert.False(FolderChangeMonitorMgr.UnsubscribeFolderChange(s));
        }

        [Fact]
        public void OnlyRepeatsThatFollowEachOtherAreDropped()
        {
            FolderChangeMonitor m = new FolderChangeMonitor(mDir);
            Subscriber s = new Subscriber();
            // A folder inside the monitored root is accepted; mDir + "x" only shares the prefix,
            // lies outside the root, and is refused.
            Assert.True(m.AddSubscriber(mDir + "/sub", s));
            Assert.False(m.AddSubscriber(mDir + "x", s));
            m.Start();
            try
            {
                string a = Path.Combine(mDir, "a.txt");
                // Created, Changed, Deleted, Created on one file: only the Changed right after
                // Created is dropped, while the second Created stays because Deleted stands
                // between the two.
                m.OnFSEvent(new FSEvent(m, WatcherChangeTypes.Created, a, "a.txt"));
                m.OnFSEvent(new FSEvent(m, WatcherChangeTypes.Changed, a, "a.txt"));
                m.OnFSEvent(new FSEvent(m, WatcherChangeTypes.Deleted, a, "a.txt"));
                m.OnFSEvent(new FSEvent(m, WatcherChangeTypes.Created, a, "a.txt"));
                for (int i = 0; i < 100; i++)
                    m.OnFSEvent(new FSEvent(m, WatcherChangeTypes.Changed, Path.Combine(mDir, "z" + i), "z" + i));

                // The 101st event wakes the monitor, so the first batch holds at least up to z96.
                Assert.True(s.WaitFor(e => e.Path.EndsWith("z96")));
                // The monitor may still be delivering later events, so the list is read under its
                // lock.
                lock (s.Events)
                    Assert.Equal(new[] { WatcherChangeTypes.Created, WatcherChangeTypes.Deleted, WatcherChangeTypes.Created }, s.Events.Where(e => e.Path == a).Select(e => e.Type));
            }
            finally
            {
                // Stop waits for the monitor's next 5 s round; the test does not.
                Task.Run(m.Stop);
            }
        }
    }
}
