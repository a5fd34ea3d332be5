using System;

namespace MSILayer
{
    /// <summary>
    /// Root column of the Registry and RemoveRegistry tables.
    /// </summary>
    public enum RegistryRoots
    {
        /// <summary>HKCU for a per-user installation, HKLM for a per-machine one.</summary>
        UserRoot = -1,
        HKCR = 0,
        HKCU = 1,
        HKLM = 2,
        HKU = 3,
        /// <summary>Not a root that a table can hold.</summary>
        Undefined = -2
    }

    /// <summary>
    /// Attributes column of the Component table.
    /// </summary>
    [Flags]
    public enum ComponentAttributes : short
    {
        ComponentLocalOnly = 0,
        RegistryKeyPath = 4,
        Permanent = 16,
        /// <summary>The key path is an ODBC data source, so no file is the key.</summary>
        ODBCDataSource = 32,
        Transitive = 64,
        NeverOverwrite = 128,
        Win64 = 256,
        Shared = 2048,
        /// <summary>Not a Windows Installer attribute: no caller sets it, callers only compare with it.</summary>
        AddToAllUsersProfile = 4096
    }

    /// <summary>
    /// Attributes column of the File table.
    /// </summary>
    [Flags]
    public enum FileAttributes
    {
        Empty = 0,
        msidbFileAttributesReadOnly = 1,
        msidbFileAttributesHidden = 2,
        msidbFileAttributesSystem = 4,
        msidbFileAttributesNoncompressed = 8192,
        msidbFileAttributesCompressed = 16384
    }

    /// <summary>
    /// ShowCmd column of the Shortcut table.
    /// </summary>
    public enum ShortCutShowCmd
    {
        Normal = 1,
        Maximized = 3,
        Minimized = 7
    }

    /// <summary>
    /// Action column of the IniFile and RemoveIniFile tables.
    /// </summary>
    public enum IniFileActions
    {
        /// <summary>Adds the line or replaces its value.</summary>
        New = 0,
        /// <summary>Adds the line only where the key is not there yet.</summary>
        CreateLine = 1,
        /// <summary>Removes the line.</summary>
        Removed = 2,
        /// <summary>Adds the value to a comma-separated list.</summary>
        Append = 3,
        /// <summary>Removes the value from a comma-separated list.</summary>
        Subtracted = 4
    }

    /// <summary>
    /// InstallMode column of the RemoveFile table.
    /// </summary>
    public enum RemoveFileInstallMode
    {
        OnInstall = 1,
        OnRemove = 2
    }

    /// <summary>
    /// Attributes column of the Feature table.
    /// </summary>
    [Flags]
    public enum FeatureAttributes
    {
        None = 0,
        FavorSource = 1,
        FavorAdvertise = 4,
        DisallowAdvertise = 8
    }

    /// <summary>
    /// Attributes column of the MsiAssembly table.
    /// </summary>
    public enum MsiAssemblyAttributes
    {
        Win32 = 1
    }

    /// <summary>
    /// Options column of the MoveFile table.
    /// </summary>
    public enum MoveFileOptions
    {
    }

    /// <summary>
    /// Registration column of the ODBCDataSource table.
    /// </summary>
    public enum ODBCDataSourceRegistration
    {
        Machine = 0,
        User = 1
    }

    /// <summary>
    /// Attributes of a release in the WiseRelease table.
    /// </summary>
    [Flags]
    public enum WiseReleaseAttributes
    {
        Unknown = 0,
        x64 = 1
    }

    /// <summary>
    /// Attributes of the media of a release in the WiseReleaseMedia table.
    /// </summary>
    [Flags]
    public enum WiseMediaAttributes
    {
        Multiple = 0,
        Uncompressed = 1,
        PackageInOneFile = 2,
        Compressed = 4
    }

    /// <summary>
    /// Persist modes of MsiOpenDatabase.
    /// </summary>
    public enum MSIDBOPEN
    {
        MSIDBOPEN_READONLY = 0,
        MSIDBOPEN_TRANSACT = 1,
        MSIDBOPEN_CREATE = 3
    }

    /// <summary>
    /// Error conditions that a transform suppresses.
    /// </summary>
    [Flags]
    public enum MsiTransformError
    {
        None = 0
    }

    /// <summary>
    /// Properties that a transform validates when it is applied.
    /// </summary>
    [Flags]
    public enum MsiTransformValidate
    {
        None = 0
    }

    /// <summary>
    /// Data types of a summary information property (VARENUM values).
    /// </summary>
    [Flags]
    public enum PropertyDataTypes : uint
    {
        Empty = 0,
        I2 = 2,
        I4 = 3,
        Variant = 12,
        Lpstr = 30,
        Filetime = 64
    }

    /// <summary>
    /// Property ids of the summary information stream.
    /// </summary>
    public enum StandardSummaryProperty : uint
    {
        Title = 2,
        Subject = 3,
        Author = 4,
        Keywords = 5,
        Comments = 6,
        Template = 7,
        LastSavedBy = 8,
        RevisionNumber = 9,
        LastPrinted = 11,
        CreateTime = 12,
        LastSaveTime = 13,
        PageCount = 14,
        WordCount = 15,
        CreatingApplication = 18,
        Security = 19
    }

    /// <summary>
    /// How the profile lets the source packages decide the 64-bit flag.
    /// </summary>
    public enum X64CheckMsi
    {
        DoNotAssess = 0,
        AllMsi = 2
    }

    /// <summary>
    /// How the profile lets the shortcuts decide the 64-bit flag.
    /// </summary>
    public enum X64CheckShortcuts
    {
        DoNotAssess = 0,
        AllShortcuts = 2
    }

    /// <summary>
    /// How the profile lets the components decide the 64-bit flag.
    /// </summary>
    public enum X64CheckComponents
    {
        AtLeastOneComponent = 0,
        MoreThanHalf = 1,
        AllComponents = 2
    }

    /// <summary>
    /// Tests on attribute values.
    /// </summary>
    public static class AttributesExtensions
    {
        /// <summary>
        /// True when every bit of the attribute is set in the value.
        /// </summary>
        public static bool IsAttributeSet(this ComponentAttributes value, ComponentAttributes attribute)
        {
            return (value & attribute) == attribute;
        }
    }
}
