/*
 * Gives each area's string ids their own static class of constants, each starting in its own
 * hundred: 1001, 1101, 1201, 1302 and 1401.
 */
namespace ClientShell
{
    // The ids of the UI strings the confirmation, drag-attach and browser-download pages look
    // up (second argument of BrandingMgrWin.GetUIString). They follow the numbered ids (1-727).

    public static class IDS_UNIFIED
    {
        /// <summary>
        /// These are const, so their values are compiled into the code that reads them, and
        /// changing one means rebuilding that code too.
        /// </summary>
        public const int IDS_DEFAULT_UNIFIED__OK = 1001;
        public const int IDS_DEFAULT_UNIFIED__Cancel = 1002;
        public const int IDS_UNIFIED_DRAG_DIRECTORY_TITLE = 1003;
    }

    public static class IDS_WEB
    {
        public const int IDS_WEB_DOCUMENT__SAVE_AS_NEW_FILE = 1101;
        public const int IDS_WEB_DOCUMENT__OVERWRITE = 1102;
        public const int IDS_WEB_DOCUMENT__DISCARD = 1103;
        public const int IDS_WEB_DOCUMENT__UNIFIED_DO_NOT_SHOW_IT = 1104;
        public const int IDS_WEB_DOCUMENT__UNIFIED_YES = 1105;
        public const int IDS_WEB_DOCUMENT__UNIFIED_NO = 1106;
        public const int IDS_WEB_DOCUMENT__UNIFIED_SAVE_AS_NEW_FILE = 1107;
    }

    public static class IDS_DOCUMENT
    {
        public const int IDS_DOCUMENT_CONLICT__CONFLICT_TITLE = 1201;
        public const int IDS_DOCUMENT_CONLICT__FILE_CHANGES = 1202;
        public const int IDS_DOCUMENT_CONLICT__PLEASE_CHOOSE = 1203;
        public const int IDS_DOCUMENT_CONLICT__DISCARD_HELP = 1204;
    }

    public static class IDS_PRODUCT
    {
        /// <summary>
        /// The ids in this class start at 1302; no constant here uses 1301.
        /// </summary>
        public const int IDS_PRODUCT_DEFAULT__DOWNLOAD_CHROME_TITLE1 = 1302;
        public const int IDS_PRODUCT_DEFAULT__DOWNLOAD_CHROME_TITLE2 = 1303;
    }

    public static class IDS_REGION_DEFAULT
    {
        public const int IDD_DLG_TENANT_ATTACH_ONCE_TITLE = 1401;
        public const int IDD_DLG_TENANT_ATTACH_ONCE_ATTACH = 1402;
        public const int IDD_DLG_TENANT_ATTACH_ONCE_HELP = 1403;
        public const int IDD_DLG_TENANT_ATTACH_HELP = 1404;
    }
}
