/*
 * Two-valued option for unsupported registry entries: AddAsBinary (0) or Suppress (1).
 */
namespace BusinessLayer.Configurations
{
    public enum UnsupportedRegistryBehaviour
    {
        AddAsBinary = 0,
        Suppress = 1
    }
}
