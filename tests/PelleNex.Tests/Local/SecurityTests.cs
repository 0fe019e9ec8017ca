/*
 * Checks the encrypted login-token store. Tokens are saved through CYNOTIASecurity, then read back
 * both through its accessor and through a fresh CYNOTIASecurityDB over the same file. The raw file
 * is also read directly, to show that the token is not stored as readable text and that an
 * unreadable file is thrown away on load.
 */
using System.IO;
using System.Text;
using PelleNex;
using Xunit;
using static PelleNex.Tests.CoreBinding;

namespace PelleNex.Tests.Local
{
    /// <summary>
    /// The login token kept encrypted in ProfilePathRoot/LocalDB.safe. All tests share that
    /// one file, so they stay in this class.
    /// </summary>
    public class SecurityTests
    {
        /// <summary>
        /// Full path of the encrypted store, built from the profile root that the core uses.
        /// </summary>
        readonly string mFile;

        public SecurityTests()
        {
            mFile = Path.Combine(Env.ProfilePathRoot, "LocalDB.safe");
        }

        /// <summary>
        /// Decodes the login item from a newly loaded CYNOTIASecurityDB rather than through
        /// GetSavedLoginToken. Returns null once the item is gone.
        /// </summary>
        static SavedTokenInfo ReadFromDisk()
        {
            return SavedTokenInfo.GetTokenInfoFromClientDBItem(new CYNOTIASecurityDB().GetDBItem(CYNOTIASecurity.GUISHELL_LOGININTOKEN_INFO));
        }

        [Fact]
        public void LoginTokenIsSavedEncryptedReadBackAndDeleted()
        {
            string token = Uniq("tok");
            CYNOTIASecurity.SaveLoginToken("https://127.0.0.1:8443", "alice", token);

            SavedTokenInfo ti = CYNOTIASecurity.GetSavedLoginToken();
            Assert.Equal(("https://127.0.0.1:8443", "alice", token), (ti.AccessPoint, ti.UserName, ti.Token));

            byte[] raw = File.ReadAllBytes(mFile);
            // The raw bytes decoded as UTF-16 must not contain the token, so it is not written as
            // plain text in that encoding.
            Assert.DoesNotContain(token, Encoding.Unicode.GetString(raw));
            Assert.Equal(token, ReadFromDisk().Token);

            CYNOTIASecurity.DeleteLoginToken();
            Assert.Null(CYNOTIASecurity.GetSavedLoginToken());
            Assert.Null(ReadFromDisk());
        }

        [Fact]
        public void ProxyTokenIsStoredBesideTheLoginToken()
        {
            CYNOTIASecurity.SaveLoginToken("ap", "bob", "t1");
            CYNOTIASecurity.SaveAppProxyToken("proxy-\u00e9");
            // Saving the login token a second time must leave the proxy item in place. The proxy
            // token is stored as UTF-8 bytes, which the non-ASCII character checks.
            CYNOTIASecurity.SaveLoginToken("ap", "bob", "t2");

            CYNOTIASecurityDB db = new CYNOTIASecurityDB();
            Assert.Equal("proxy-\u00e9", Encoding.UTF8.GetString(db.GetDBItem(CYNOTIASecurity.GUISHELL_APPPROXY_TOKEN).ItemData));
            Assert.Equal("t2", SavedTokenInfo.GetTokenInfoFromClientDBItem(db.GetDBItem(CYNOTIASecurity.GUISHELL_LOGININTOKEN_INFO)).Token);
        }

        [Fact]
        public void AnUnreadableFileIsDroppedAndTheStoreStartsEmpty()
        {
            CYNOTIASecurity.SaveLoginToken("ap", "carol", "t");
            // Replaces the store with 21 zero bytes that cannot be read back. Load still returns
            // true, deletes the file and starts with no items.
            File.WriteAllBytes(mFile, new byte[21]);

            CYNOTIASecurityDB db = new CYNOTIASecurityDB();
            Assert.True(db.Load());
            Assert.False(File.Exists(mFile));
            Assert.Null(db.GetDBItem(CYNOTIASecurity.GUISHELL_LOGININTOKEN_INFO));
        }
    }
}
