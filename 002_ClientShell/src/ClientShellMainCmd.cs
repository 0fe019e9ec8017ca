/*
 * Commands the shell can be started with, from sharing and link actions to forced exit and handle
 * dumps. No explicit values are given, so login is 0 and each later member is one more; inserting
 * a member renumbers every member after it.
 */
using System.Linq;

namespace ClientShell
{
    //used for expressing the client shell url goal
    public enum ClientShellMainCmd
    {
        login, //not really used
        share_file,//share a file via the cloud
        share_folder,
        ticketed_link,
        manage_version,
        file_link,
        folder_link,
        management_console,
        request_file, //this actually request user for files
        search,
        open_webfolder,//launch webfolder
        systray,//default mode, just create systray
        web_link,//the launcher needs authentication, so launch it from the website
        getconfirm,//get to know whether the command has been sent out
        attachfolder,//attach a folder via remote folder
        init_load,
        drag_attach,
        unknow,
        twostep_config, //Configuring two step
        open_with_web, //open file with website
        dbmgr, //file, in memory, sql server, mysql, oracle db manager
        runasclient,
        reset_profile,
        runaschild,
        //force exit
        force_exit,
        force_logout,
        dump_handle,
        dump_lock
    }
}
