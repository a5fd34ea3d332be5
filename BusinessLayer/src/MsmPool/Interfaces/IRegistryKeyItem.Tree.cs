/*
 * Declares the tree shape of a registry key in the merge module pool. Child keys and values nest
 * recursively through Keys and Values, and reading XML resolves items against an IMsmPool.
 */
using BusinessLayer.Tables;
using System.Collections.Generic;
using System.Xml;

namespace BusinessLayer.MsmPool.Interfaces
{
  public partial interface IRegistryKeyItem : IRegistryItem, IMsmPoolItem
  {
    string Id { get; }
    List<IRegistryKeyItem> Keys { get; set; }
    List<IRegistryValueItem> Values { get; set;}
    bool IsMsmKey { get; set; }

    void WriteXml(XmlWriter writer);
    void ReadXml(XmlReader reader, IMsmPool pool);
  }
}
