namespace MSIGeneratorWPF.Events
{
    /// <summary>
    /// Sent through the messenger whenever the package context's CreatePackageIsRunning is set, so
    /// the views that depend on a running build read it again.
    /// </summary>
    public class CreatePackageIsRunningChanged
    {
    }
}
