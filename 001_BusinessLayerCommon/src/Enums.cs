namespace BusinessLayer.Common
{
    public enum ActionType
    {
        // Fields
        Exclusion,
        Inclusion,
        Exclude = Exclusion,
        Include = Inclusion,
        // The include/exclude forms: Yes/No is an item's incl flag, Move excludes and Copy includes.
        No = Exclusion,
        Yes = Inclusion,
        Move = Exclusion,
        Copy = Inclusion,
        // The exclusion item editors.
        EXCLUDE = Exclusion,
        INCLUDE = Inclusion
    }

    public enum AppliedToTypeForAppSetting
    {
        // Fields
        ValueContent,
        ValueName,
        Name = ValueName,
        SectionKey = ValueName,
        SectionValue = ValueContent
    }

    /// <summary>
    /// Explicit values start at 2, so the default value 0 is not a named member.
    /// </summary>
    public enum AppliedToTypeForShotcuts
    {
        // Fields
        Desktop = 2,
        QuickLaunch = 3,
        Uninstall = 4,
        DesktopShortcuts = Desktop,
        QuickLaunchShortcuts = QuickLaunch,
        QuickLounch = QuickLaunch,
        UninstallShortcut = Uninstall
    }

    /// <summary>
    /// The numbers match AppliedToTypeForAppSetting for 0 and 1 and AppliedToTypeForShotcuts for 2
    /// to 4, so a cast between them keeps the name. Reordering members breaks this.
    /// </summary>
    public enum RegExpAppliedTo
    {
        // Fields
        ValueContent,
        ValueName,
        Desktop,
        QuickLaunch,
        Uninstall
    }

    public enum RegExpType
    {
        // Fields
        AppSetting,
        FileExtension,
        Shortcuts,
        IniFiles,
        AppendedFiles,
        // The kinds of a profile's shortcut rules (ProfileSettingsWrapper).
        DirBlackList,
        StartMenuBlackList,
        StartMenuWhiteList,
        DesktopWhiteList,
        QuickLaunchWhiteList,
        // Other names the settings windows use for the five lists.
        AppSettings = AppSetting,
        APP_SETTING = AppSetting,
        FileList = AppSetting,
        FileTypes = FileExtension,
        Shortcut = Shortcuts,
        ShortCut = Shortcuts,
        IniFile = IniFiles,
        INI_FILE = IniFiles,
        IniFileList = IniFiles,
        AppendedFile = AppendedFiles,
        AppendFile = AppendedFiles,
        APPENDED_FILE = AppendedFiles,
        AppendedIniFileList = AppendedFiles
    }
    public enum SummaryId
    {
        Author,
        Comments,
        Keywords,
        Subject,
        Title
    }
}
