namespace BusinessLayer.Tables.Core.Directory
{
    /// <summary>
    /// The system folder properties of Windows Installer. Directories with these names belong to
    /// the system and are never scheduled for removal.
    /// </summary>
    public enum SystemFolders
    {
        AdminToolsFolder,
        AppDataFolder,
        CommonAppDataFolder,
        CommonFiles64Folder,
        CommonFilesFolder,
        DesktopFolder,
        FavoritesFolder,
        FontsFolder,
        LocalAppDataFolder,
        MyPicturesFolder,
        NetHoodFolder,
        PersonalFolder,
        PrintHoodFolder,
        ProgramFiles64Folder,
        ProgramFilesFolder,
        ProgramMenuFolder,
        RecentFolder,
        SendToFolder,
        StartMenuFolder,
        StartupFolder,
        System16Folder,
        System64Folder,
        SystemFolder,
        TempFolder,
        TemplateFolder,
        WindowsFolder,
        WindowsVolume
    }
}
