namespace AppV5FormatConverter
{
    /// <summary>
    /// The steps of a conversion, in the order ConvertPackage reaches them.
    /// </summary>
    public enum ConversionSteps
    {
        ConversionStarted,
        PreparePackageStarted,
        FinalizePackageStarted,
        CreateMsiStarted,
        ConversionFinished
    }
}
