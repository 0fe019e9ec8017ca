#pragma warning disable 1591
namespace PelleNex
{
    public class CommonDefs
    {
        /// <summary>
        /// The classic Windows path length limit in characters, counting the terminating null.
        /// </summary>
        public const int MAX_PATH = 260;
        public const int CYNOTIA_LIC_NONE = 0x00000000; // not a valid license
        /// <summary>
        /// From here each license value is one bit, 0x1 through 0x4000 in sequence (fifteen flags),
        /// so several combine by OR. For example, HAS_ACCOUNT | VERIFIED is 0x3, and a flag is
        /// present when value &amp; flag is nonzero. NONE, being 0, can only be checked by
        /// equality.
        /// </summary>
        public const int CYNOTIA_LIC_HAS_ACCOUNT = 0x00000001;
        public const int CYNOTIA_LIC_VERIFIED = 0x00000002;
        public const int CYNOTIA_LIC_SNAPSHOT_BACKUP = 0x00000004;
        public const int CYNOTIA_LIC_MOUNTSP = 0x00000008;
        public const int CYNOTIA_LIC_HASSTORAGE = 0x00000010;
        public const int CYNOTIA_LIC_ADMIN = 0x00000020;
        public const int CYNOTIA_LIC_TRIAL = 0x00000040;
        public const int CYNOTIA_LIC_DISABLEQUOTA = 0x00000080;
        public const int CYNOTIA_LIC_DISABLECACHE_FLAG = 0x00000100;
        public const int CYNOTIA_LIC_GUEST = 0x00000200;
        public const int CYNOTIA_LIC_KEEP_CMD_CHANNEL = 0x00000400;
        public const int CYNOTIA_LIC_SET_LAST_MODIFIED = 0x00000800; // local time to last modified
        public const int CYNOTIA_LIC_FORCEVERSIONED_FLAG = 0x00001000;
        public const int CYNOTIA_LIC_SETFOLDER_LAST_MODIFIED = 0x00002000; // apply same to folder
        public const int CYNOTIA_LIC_NO_OFFLINE_FLAG = 0x00004000; // don't show no offline folder
        

        /// <summary>
        /// WM_COPYDATA and WM_COMMAND carry the standard Win32 message numbers. The next two lie
        /// above WM_USER (0x0400), the range Windows leaves for application-defined messages.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;
        public const int WM_COMMAND = 0x0111;
        public const int WM_SHELLCTRL = 0x0433;
        public const int WM_TASK_TRACKER = 0x423;

        /// <summary>
        /// Command codes run 0 through 26 without gaps, then jump to 100, 101 and 1011, so every
        /// value is distinct.
        /// </summary>
        public const int CMD_SHARE_FILE = 0;
        public const int CMD_SHARE_FOLDER = 1;
        public const int CMD_ATTACH_LOCAL = 2;
        public const int CMD_DEATCH_LOCAL = 3;
        public const int CMD_FILE_ATTR = 4;
        public const int CMD_SHOW_NOTIFCATION = 5;
        public const int CMD_SHOW_NOTIFCATION1 = 6;
        public const int CMD_DRAG_ATTACH = 7; 
        public const int CMD_ENABLE_OFFLINE = 8;
        public const int CMD_DISABLE_OFFLINE = 9;
        public const int CMD_CHECK_OUT = 10;
        public const int CMD_GET_CHECKOUT = 11;
        public const int CMD_CHECK_IN = 12;
        public const int CMD_FOLDER_ATTACHED = 13;
        public const int CMD_DEATCH = 14;
        public const int CMD_SHARE_LOCAL_FOLDER = 15;
        public const int CMD_SHARE_LOCAL_FILE = 16;
        public const int CMD_FILE_STATUS = 17;
        public const int CMD_FORCE_REFRESH = 18;
        public const int CMD_FORCE_SYNC_FILE = 19;
        public const int CMD_FILE_VERSION = 20;
        public const int CMD_SYNC_OFFLINE_FOLDER = 21;
        public const int CMD_PUBLIC_LINK = 22;
        public const int CMD_WEB_FOLDER = 23;
        public const int CMD_REQUEST_FILE = 24;
        public const int CMD_MARK_DOWNLOAD = 25;
        public const int CMD_WEB_FILE = 26;
        public const int CMD_OPEN_FOLDER = 1011;
        public const int CMD_MSG_BOX = 100;
        public const int CMD_TASK_TRACKER = 101; // open task tracker window

        /// <summary>
        /// Dialog, menu and command ids with unrelated values, kept apart from the command codes
        /// above; none of the numbers coincide with them.
        /// </summary>
        public const int IDD_FORCE_EXIT = 935;
        public const int IDD_EXIT = 105;
        public const int IDD_FORCE_SIGNOUT = 980;
        public const int IDM_DUMP_FILEHANDLE = 312;
        public const int IDM_DUMP_LOCKS = 313;
        public const int IDD_USER_DELETED = 978;
        public const int ID_LAUNCH_VDM = 131;
        public const int ID_SYSTRAY_STATUS_CHANGE = 999;

