/*
 * Registry pool item: key, full path, read-only root, and a settable IRegistryKeyItem Parrent
 * link.
 */
using MSILayer;

namespace BusinessLayer.MsmPool.Interfaces
{
    public interface IRegistryItem : IMsmPoolItem
    {
        string Key { get; set; }

        string FullPath { get; set; }

        RegistryRoots RootKey { get; }

        IRegistryKeyItem Parrent { get; set; }

        bool HasParrent { get; }
    }
}
