/*
 * Covers the two settings layers. CSSettings stores named string values under a name and a tag,
 * either for the whole client or for the session user. CYNOTIASettings and CYNOTIAUserSettings
 * store typed machine and user values, and their MigrateDBSettings calls copy those values into
 * CSSettings, the user one also through the backup manager. Most tests use unique names and tags
 * so that rows never collide. Tests that change SessionUserId or Env.BackupManager restore them in
 * finally blocks.
 */
using System.Linq;
using System.Reflection;
using PelleNex;
using Xunit;
using static PelleNex.Tests.CoreBinding;

namespace PelleNex.Tests.Local
{
    /// <summary>
    /// Named settings (CSSettings, ClientNamedValueTable) and typed settings
    /// (CYNOTIASettings, CYNOTIAUserSettings, GSettingsTable). The user-setting tests change
    /// SessionUserId, so every test that reads it lives in this class. They also swap the backup
    /// manager, so they run in the cloud collection, one at a time with the backup tests.
    /// </summary>
    [Collection("cloud")]
    public class SettingsTests
    {
        /// <summary>
        /// Touching Env binds the core before any settings call.
        /// </summary>
        public SettingsTests()
        {
            Assert.NotNull(Env);
        }

        [Fact]
        public void ClientWideSettingIsAddedUpdatedListedAndDeleted()
        {
            string name = Uniq("n"), tag = Uniq("t");
            Assert.True(CSSettings.AddOrUpdateSetting(name, "1", tag));
            // The second write updates the row rather than adding one; the single listed entry
            // under this tag proves it.
            Assert.True(CSSettings.AddOrUpdateSetting(name, "2", tag));
            Assert.Equal("2", CSSettings.GetSingleSetting(name, tag));
            // The overload with ClientSettingId reads the same client-wide row as the two-argument
            // form.
            Assert.Equal("2", CSSettings.GetSingleSetting(CSSettings.ClientSettingId, name, tag));

            var listed = CSSettings.GetSettings(tag);
            Assert.Equal(name, Assert.Single(listed).Name);

            Assert.True(CSSettings.DeleteSetting(name, tag));
            Assert.Null(CSSettings.GetSingleSetting(name, tag));
            Assert.Empty(CSSettings.GetSettings(tag));
        }

        [Fact]
        public void UserSettingIsKeptApartFromTheClientWideOne()
        {
            string name = Uniq("n"), tag = Uniq("t");
            Assert.True(CSSettings.AddOrUpdateSetting(name, "client", tag));
            // A user setting with the same name and tag does not overwrite the client-wide value.
            Assert.True(CSSettings.AddOrUpdateUserSetting(name, "user", tag));

            Assert.Equal("user", CSSettings.GetSingleUserSetting(name, tag));
            Assert.Equal("client", CSSettings.GetSingleSetting(name, tag));
            Assert.Equal("user", Assert.Single(CSSettings.GetUserSettings(tag)).Value);
            // GetSettingValues lists the ids holding the value "user" for this name and tag, and
            // the session user's id is among them.
            Assert.Contains(ClientCtrl.SessionUserId, CSSettings.GetSettingValues(name, "user", tag));

            Assert.True(CSSettings.DeleteUserSetting(name, tag));
            Assert.Null(CSSettings.GetSingleUserSetting(name, tag));
            Assert.Equal("client", CSSettings.GetSingleSetting(name, tag));
        }

        [Fact]
        public void UserSettingNeedsASignedInUser()
        {
            // The user id is saved and put back in the finally block, so later tests still have a
            // signed-in user.
            string saved = ClientCtrl.SessionUserId;
            string name = Uniq("n"), tag = Uniq("t");
            try
            {
                ClientCtrl.SessionUserId = null;
                Assert.False(CSSettings.AddOrUpdateUserSetting(name, "v", tag));
                Assert.Null(CSSettings.GetSingleUserSetting(name, tag));
                // With no user, the list call returns null rather than an empty list.
                Assert.Null(CSSettings.GetUserSettings(tag));
            }
            finally
            {
                ClientCtrl.SessionUserId = saved;
            }
            // Once the user is restored, nothing shows up either, so the refused write stored
            // nothing under any user.
            Assert.Null(CSSettings.GetSingleUserSetting(name, tag));
        }

