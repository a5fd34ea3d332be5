using System.Collections.Generic;
using System.Xml.Serialization;
using BusinessLayer.Permissions.Interfaces;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// A file or folder and its access rules. The parameterless constructor is kept for
    /// XmlSerializer.
    /// </summary>
    public class PermissionObjectFile : PermissionObjectBase, IPermissionObject
    {
        public PermissionObjectFile()
        {
            FileSystemPermissions = new List<PermissionRuleFile>();
        }

        /// <summary>
        /// The type tells the file and directory entries for one path apart.
        /// </summary>
        public PermissionObjectFile(string path, PermissonType type)
        {
            Type = type;
            Path = path;
            FileSystemPermissions = new List<PermissionRuleFile>();
        }

        [XmlElement("rule")]
        public List<PermissionRuleFile> FileSystemPermissions { get; set; }
    }
}
