namespace AppV5FormatConverter
{
    /// <summary>
    /// How a conversion ended.
    /// </summary>
    public enum ConversionResults
    {
        NoErrors,

        /// <summary>
        /// The name AppV5Maker tests a finished conversion for.
        /// </summary>
        Success = NoErrors,

        SequenserNotFound,
        NoRequiredPermissions,
        UnauthorizedAccess,
        NoInstallDirFound,
        IoError,
        UnknownError
    }
}
