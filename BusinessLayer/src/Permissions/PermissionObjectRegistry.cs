using System.Collections.Generic;
using System.Xml.Serialization;
using BusinessLayer.Permissions.Interfaces;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// A registry key and its access rules. Type is always RegKey from construction.
    /// </summary>
    public class PermissionObjectRegistry : PermissionObjectBase, IPermissionObject
    {
        public PermissionObjectRegistry()
        {
            Type = PermissonType.RegKey;
            RegistryPermissions = new List<PermissionRuleRegistry>();
        }

        /// <summary>
        /// Chains to the parameterless constructor so that Type and the rule list are set before
        /// Path.
        /// </summary>
        public PermissionObjectRegistry(string path)
            : this()
        {
            Path = path;
        }

        [XmlElement("rule")]
        public List<PermissionRuleRegistry> RegistryPermissions { get; set; }
    }
}
