/*
 * Keys that name the program's windows. AboutBox passes its key to Pools.GetWrapper for its data
 * context and to Pools.Close once it has closed, and each CommonLog line is created with the key
 * of the window whose log holds it.
 */
namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// The keys of the windows that <see cref="Pools"/> creates, each with its wrapper.
    /// </summary>
    public enum FormName
    {
        SelectMode,
        SelectModeNew,
        SelectModeNew_v3_0,
        SelectPackagingMetod,
        ContinuedProcess,
        InstallationMonitoring,
        InstallationMonitoringNew,
        InstallationMonitoring_v3_0,
        WaitingForUserAction,
        CreateMSI,
        CreateMSINew,
        CreateMSI_v3_0,
        IncExcForm,
        IncExcFormNew,
        Configuration,
        Configuration_v3_0,
        ProfileSettings,
        PropertyAddEdit,
        RegularExpressionList,
        RegularExpressionAddEdit,
        StandardExclusionFileAddEdit,
        MsmPoolLocationAddEdit,
        AppSettings,
        ShortcutList,
        ProgrammProperties,
        Permission,
        CreateDirectoryForListView,
        SelectIcon,
        LockedFileList,
        Msm,
        MessageBoxShow,
        LicenseForm,
        LicServerAddress,
        /// <summary>
        /// The wrapper fetched under this key is cast to AboutBoxWrapper, and the save button does
        /// nothing if the cast fails.
        /// </summary>
        AboutBox
    }
}