        // Brading Resource
        public const int IDBR_PRODUCT_NAME = 102;
        /// <summary>
        /// Together with IDBR_PRODUCT_NAME at 102, the branding ids ascend through 224 and then
        /// jump to 813.
        /// </summary>
        public const int IDBR_ICON_PRODUCT = 119;
        public const int IDBR_COMPANY_URL = 121;
        public const int IDBR_SUPPORT_URL = 122;
        public const int IDBR_COPY_RIGHT = 123;
        public const int IDBR_CLOUD_NAME = 197;
        public const int IDBR_HIDE_SIGNUP = 205;
        public const int IDBR_DRIVE_ICON = 213;
        public const int IDBR_APP_ICON_FILE = 214;

        public const int IDBR_SSO_NAME = 219;
        public const int IDBR_SSO_LINK = 220;
        public const int IDBR_APP_ICON_LINK = 221;
        public const int IDBR_MAIN_COLOR = 222;
        public const int IDBR_DRIVE_ICON_LINK = 223;
        public const int IDBR_SSO_DEFAULT_BROWSER = 224;

        public const int IDBR_DRIVE_ICON_DATA = 813;

        // Service Informations
        public const uint CYNOTIA_COUNTER_BUFFER = 0;
        /// <summary>
        /// Service counter indexes are uint and start at 0, while the license bits and message
        /// codes above are int.
        /// </summary>
        public const uint CYNOTIA_COUNTER_LINK = 1;
        public const uint CYNOTIA_COUNTER_CHANNEL = 2;
        public const uint CYNOTIA_COUNTER_SOCKET = 3;
        public const uint CYNOTIA_COUNTER_HTTP_PROXY_CLIENT = 4;
        public const uint CYNOTIA_COUNTER_HTTP_PROXY_SERVER = 5;
        public const uint CYNOTIA_COUNTER_NAMEVALUE_PAIR = 6;
        public const uint CYNOTIA_COUNTER_RESPONSE_HDR = 7;
        public const uint CYNOTIA_COUNTER_SELF_GROWBUFFER = 8;
        public const uint CYNOTIA_COUNTER_HTTP_REQUEST = 9;
        public const uint CYNOTIA_COUNTER_HTTPCONTEXT = 10;
        public const uint CYNOTIA_COUNTER_MINIWEBSERVERHANDLER = 11;
        public const uint CYNOTIA_COUNTER_WEBDAVMODULE = 12;
        public const uint CYNOTIA_COUNTER_WEBDAVMODULE_CHANNELHANDLER = 13;
        public const uint CYNOTIA_COUNTER_WEBDAVSP_PUTHANDLER = 14;
        public const uint CYNOTIA_COUNTER_WEBDAVSP_CHANNELHANDLER = 15;
        public const uint CYNOTIA_COUNTER_HTTP_CONN_OBJ = 16;
        public const uint CYNOTIA_COUNTER_HTTP_DOC_HANDLER = 17;
        public const uint CYNOTIA_COUNTER_HTTP_PICASA_HANDLER = 18;
        public const uint CYNOTIA_COUNTER_WEBDAV_SESSION_CTXT = 19;
        public const uint CYNOTIA_COUNTER_WEBDAV_SESSION = 20;
        public const uint CYNOTIA_COUNTER_MINI_WEBSVR_IP = 21;
        public const uint CYNOTIA_COUNTER_DEPLOY_TYPE = 22;
        public const uint CYNOTIA_COUNTER_WEBDRV = 23;
        public const uint CYNOTIA_COUNTER_MINI_WEBSVR_PORT = 24;
        public const uint CYNOTIA_COUNTER_SIDEPANEL_WND = 25;
        public const uint CYNOTIA_COUNTER_RUNNINGTASK = 26;
        public const uint CYNOTIA_COUNTER_SCHEDULETASK = 27;
        public const uint CYNOTIA_COUNTER_TASKMANHWND = 28;
        public const uint CYNOTIA_COUNTER_ONDEMAND_DOWNLAOD = 29;
        public const uint CYNOTIA_COUNTER_SVC_IP = 30;
        public const uint CYNOTIA_COUNTER_SVC_PORT = 31;
        public const uint CYNOTIA_COUNTER_SVC_INBOUND = 32;
        public const uint CYNOTIA_COUNTER_SVC_OUTBOUND = 33;
        public const uint CYNOTIA_COUNTER_ACTIVE = 34;
        public const uint CYNOTIA_COUNTER_MAX_CONN = 35;
        /// <summary>
        /// Numbering resumes at 37 after CYNOTIA_COUNTER_MAX_CONN (35), so index 36 is not assigned
        /// in this list.
        /// </summary>
        public const uint CYNOTIA_COUNTER_SINGLE_STORAGE = 37;
        public const uint CYNOTIA_COUNTER_MEZEO_STORAGE = 38;
        public const uint CYNOTIA_COUNTER_SIMU_READDIRCHANGE = 39;

