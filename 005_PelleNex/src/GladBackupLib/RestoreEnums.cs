namespace GladBackupLib
{
    /// <summary>
    /// Where restored files go. The pages spell some members in more than one way; each spelling
    /// is the same member.
    /// </summary>
    public enum RestoreLocationType
    {
        OriginalLocation = 0,
        Original = OriginalLocation,
        Downloads = 1,
        Download = Downloads,
        DownloadFolder = Downloads,
        DownloadToFolder = Downloads,
        Desktop = 2,
        DeskTop = Desktop,
        OtherLocation = 3,
        Other = OtherLocation,
        NewFolder = OtherLocation
    }

    /// <summary>
    /// What a restore does when the file is already there. RenameExist (RenameOld...) moves the
    /// existing file aside to "name (1).ext"; RenameRestore (RenameNew...) puts the restored file
    /// there instead. The core has nobody to ask, so AskToReplace keeps both as RenameRestore does.
    /// </summary>
    public enum RestoreExistFileOption
    {
        Overwrite = 0,
        RenameExist = 1,
        RenameOld = RenameExist,
        RenameOldFile = RenameExist,
        RenameExternal = RenameExist,
        RenameRestore = 2,
        RenameNew = RenameRestore,
        RenameNewFile = RenameRestore,
        RenameInternal = RenameRestore,
        Skip = 3,
        AskToReplace = 4
    }

    /// <summary>
    /// A restore task's stage; ClientShell's and DesktopAgent's names for a stage are one member.
    /// </summary>
    public enum RestoreTaskStaus
    {
        PendingProcess = 0,
        Idle = PendingProcess,
        StartProcess = 1,
        DiscoverFiles = StartProcess,
        StartProcessFailed = 2,
        ErrorDiscoverFiles = StartProcessFailed,
        Restoring = 3,
        RestoreFailed = 4,
        ErrorRestoreDone = RestoreFailed,
        Completed = 5,
        RestoreSuccess = Completed
    }
}
