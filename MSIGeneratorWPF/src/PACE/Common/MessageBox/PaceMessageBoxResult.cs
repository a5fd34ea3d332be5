namespace PACE.Common.MessageBox
{
    /// <summary>
    /// The button the user closed <see cref="PaceMessageBox"/> with; None when the box was closed
    /// otherwise.
    /// </summary>
    public enum PaceMessageBoxResult
    {
        None,
        OK,
        Yes,
        No
    }
}
