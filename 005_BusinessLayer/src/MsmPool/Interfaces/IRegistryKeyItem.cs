namespace BusinessLayer.MsmPool.Interfaces
{
    /// <summary>
    /// Marker for registry keys. It adds nothing beyond IRegistryItem.
    /// </summary>
    public interface IRegistryKeyItem : IRegistryItem
    {
    }
}
