/*
 * Declares a named registry value that sits in a key item's Values list.
 */
namespace BusinessLayer.MsmPool.Interfaces
{
  public interface IRegistryValueItem : IRegistryItem, IMsmPoolItem
  {
    string Name { get; set; }
    string Value { get; set; }
  }
}
