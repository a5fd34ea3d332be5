namespace BusinessLayer.ThinAppDiffParser
{
    /// <summary>
    /// An entry point of a ThinApp package of the project: a program that the virtual package
    /// starts.
    /// </summary>
    public class EntryPointModel
    {
    }
}
