using System.Xml.Serialization;

namespace BusinessLayer
{
    /// <summary>
    /// The XmlEnum names are the strings written to and read from serialized XML. Renaming them
    /// breaks existing files.
    /// </summary>
    public enum FileType
    {
        #region XML enums

        /// <summary>
        /// file
        /// </summary>
        [XmlEnum("file")]
        File = 0,

        /// <summary>
        /// ini
        /// </summary>
        [XmlEnum("ini")]
        Ini = 1,

        /// <summary>
        /// app
        /// </summary>
        [XmlEnum("app")]
        Appended = 2,

        /// <summary>
        /// lnk
        /// </summary>
        [XmlEnum("lnk")]
        Shortcut = 3,
        #endregion
    }

    /// <summary>
    /// Integer boolean state with 0 and 1.
    /// </summary>
    public enum IntBool : byte
    {
        #region XML enums

        /// <summary>
        /// 1
        /// </summary>
        [XmlEnum("1")]
        True = 1,

        /// <summary>
        /// 0
        /// </summary>
        [XmlEnum("0")]
        False = 0,

        #endregion
    }

    /// <summary>
    /// Tribool to describe enabled state.
    /// </summary>
    public enum IncExcl : byte
    {
        #region XML enums

        /// <summary>
        /// 1 - included
        /// </summary>
        [XmlEnum("1")]
        Include = 1,

        /// <summary>
        /// 0 - excluded
        /// </summary>
        [XmlEnum("0")]
        Exclude = 0,

        /// <summary>
        /// 2 - excluded temporary
        /// </summary>
        [XmlEnum("2")]
        TemporaryExclude = 2,

        #endregion
    }

    /// <summary>
    /// How ini values changed comparing to ini values in another snapshot.
    /// </summary>
    public enum IniValueState : byte
    {
        #region XML enums

        /// <summary>
        /// deleted - value was removed in new snapshot
        /// </summary>
        [XmlEnum("deleted")]
        Removed = 1,

        /// <summary>
        /// added - new value was added in new snapshot
        /// </summary>
        [XmlEnum("added")]
        Added = 2,

        /// <summary>
        /// changed - value was changed in new snapshot
        /// </summary>
        [XmlEnum("changed")]
        Changed = 3,

        #endregion
    }

    /// <summary>
    /// The state of an item
    /// </summary>
    public enum State : byte
    {
        #region XML enums

        /// <summary>
        /// 0 - No Action
        /// </summary>
        [XmlEnum("0")]
        NA = 0,

        /// <summary>
        /// 1 - Removed
        /// </summary>
        [XmlEnum("1")]
        Removed = 1,

        /// <summary>
        /// 2 - Added
        /// </summary>
        [XmlEnum("2")]
        Added = 2,

        /// <summary>
        /// 3 - Changed
        /// </summary>
        [XmlEnum("3")]
        Changed = 3,

        /// <summary>
        /// 4 - Appended
        /// </summary>
        [XmlEnum("4")]
        Appended = 4,

        #endregion

        /// <summary>
        /// 10 - Any
        /// </summary>
        [XmlEnum("10")]
        Any = 10,

        /// <summary>
        /// 11 - All: the count of every item in the FilesInfo and RegistryValuesInfo statistics
        /// </summary>
        [XmlEnum("11")]
        All = 11
    } // enum State

    /// <summary>
    /// Enum for shortcut window style
    /// </summary>
    public enum ShortcutWindowStyle : byte
    {
        #region XML enums

        /// <summary>
        /// Normal style
        /// </summary>
        [XmlEnum("1")]
        Normal = 1,

        /// <summary>
        /// Maximized style
        /// </summary>
        [XmlEnum("3")]
        Maximized = 3,

        /// <summary>
        /// Minimized inactive style
        /// </summary>
        [XmlEnum("7")]
        MinimizedInactive = 7,

        #endregion
    }


    /// <summary>
    /// Result of unpacking snapshots
    /// </summary>
    public enum SnapshotUnpackResult
    {
        /// <summary>
        /// All snpashots are unpacked
        /// </summary>
        NoErrors = 0,
        /// <summary>
        /// First snpashot is unpacked, but second snapshot is corrupted and not unpacked
        /// </summary>
        FirstSnapshotCorrupted = 1,
        /// <summary>
        /// Second snpashot is unpacked, but first snapshot is corrupted and not unpacked
        /// </summary>
        SecondSnapshotCorrupted = 2
    }

  /// <summary>
   /// Msi architecture
  /// </summary>
  public enum MachineArchitecture
    {
        #region XML enums

        /// <summary>
        /// x86 architecture
        /// </summary>
        [XmlEnum("x86")]
        x86,

        /// <summary>
        /// x64 architecture
        /// </summary>
        [XmlEnum("x64")]
        x64

        #endregion
    }

    /// <summary>
    /// Supported msi types
    /// </summary>
    public enum PackageType
    {
        /// <summary>
        /// Standart package type
        /// </summary>
        Msi,

        /// <summary>
        /// Universal msi installed with msiinstaller
        /// </summary>
        Wsi,

        /// <summary>
        /// Transformation file
        /// </summary>
        Mst,

        /// <summary>
        /// Application virtualization package. AppV 4.6 and earlier
        /// </summary>
        Appv,

        /// <summary>
        /// Application virtualization package. AppV 5 and later
        /// </summary>
        Appv5,

        /// <summary>
        /// Service pack: the diff is applied on top of the tables of the profile's basic package
        /// </summary>
        Sp
    }
}
