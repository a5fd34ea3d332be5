using System;
using System.Xml.Serialization;

namespace BusinessLayer.Permissions
{
    public abstract class PermissionObjectBase
    {
        [XmlAttribute("path")]
        public string Path { get; set; }
        [XmlAttribute("type")]
        public PermissonType Type { get; set; }

        /// <summary>
        /// Two objects are equal when they have the same type and the same path, with the path
        /// compared case-insensitively, so "C:\A" equals "c:\a".
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var item = obj as PermissionObjectBase;
            return Type == item.Type && Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Type.GetHashCode() ^ (Path == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Path));
        }
    }
}
