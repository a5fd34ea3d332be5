using Tordadex.MsiEditor.Common;

namespace BusinessLayer.Tailoring
{
    /// <summary>
    /// A feature whose state the tailoring transform sets: Absent, LocalInstalled, Source or
    /// Advertised.
    /// </summary>
    public interface IFeatureChange
    {
        string Name { get; }

        InstallState NewState { get; }
    }
}
