/*
 * Shared shell types: the handler that pages implement to receive forwarded client commands, the
 * command-line verb that selects what the process does, and DPI kinds.
 */
using System.Windows;
using PelleNex;
using GladWinCoreLib;

namespace ClientShell
{
    public interface ShellCmdHandlerInterface
    {
        void OnCmd(int Cmd, string Para);
        void OnStartCmdPump();
    }

    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting one shifts every
    /// later value.
    /// </summary>
    public enum ClientShellMainCmd
    {
         login,
         share_file,
         share_folder,
         ticketed_link,
         manage_version,
         file_link,
         folder_link,
         management_console,
         request_file,
         search,
         open_webfolder,
         systray,
         web_link,
         getconfirm,
         attachfolder,
         init_load,
         drag_attach,
         unknow,
         twostep_config,
         open_with_web,
         dbmgr,
         runasclient,
         reset_profile,
         runaschild,
         force_exit,
         force_logout,
         dump_handle,
         dump_lock
    }

    public enum DpiType
    {
        Effective = 0,
        Angular = 1,
        Raw = 2
    }
}
