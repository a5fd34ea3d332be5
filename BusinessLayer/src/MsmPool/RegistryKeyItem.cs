/*
 * Node of a registry tree stored in the pool XML. WriteXml writes a key with its module ids,
 * nested keys and values grouped by name. ReadXml rebuilds the same tree, deriving each FullPath
 * from the parent's path. The two must agree on element order and on "@" standing for the unnamed
 * default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BusinessLayer.MsmPool.Interfaces;

namespace BusinessLayer.MsmPool
{
    public class RegistryKeyItem : RegistryItem, IRegistryKeyItem
    {
        public RegistryKeyItem()
        {
            Keys = new List<IRegistryKeyItem>();
            Values = new List<IRegistryValueItem>();
        }

        #region IRegistryKeyItem Members

        /// <summary>
        /// Last segment of Key; for example, "Software\Vendor\App" gives "App".
        /// </summary>
        public string Id
        {
            get
            {
                int pos = Key.LastIndexOf('\\');
                if (pos != -1)
                    return Key.Substring(pos + 1, Key.Length - pos - 1);

                return Key;
            }
        }

        public List<IRegistryKeyItem> Keys { get; set; }
        public List<IRegistryValueItem> Values { get; set; }
        public bool IsMsmKey { get; set; }
        #endregion

        #region IMsmPoolItem Members

        /// <summary>
        /// Writes &lt;key id&gt; in lower case, then module ids only when IsMsmKey is set, then
        /// child keys recursively, then one &lt;value&gt; element per distinct name. Each
        /// &lt;msm&gt; child of a value pairs a module id in brace form with that module's data.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("key");
            writer.WriteAttributeString("id",Id.ToLower());

            if (IsMsmKey)
            {
                foreach (Guid id in Msms)
                {
                    writer.WriteStartElement("msm");
                    writer.WriteAttributeString("id", id.ToString("B"));
                    writer.WriteEndElement();
                }
            }

            foreach (IRegistryKeyItem msmRegKey in Keys)
            {
                msmRegKey.WriteXml(writer);
            }

            foreach (var group in from value in Values
                                  group value by value.Name
                                  into newGroup
                                  select newGroup)
            {
                writer.WriteStartElement("value");
                var valueName = group.Key.ToLower();
                // The unnamed default value is written as "@", which ReadXml maps back to an empty
                // name.
                writer.WriteAttributeString("name", string.IsNullOrEmpty(valueName) ? "@":valueName);

                foreach (IRegistryValueItem value in group)
                {
                    foreach (Guid id in value.Msms)
                    {
                        writer.WriteStartElement("msm");
                        writer.WriteAttributeString("id", id.ToString("B"));
                        writer.WriteAttributeString("value", value.Value);
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Parrent must already be set, because the path is built from the parent's FullPath. The
        /// reader is expected on the &lt;key&gt; start element. Children are read in the order
        /// WriteXml writes them: msm, then key, then value.
        /// </summary>
        public void ReadXml(XmlReader reader, IMsmPool pool)
        {
            string id = reader["id"];
            // With a parent path of "HKLM\Software" and id "vendor", FullPath becomes
            // "HKLM\Software\vendor" and Key becomes "Software\vendor". An empty parent path makes
            // the id itself the path.
            string fullPath = Parrent.FullPath + (string.IsNullOrEmpty(Parrent.FullPath) ? string.Empty : "\\") + id;
            FullPath = fullPath;
            int pos = fullPath.IndexOf('\\');
            if (pos != -1)
                Key = FullPath.Substring(pos + 1, FullPath.Length - pos - 1);
            else
                Key = FullPath;

            // A self-closing key has no children; stepping past it leaves the reader at the next
            // sibling.
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.Read();

            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "msm")
            {
                IsMsmKey = true;
                while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "msm")
                {
                    Guid tempGuid = new Guid(reader["id"]);
                    Msms.Add(tempGuid);
                    reader.Read();
                }
            }

            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "key")
            {
                while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "key")
                {
                    RegistryKeyItem regItem = new RegistryKeyItem();
                    regItem.Parrent = this;
                    regItem.Pool = pool;
                    regItem.ReadXml(reader, pool);
                    this.Keys.Add(regItem);
                }
            }

            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "value")
            {
                while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "value")
                {
                    var valueName = reader["name"];
                    var keyPath = FullPath;
                    var values  = new List<IRegistryValueItem>();
                    // Each pass steps into the next child. The loop stops at the closing </value>
                    // tag, which the Read after AddRange then consumes.
                    while (reader.Read() && (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "msm"))
                    {
                        var guid = new Guid(reader["id"]);
                        var value = reader["value"];

                        // Values here all share valueName, so a module whose data matches an earlier
                        // item joins that item; different data gets its own item.
                        var foundItem = values.Find(item => item.Name.Equals(valueName, StringComparison.InvariantCultureIgnoreCase) && string.Equals(item.Value, value));
                        if (foundItem != null)
                            foundItem.Msms.Add(guid);
                        else
                        {
                            var item = new RegistryValueItem
                                           {
                                               FullPath = keyPath,
                                               Key = Key,
                                               Value = value,
                                               Name = valueName == "@" ? string.Empty : valueName,
                                               Pool = pool,
                                               Parrent = this
                                           };
                            item.Msms.Add(guid);
                            values.Add(item);
                        }
                    }
                    // Merging happens only within one <value> element, so two separate <value>
                    // elements with the same name still yield separate items.
                    this.Values.AddRange(values);
                    reader.Read();
                }
            }

            // Consumes the closing </key> tag so the caller's loop sees the next sibling.
            reader.Read();
        }

        #endregion
    }
}
