/*
 * Fixes the numeric codes shared by the client and its shell: client commands numbered from 1001,
 * shell commands from 2001, client states and command results. Aliases reuse existing values
 * rather than adding codes, so an alias and its base name compare equal, and a switch statement
 * cannot list both as cases.
 */
using user;

namespace PelleNex
{
    /// <summary>
    /// Values run consecutively from check_username at 1001 to hide_root_drive at 1026.
    /// </summary>
    public enum ClientCmd
    {
        check_username = 1001,
        check_ap = 1002,
        check_pwd = 1003,
        check_autologin = 1004,
        login = 1005,
        cancel_login = 1006,
        set_window_handle = 1007,
        input_resp = 1008,
        web_login = 1009,
        open_file = 1010,
        open_folder = 1011,
        get_recent = 1012,
        toggle_pausesync = 1013,
        toggle_trace = 1014,
        force_sync = 1015,
        purge_cache = 1016,
        confirm_resp = 1017,
        get_sync_status = 1018,
        pause_sync_task = 1019,
        resume_sync_task = 1020,
        retry_sync_taks = 1021,
        delete_subtask = 1022,
        attach_folder = 1023,
        set_proxy = 1024,
        drag_attach_resp = 1025,
        hide_root_drive = 1026,

        // The names the ClientShell pages use for the same commands.
        SetUserName = check_username,
        SetAccessPoint = check_ap,
        SetPassword = check_pwd,
        SetPersist = check_autologin,
        StartingCmd = login,
        SetUserInput = input_resp,
        CmdDoWebLogin = web_login,
        CMD_TOGGLE_FORCE_OFFLINE = toggle_pausesync,
        CMD_ENABLE_TRACE = toggle_trace,
        CMD_FORCE_SYNC = force_sync,
        CMD_RETRY_SYNC = retry_sync_taks,
        ResyncFailedTask = retry_sync_taks,
        CMD_DELETE_SUBTASK = delete_subtask,
        DeleteFailedSubTask = delete_subtask,
        CLIENT_CMD_MSGDLG_RIGHT_BUTTON_CLICK = confirm_resp,
        CLIENT_CMD_DLG_DRAG_ATTACH_LOCAL_FOLDER_EX_IPC = drag_attach_resp,
        /// <summary>
        /// retry_sync_taks, 1021, carries three aliases: CMD_RETRY_SYNC, ResyncFailedTask and
        /// BACKAGAIN; ToString on 1021 may return any of these names.
        /// </summary>
        BACKAGAIN = retry_sync_taks,
    }
    /// <summary>
    /// No explicit values, so unnknown is 0 and not_running is 11; inserting a member in the middle
    /// renumbers every later one.
    /// </summary>
    public enum ClientState
    {
        unnknown,
        init_sys,
        login,
        login_success,
        login_failed,
        offline,
        system_online,
        native_login,
        two_factor_login,
        web_login,
        two_factor_config,
        not_running,

        // The names the ClientShell code uses for "signed in, the shell runs" (004 and 002).
        Login = login_success,
        /// <summary>
        /// Login and Started both equal login_success, value 3.
        /// </summary>
        Started = login_success,
    }

    /// <summary>
    /// success through no_dest take 0 to 3, then excep jumps to 100 and unknown follows at 101.
    /// </summary>
    public enum ClientCmdResult
    {
        success,
        failed,
        exit_now,
        no_dest,
        excep = 100,
        unknown = 101,

        Success = success,
        SessionClosed = exit_now,
    }

    public enum ClientShellCmd
    {
        login_done = 2001,
        login_failed = 2002,
        msg_title = 2003,
        msg_body = 2004,
        get_input = 2005,
        execute = 2007,
        recent_resp = 2008,
        sys_status = 2009,
        sync_status = 2010,
        /// <summary>
        /// 2006 is skipped between get_input and execute, and the page show and hide codes start a
        /// separate range at 3000.
        /// </summary>
        local_page_show = 3000,
        local_page_hide = 3001,

        // The names the web login page uses.
        CmdClose = login_done,
        CmdShowError = login_failed,
        CmdSetMsgTitle = msg_title,
        CmdSetMsgBody = msg_body,
    }
}