        [Fact]
        public void WildcardIsRefusedOnDelete()
        {
            string tag = Uniq("t"), name = Uniq("n");
            // "*" is used here as a literal name in one row and a literal tag in the other.
            Assert.True(CSSettings.AddOrUpdateSetting("*", "keep", tag));
            Assert.True(CSSettings.AddOrUpdateSetting(name, "keep", "*"));

            // DeleteSetting refuses "*" as either the name or the tag and leaves both rows in
            // place.
            Assert.False(CSSettings.DeleteSetting("*", tag));
            Assert.False(CSSettings.DeleteSetting(name, "*"));
            Assert.Equal("keep", CSSettings.GetSingleSetting("*", tag));
            Assert.Equal("keep", CSSettings.GetSingleSetting(name, "*"));

            // The service-side delete has no wildcard check.
            CSSettings.DeleteSingleSetting(CSSettings.ClientSettingId, "*", tag);
            Assert.Null(CSSettings.GetSingleSetting("*", tag));
            // Removes the second "*" row so it does not stay behind for other tests.
            CSSettings.DeleteSingleSetting(CSSettings.ClientSettingId, name, "*");
        }

        [Fact]
        public void TypedValuesFallBackToTheDefault()
        {
            string tag = Uniq("t");
            // 4000000000 fits in a uint (max 4294967295) but exceeds int.MaxValue (2147483647).
            Assert.True(CSSettings.SetUInt32Value("u", 4000000000u, tag));
            Assert.Equal(4000000000u, CSSettings.GetUInt32Value("u", 1, tag));
            // Beyond int range and not a number: the default.
            Assert.Equal(-1, CSSettings.GetIntValue("u", -1, tag));
            Assert.Equal(5, CSSettings.GetIntValue("missing", 5, tag));
            Assert.True(CSSettings.AddOrUpdateSetting("b", "TRUE", tag));
            // "TRUE" reads as true, so the parse ignores case.
            Assert.True(CSSettings.GetBooleanValue("b", false, tag));
            Assert.True(CSSettings.GetBooleanValue("missing", true, tag));
        }

        [Fact]
        public void MachineAndUserSettingsAreTypedAndSeparate()
        {
            string name = Uniq("s");
            Assert.True(CYNOTIASettings.SetDWORD(name, 1));
            // The second SetDWORD replaces the first value, and the table holds a single record
            // for the name.
            Assert.True(CYNOTIASettings.SetDWORD(name, 42));
            Assert.Equal(42u, CYNOTIASettings.GetDWORD(name, 7));
            Assert.Single(new GSettingsTable(false).LoadAllRecords(), r => r.Name == name);

            Assert.True(CYNOTIASettings.Delete(name));
            // Once the setting is deleted, the default 7 comes back.
            Assert.Equal(7u, CYNOTIASettings.GetDWORD(name, 7));

            // Sets the backup-set name that user settings are kept under; it must be set before
            // any user setting is used.
            CYNOTIAUserSettings.Initialize("Default Backup Set");
            Assert.True(CYNOTIAUserSettings.SetBoolean(name, true));
            Assert.True(CYNOTIAUserSettings.GetBoolean(name, false));
            Assert.True(CYNOTIAUserSettings.SetString(name + "s", "text"));
            Assert.Equal("text", CYNOTIAUserSettings.GetString(name + "s"));
            // Values written as user settings are not visible through the machine-wide
            // CYNOTIASettings.
            Assert.Null(CYNOTIASettings.GetString(name + "s"));
            Assert.False(CYNOTIASettings.GetBoolean(name, false));
        }

