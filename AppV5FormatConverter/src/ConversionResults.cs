namespace AppV5FormatConverter
{
    /// <summary>
    /// How a conversion ended.
    /// </summary>
    public enum ConversionResults
    {
        NoErrors,

        SequenserNotFound,
        NoRequiredPermissions,
        UnauthorizedAccess,
        NoInstallDirFound,
        IoError,
        UnknownError
    }
}
