namespace BusinessLayer.MsmPool.Interfaces
{
    /// <summary>
    /// Marker for registry keys; its tree members are in IRegistryKeyItem.Tree.cs.
    /// </summary>
    public partial interface IRegistryKeyItem : IRegistryItem
    {
    }
}
