namespace PACE.Common.MessageBox
{
    /// <summary>
    /// The icon <see cref="PaceMessageBox"/> shows.
    /// </summary>
    public enum PaceMessageBoxImage
    {
        None,
        Error,
        Information,
        Question,
        Warning
    }
}