        // Global Performance Counters
        public const uint CYNOTIA_RELAY_CONNECTED = 40;
        /// <summary>
        /// Together with the value 40 just above, the global counters run 40 through 90 without
        /// gaps, continuing past the service counters so the two groups never share an index.
        /// </summary>
        public const uint CYNOTIA_SYNC_RUNNING = 41;
        public const uint CYNOTIA_SYS_LICCAP = 42;
        public const uint CYNOTIA_SYS_INTRIAL = 43;
        public const uint CYNOTIA_SYS_SHOWBAR = 44;
        public const uint CYNOTIA_CHANGE_VER = 45;
        public const uint CYNOTIA_DOMAIN_CHANGE_VER = 46;
        public const uint CYNOTIA_MOUNTING = 47;
        public const uint CYNOTIA_STARTVERSION = 48;

        public const uint CYNOTIA_USER_VDIR_COUNT = 49;
        public const uint CYNOTIA_FIRST_TIME_COUNT = 50;
        public const uint CYNOTIA_EDITION_COUNT = 51;
        public const uint CYNOTIA_ENABLE_LOCKING = 52;
        public const uint CYNOTIA_OFFLINE_MODE = 53;
        public const uint CYNOTIA_IDLE_MODE = 54;
        public const uint CYNOTIA_LOGIN_STATUS = 55;
        public const uint CYNOTIA_FILESYS_ACTION_TICK = 56;
        public const uint CYNOTIA_SCANFILE_TASK = 57;
        public const uint CYNOTIA_DISABLE_ATTACH = 58;
        public const uint CYNOTIA_FORCE_LOCK = 59;
        public const uint CYNOTIA_NO_NETWORK_FLAG = 60;
        public const uint CYNOTIA_PIC_PREVIEW_FLAG = 61;
        public const uint CYNOTIA_NO_DD_FLAG = 62;
        public const uint CYNOTIA_DELAY_SYNC = 63;
        public const uint CYNOTIA_NO_HOMEDIR_FLAG = 64;
        public const uint CYNOTIA_OFFLINE_ALL_FLAG = 65;
        public const uint CYNOTIA_NO_UDD_FLAG = 66;
        public const uint CYNOTIA_SYSTEM_READY = 67;
        public const uint CYNOTIA_SLOW_NETWORKMODE_FALG = 68;
        public const uint CYNOTIA_ALLOW_0_BYTE_FILE_FLAG = 69;
        public const uint CYNOTIA_FORCE_OFFLINE_FLAG = 70;
        public const uint CYNOTIA_TERM_MODE_FLAG = 71;

        // constants for sync status
        public const uint CYNOTIA_SYNC_STATUS = 72;
        public const uint CYNOTIA_FILESYS_LASTEVENT = 73;
        // to trace the last context menu action
        public const uint CYNOTIA_LAST_CONTEXT_MENU = 74;
        public const uint CYNOTIA_DELAY_UNLOCK = 75;
        public const uint CYNOTIA_ALLOW_NO_EXT = 76;
        public const uint CYNOTIA_HIDE_OFFLINE = 77;
        public const uint CYNOTIA_NO_CHECKOUT = 78;

        public const uint CYNOTIA_NO_CAD = 79;
        public const uint CYNOTIA_AUTO_READONLY = 80;
        public const uint CYNOTIA_INCLUDE_DOT_FLAG = 81; // if file start with "." included in search result
        public const uint CYNOTIA_ALLOWHIDDEN_FILE_FLAG = 82;
        public const uint CYNOTIA_SHUTTING_DOWN_FLAG = 83;
        public const uint CYNOTIA_USE_CLIENT_SHELL = 84;
        public const uint CYNOTIA_CACHE_SIZE_HI = 85;
        public const uint CYNOTIA_CACHE_SIZE_LOW = 86;
        public const uint CYNOTIA_BW_OUTBOUND = 87;
        public const uint CYNOTIA_BW_INBOUND = 88;
        public const uint CYNOTIA_SYNC_FLAG = 89;
        public const uint CYNOTIA_IS_WCSHELL = 90;

        /// <summary>
        /// Backup tag strings, all distinct and in the same lowercase_underscore style as
        /// CSSettings.TagLastSession and TagMsgBox.
        /// </summary>
        public const string TagCloudBackupSets = "cloud_backup_sets";
        public const string TagCurrentBackupInfo = "current_backup_info";
        public const string TagtBackupSetScheduleSettings = "backup_schedule_settings";
        public const string TagBackupSetInfo = "backup_set_info";
        public const string TagBackupSetTargetFolders = "backup_set_targets";
        public const string TagBackupSetTaskRun = "backup_task_run";
        public const string TagBackupSetLastTaskRun = "backup_task_run_last";
        public const string TagBackupSetCurrentTaskRun = "backup_task_run_current";

        /// <summary>
        /// Unlike the tags above, this is a spaced, capitalized name.
        /// </summary>
        public const string LeagcyBackupSetName = "Default Backup Set";
    }
}
#pragma warning restore 1591