        [Fact]
        public void AValueOfAnotherTypeReadsAsTheDefault()
        {
            string name = Uniq("s");
            Assert.True(CYNOTIASettings.SetString(name, "true"));
            // A value stored as the string "true" is not read as a boolean: GetBoolean returns
            // whichever default it was given, and GetDWORD does too.
            Assert.True(CYNOTIASettings.GetBoolean(name, true));
            Assert.False(CYNOTIASettings.GetBoolean(name, false));
            Assert.Equal(3u, CYNOTIASettings.GetDWORD(name, 3));
            Assert.Equal("true", CYNOTIASettings.GetString(name));
        }

        [Fact]
        public void MigrationCopiesTableRecordsUnderTheirTagsButNotFCNames()
        {
            string name = Uniq("m");
            Assert.True(CYNOTIASettings.SetString(name, "v"));
            Assert.True(CYNOTIASettings.SetString("FC_" + name, "w"));
            // CachedCap is a fixed shared name, so its value is set to the unique name to
            // recognise this test's write after migration.
            Assert.True(CYNOTIASettings.SetString("CachedCap", name));

            // Copies machine settings into CSSettings under TagOutlookPlugin, skipping names that
            // start with "FC_".
            CYNOTIASettings.MigrateDBSettings();

            Assert.Equal("v", CSSettings.GetSingleSetting(name, CSSettings.TagOutlookPlugin));
            Assert.Null(CSSettings.GetSingleSetting("FC_" + name, CSSettings.TagOutlookPlugin));
            // A last-session name goes under the last-session tag.
            Assert.Equal(name, CSSettings.GetSingleSetting("CachedCap", CSSettings.TagLastSession));
            // Removes the shared CachedCap entry so other tests do not see it.
            CYNOTIASettings.Delete("CachedCap");
        }

        /// <summary>
        /// Records what the core hands to the platform's backup manager.
        /// </summary>
        public class BackupMgrRecorder : DispatchProxy
        {
            /// <summary>
            /// The last record passed to MigrateLegacySettings. It is static so the test can read
            /// it without holding the proxy, and each migration overwrites it.
            /// </summary>
            public static GSettingRecord Migrated;

            /// <summary>
            /// Handles every call on the proxied BackupMgrInterface. Only MigrateLegacySettings is
            /// recorded, and every call returns null.
            /// </summary>
            protected override object Invoke(MethodInfo Method, object[] Args)
            {
                if (Method.Name == nameof(BackupMgrInterface.MigrateLegacySettings))
                    Migrated = (GSettingRecord)Args[0];
                return null;
            }
        }

        [Fact]
        public void UserMigrationHandsTheBackupSourcesOnUnderTheSetName()
        {
            CYNOTIAUserSettings.Initialize("Default Backup Set");
            BackupMgrInterface saved = Env.BackupManager;
            // Replaces the core's backup manager with the recorder; the finally block restores the
            // saved one.
            Env.BackupManager = DispatchProxy.Create<BackupMgrInterface, BackupMgrRecorder>();
            try
            {
                Assert.True(CYNOTIAUserSettings.SetString("CloudBackupSources", "/home;/data"));
                CYNOTIAUserSettings.MigrateDBSettings("Default Backup Set");
                Assert.Equal(("Default Backup Set", "/home;/data"), (BackupMgrRecorder.Migrated.Name, BackupMgrRecorder.Migrated.Value));
                // Besides the hand-off, the sources are also copied into the user's CSSettings
                // under TagOutlookPlugin.
                Assert.Equal("/home;/data", CSSettings.GetSingleUserSetting("CloudBackupSources", CSSettings.TagOutlookPlugin));

                // A stored profile name wins over the name passed in.
                Assert.True(CYNOTIAUserSettings.SetString("CloudBackupProfileName", "Photos"));
                CYNOTIAUserSettings.MigrateDBSettings("Default Backup Set");
                Assert.Equal("Photos", BackupMgrRecorder.Migrated.Name);
            }
            finally
            {
                // Both user settings are deleted so the next migration in another test starts
                // without a stored profile name.
                CYNOTIAUserSettings.Delete("CloudBackupSources");
                CYNOTIAUserSettings.Delete("CloudBackupProfileName");
                Env.BackupManager = saved;
            }
        }
    }
}
