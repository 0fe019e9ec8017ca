using System;
using System.IO;
using ClientShell;
using PelleNex;
using Xunit;

namespace ClientShell.Tests
{
    public class BackupSwitchTests
    {
        // Job: backup switched on remotely (CommandWindow code 5, BackupMgr.OnBackupEnabled) for
        // the first time: the legacy record's folders make the default backup set.
        [Fact]
        public void BackupSwitchedOnMakesTheDefaultSet()
        {
            StartAndLoginTests.Bind();
            string dir = Path.Combine(Path.GetTempPath(), "clientshell-backup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            BackupMgr.Initalize();
            BackupMgr mgr = BackupMgr.GetBackupMgr();
            Assert.Null(mgr.GetDefaultBackupSet());
            mgr.MigrateLegacySettings(new GSettingRecord { Name = "Default Backup", Value = dir + "\n" });
            Assert.NotNull(mgr.GetDefaultBackupSet());
            Assert.Equal("Default Backup", mgr.GetDefaultBackupSet().SetName);
        }
    }
}
