/*
 * Gives each setting value kind a fixed number, from unknown at 0 to filetime at 6.
 */
namespace PelleNex
{
    public enum GSettingType
    {
        CYNOTIA_SETTING_UNKNOWN = 0,
        CYNOTIA_SETTING_DWORD = 1,
        CYNOTIA_SETTING_STRING = 2,
        CYNOTIA_SETTING_DATE = 3,
        CYNOTIA_SETTING_BOOLEAN = 4,
        CYNOTIA_SETTING_INFO = 5,
        CYNOTIA_SETTING_FILETIME = 6
    }
}
