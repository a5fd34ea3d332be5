/*
 * Enumerations for rule actions, for what a rule applies to, for the kinds of rule and for
 * document summary fields.
 */
namespace BusinessLayer.Common
{
    public enum ActionType
    {
        // Fields
        Exclusion,
        Inclusion
    }

    public enum AppliedToTypeForAppSetting
    {
        // Fields
        ValueContent,
        ValueName
    }

    /// <summary>
    /// Values 2 to 4 match the Desktop, QuickLaunch and Uninstall members of RegExpAppliedTo, so a
    /// cast between the two keeps the name. AppliedToTypeForAppSetting matches that enum's first
    /// two members at 0 and 1 in the same way.
    /// </summary>
    public enum AppliedToTypeForShotcuts
    {
        // Fields
        Desktop = 2,
        QuickLaunch = 3,
        Uninstall = 4
    }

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
        QuickLaunchWhiteList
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
