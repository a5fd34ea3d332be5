namespace PACE.Common.MessageBox
{
    /// <summary>
    /// The buttons <see cref="PaceMessageBox"/> shows.
    /// </summary>
    public enum PaceMessageBoxButtons
    {
        OK,
        YesNo
    }
}
