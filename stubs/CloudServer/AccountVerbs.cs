// Stand-in: the cloud server's account side - sign-in (password, saved token, ticket, web
// session, second factor with a code "e-mailed" into <data>/mail), branding, user settings,
// device policies, the device command channel and status poll, storages and backup sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using user;

namespace CloudServer
{
    public partial class CloudServer
    {
        class Pending
        {
            public string User;
            public string Code;
            public DateTime Expires;
        }

        /// <summary>Sign-ins waiting for their second factor, keyed by SecondAuthToken.</summary>
        readonly Dictionary<string, Pending> mPending = new Dictionary<string, Pending>();

        const string NS = "/namespace/n.svc/";

        void AddAccountVerbs()
        {
            AddVerb(NS + "xmlcloudlogin", "XMLCloudLogin", c =>
            {
                string pwd;
                if (c["username"] == null || !mPasswords.TryGetValue(c["username"], out pwd) || pwd != c["password"])
                    return new LoginResult { Reason = "Invalid user name or password" };
                string user = mPasswords.Keys.First(k => string.Equals(k, c["username"], StringComparison.OrdinalIgnoreCase));
                if (!mSecondFactor.Contains(user))
                    return SignIn(user, c);
                // The code is kept until it is sent with XASend2FCodeToEmail and typed back.
                string id = NewId();
                mPending[id] = new Pending { User = user, Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"), Expires = DateTime.UtcNow.AddMinutes(10) };
                return new LoginResult { Reason = "SECOND_AUTH_REQUIRED", SecondAuthToken = id, Context = id, UserName = user };
            }, true);

            AddVerb(NS + "xmltokenlogin", "XMLTokenLogin", c =>
            {
                string user;
                if (c["Token"] == null || !mState.Tokens.TryGetValue(c["Token"], out user))
                    return new LoginResult { Reason = "INVALID_TOKEN" };
                RegisterDevice(user, c);
                Save();
                return Signed(user, c["Token"]);
            }, true);

            AddVerb(NS + "xaloginwithticket", "XALoginWithTicket", c => GrantLogin(c["Ticket"], c), true);
            AddVerb(NS + "xmlclientweblogin", "XMLClientWebLoginEx", c => GrantLogin(c["WebSessionId"], c), true);
            // A one-time grant for the signed-in user, for the portal's LoginPage.aspx?t=.
            AddVerb(NS + "xagenerateonetimeticket", "XAGenerateOneTimeToken", c =>
            {
                string id = NewId();
                Directory.CreateDirectory(Path.Combine(DataFolder, "tickets"));
                File.WriteAllText(Path.Combine(DataFolder, "tickets", id), c.User);
                return new Result { Success = true, Context = id };
            });

            AddVerb(NS + "xasendcodetoemail", "XASend2FCodeToEmail", c =>
            {
                Pending p = PendingOf(c["SecondAuthToken"]);
                if (p == null)
                    return new Result { Reason = "INVALID_SECOND_AUTH_TOKEN" };
                Directory.CreateDirectory(Path.Combine(DataFolder, "mail"));
                File.WriteAllText(Path.Combine(DataFolder, "mail", p.User + ".txt"), p.Code);
                return new Result { Success = true };
            }, true);

            AddVerb(NS + "xmlsecondstepauth", "XMLSecondStepAuth", c =>
            {
                Pending p = PendingOf(c["Context"]);
                if (p == null)
                    return new LoginResult { Reason = "INVALID_SECOND_AUTH_TOKEN" };
                if (p.Code != (c["AuthCode"] ?? "").Trim())
                    return new LoginResult { Reason = "INVALID_AUTH_CODE" };
                mPending.Remove(c["Context"]);
                return SignIn(p.User, c);
            }, true);

            AddVerb(NS + "xmlgetbrandingsettings", "XMLGetBrandingSettings", c =>
            {
                string brid = string.IsNullOrEmpty(c["Brid"]) ? "default" : c["Brid"];
                if (brid.IndexOfAny(new[] { '/', '\\', '.' }) >= 0)
                    return new MetaResult { Reason = "NO_SUCH_BRANDING" };
                string file = Path.Combine(DataFolder, "branding", brid + ".txt");
                if (!File.Exists(file))
                    return new MetaResult { Reason = "NO_SUCH_BRANDING" };
                return new MetaResult
                {
                    Success = true,
                    MetaList = File.ReadAllLines(file).Where(l => l.Contains('='))
                        .Select(l => new NamedValue(l.Substring(0, l.IndexOf('=')), l.Substring(l.IndexOf('=') + 1))).ToList()
                };
            }, true);

            // User settings, kept per tag.
            AddVerb(NS + "xasetusersetting", "XASetUserSetting", c =>
            {
                if (string.IsNullOrEmpty(c["Name"]))
                    return new Result { Reason = "EMPTY_NAME" };
                DateTime t;
                if (!DateTime.TryParse(c["ChangeTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out t))
                    t = DateTime.UtcNow;
                Settings(mState.UserSettings, c.User + "|" + c["Tag"])[c["Name"]] = new NamedValue(c["Name"], c["Value"]) { LastAccessTime = t };
                Save();
                return new Result { Success = true };
            });
            AddVerb(NS + "xadeleteusersetting", "XADeleteUserSetting", c =>
            {
                if (!Settings(mState.UserSettings, c.User + "|" + c["Tag"]).Remove(c["Name"] ?? ""))
                    return new Result { Reason = "NO_SUCH_SETTING" };
                Save();
                return new Result { Success = true };
            });
            AddVerb(NS + "xagetusersettings", "XAGetUserSettings", c =>
                new MetaResult { Success = true, MetaList = Settings(mState.UserSettings, c.User + "|" + c["Tag"]).Values.ToList() });

            // Device policies, kept per device. Names are "name@type": 4 bool, 1 DWORD, 2 string;
            // a name without a type (most of the settings page's, e.g. StartUpScript) is kept as is.
            AddVerb(NS + "xasetdevicepolicysetting", "XASetDevicePolicySetting", c =>
            {
                string name = c["SettingName"] ?? "", value = c["SettingValue"] ?? "";
                string[] x = name.Split('@');
                bool b;
                uint u;
                if (x.Length > 2 || x[0].Length == 0 || (x.Length == 2 && !(x[1] == "2" || (x[1] == "4" && bool.TryParse(value, out b)) || (x[1] == "1" && uint.TryParse(value, out u)))))
                    return new Result { Reason = "INVALID_SETTING" };
                Settings(mState.Policies, c.User + "|" + c["HostId"])[name] = value;
                Save();
                return new Result { Success = true };
            });
            AddVerb(NS + "xagetdevicepolicysettings", "XAGetDevicePolicySettings", c =>
                new MetaResult { Success = true, MetaList = Settings(mState.Policies, c.User + "|" + c["HostId"]).Select(kv => new NamedValue(kv.Key, kv.Value)).ToList() });

            // Devices and their command channel.
            AddVerb(NS + "xagetowndevices", "XAGetOwnDevices", c =>
                new EnumDeviceResult
                {
                    Success = true,
                    DeviceList = mState.Devices.Values.Where(d => d.User == c.User).Select(d => new GladDBDeviceNode { InstanceId = d.InstanceId, HostName = d.HostName }).ToList()
                });
            AddVerb(NS + "xanoderequest", "XANodeRequest", c =>
            {
                Device d = Register(c.User, c["InstanceId"], c.Header("x-glad-hostname"));
                if (d == null)
                    return new NodeRequestResult { Reason = "NO_INSTANCE" };
                Save();
                string dir = DeviceFolder(c.User, d.InstanceId);
                return new NodeRequestResult
                {
                    Success = true,
                    Requests = Directory.GetFiles(dir, "*.cmd").OrderBy(f => f, StringComparer.Ordinal)
                        .Where(f => !File.Exists(Path.ChangeExtension(f, ".done")))
                        .Select(f => new NamedValue(Path.GetFileNameWithoutExtension(f), File.ReadAllText(f))).ToList()
                };
            });
            AddVerb(NS + "xanoderesponse", "XANodeResponse", c =>
            {
                string id = c["CmdId"] ?? "";
                if (string.IsNullOrEmpty(c["InstanceId"]) || id.IndexOfAny(new[] { '/', '\\', '.' }) >= 0)
                    return new Result { Reason = "NO_SUCH_COMMAND" };
                string cmd = Path.Combine(DeviceFolder(c.User, c["InstanceId"]), id + ".cmd");
                if (id.Length == 0 || !File.Exists(cmd))
                    return new Result { Reason = "NO_SUCH_COMMAND" };
                string text = string.IsNullOrEmpty(c["CmdResult"]) ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(c["CmdResult"]));
                File.WriteAllText(Path.ChangeExtension(cmd, ".done"), c["Success"] + "\n" + text);
                return new Result { Success = true };
            });
            AddVerb(NS + "xapollstatus", "XAPollSysStatus", c =>
            {
                Device d = Register(c.User, c.HostId, null);
                if (d != null && c.Header("x-glad-syncstatus") != null)
                {
                    d.SyncStatus = c.Header("x-glad-syncstatus");
                    Save();
                }
                long last, now;
                long.TryParse(c.Header("x-glad_lastchange"), out last);
                DateTime until = DateTime.UtcNow.AddSeconds(PollSeconds);
                // Monitor.Wait releases mLock while waiting; Changed pulses it.
                while ((now = ChangeId(c.User)) == last && until > DateTime.UtcNow)
                    Monitor.Wait(mLock, TimeSpan.FromMilliseconds(Math.Max(1, (until - DateTime.UtcNow).TotalMilliseconds)));
                return new SysPollResult { Success = true, ChangeId = now };
            });
            AddVerb(NS + "xagetdriveletterlist", "XAGetDriveLetterList", c =>
            {
                // The letters D..Z that none of the user's devices has as its MappedDriveName.
                HashSet<string> used = new HashSet<string>(mState.Policies.Where(p => p.Key.StartsWith(c.User + "|"))
                    .Select(p => { string v; return p.Value.TryGetValue("MappedDriveName@2", out v) ? v.ToUpperInvariant() : null; }));
                return new DriveLetterListResult { Success = true, DriveLetters = Enumerable.Range('D', 23).Select(l => ((char)l).ToString()).Where(l => !used.Contains(l)).ToList() };
            });

            // Storages (a local folder of one device synced with a cloud folder).
            AddVerb(NS + "xaaddstorage", "XAAddStorage", c =>
            {
                XElement x = XElement.Parse(c["Value"] ?? "<Storage/>");
                Storage s = new Storage { User = c.User, Name = c["Name"], HostId = (string)x.Element("HostId"), LocalFolder = (string)x.Element("LocalFolder"), CloudFolder = (string)x.Element("CloudFolder") };
                if (string.IsNullOrEmpty(s.Name) || string.IsNullOrEmpty(s.CloudFolder))
                    return new Result { Reason = "INVALID_STORAGE" };
                Directory.CreateDirectory(Local(c.User, s.CloudFolder));
                mState.Storages.RemoveAll(o => o.User == c.User && o.Name == s.Name && o.HostId == s.HostId);
                mState.Storages.Add(s);
                Changed(c.User);
                return new Result { Success = true };
            });
            AddVerb(NS + "xaremovestorage", "XARemoveStorage", c =>
            {
                if (mState.Storages.RemoveAll(o => o.User == c.User && o.Name == c["Name"] && o.HostId == c.HostId) == 0)
                    return new Result { Reason = "NO_SUCH_STORAGE" };
                Save();
                return new Result { Success = true };
            });
            AddVerb(NS + "xastopsync", "XAStopSyncLocalFolder", c =>
            {
                Storage s = mState.Storages.FirstOrDefault(o => o.User == c.User && o.Name == c["Name"] && o.HostId == c.HostId);
                if (s == null)
                    return new Result { Reason = "NO_SUCH_STORAGE" };
                s.Stopped = true;
                Save();
                return new Result { Success = true };
            });
            // A stopped folder stays attached, and listed, until it is removed.
            AddVerb(NS + "xagetattachedfolders", "XAGetAttachedFoldersforHost", c =>
                new AttachedFoldersResult
                {
                    Success = true,
                    Folders = mState.Storages.Where(o => o.User == c.User && o.HostId == c["HostId"])
                        .Select(o => new GladLinkedFolder { LocalFolder = o.LocalFolder, CloudFolder = o.CloudFolder }).ToList()
                });

            AddVerb(NS + "xacreatedevicebackupsession", "XACreateDeviceBackupSession", c =>
            {
                if (string.IsNullOrEmpty(c["InstanceId"]) || string.IsNullOrEmpty(c["SetId"]))
                    return new BackupSessionResult { Reason = "INVALID_SESSION" };
                return new BackupSessionResult { Success = true, SessionId = NewId() };
            });
        }

        /// <summary>Hands out a session token; the device named in x-glad-agent is registered.</summary>
        LoginResult SignIn(string User, Call c)
        {
            string token = NewId();
            mState.Tokens[token] = User;
            RegisterDevice(User, c);
            Save();
            return Signed(User, token);
        }

        static LoginResult Signed(string User, string Token)
        {
            Guid id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(User.ToLowerInvariant())));
            return new LoginResult { Success = true, SessionToken = Token, UserId = id.ToString(), UserName = User };
        }

        /// <summary>A ticket or web session id is a one-time grant: a file naming the user.</summary>
        LoginResult GrantLogin(string Grant, Call c)
        {
            string file = string.IsNullOrEmpty(Grant) || Grant.IndexOfAny(new[] { '/', '\\', '.' }) >= 0 ? null : Path.Combine(DataFolder, "tickets", Grant);
            if (file == null || !File.Exists(file))
                return new LoginResult { Reason = "INVALID_TICKET" };
            string user = File.ReadAllText(file).Trim();
            File.Delete(file);
            if (!mPasswords.ContainsKey(user))
                return new LoginResult { Reason = "INVALID_TICKET" };
            return SignIn(user, c);
        }

        Pending PendingOf(string Id)
        {
            Pending p;
            if (Id == null || !mPending.TryGetValue(Id, out p))
                return null;
            if (p.Expires < DateTime.UtcNow)
            {
                mPending.Remove(Id);
                return null;
            }
            return p;
        }

        /// <summary>x-glad-agent is "kind;host;bits;version;InstanceId".</summary>
        void RegisterDevice(string User, Call c)
        {
            string[] agent = (c.Header("x-glad-agent") ?? "").Split(';');
            if (agent.Length >= 5)
                Register(User, agent[4], agent[1]);
        }

        Device Register(string User, string InstanceId, string HostName)
        {
            if (string.IsNullOrEmpty(InstanceId))
                return null;
            Device d;
            if (!mState.Devices.TryGetValue(User + "|" + InstanceId, out d))
                mState.Devices[User + "|" + InstanceId] = d = new Device { User = User, InstanceId = InstanceId };
            if (!string.IsNullOrEmpty(HostName))
                d.HostName = HostName;
            return d;
        }

        string DeviceFolder(string User, string InstanceId)
        {
            if (InstanceId.IndexOfAny(new[] { '/', '\\', '.' }) >= 0)
                throw new ArgumentException("NO_INSTANCE");
            string dir = Path.Combine(DataFolder, User, "devices", InstanceId);
            Directory.CreateDirectory(dir);
            return dir;
        }

        long ChangeId(string User)
        {
            long n;
            mState.Changes.TryGetValue(User, out n);
            return n;
        }

        static Dictionary<string, T> Settings<T>(Dictionary<string, Dictionary<string, T>> All, string Key)
        {
            Dictionary<string, T> d;
            if (!All.TryGetValue(Key, out d))
                All[Key] = d = new Dictionary<string, T>();
            return d;
        }
    }
}
