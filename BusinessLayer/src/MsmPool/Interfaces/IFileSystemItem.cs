/*
 * Common tree-node shape: a name, full and MSI paths, and a settable Parrent directory link.
 */
namespace BusinessLayer.MsmPool.Interfaces
{
    public interface IFileSystemItem
    {
        string Name { get; }

        string FullPath { get; set; }

        string MsiPath { get; set; }

        IDirectoryItem Parrent { get; set; }

        bool HasParrent { get; }
    }
}
