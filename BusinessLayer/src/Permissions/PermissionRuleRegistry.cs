using System.Security.AccessControl;
using System.Xml.Serialization;
using BusinessLayer.Permissions.Interfaces;

namespace BusinessLayer.Permissions
{
    public class PermissionRuleRegistry : PermissionRuleBase, IPermissionRule
    {
        public PermissionRuleRegistry()
        {}

        /// <summary>
        /// Copies the rule's identity and flags, and masks the rights down to the bits in
        /// AllRights.
        /// </summary>
        public PermissionRuleRegistry(RegistryAccessRule rule)
            : base(rule.IdentityReference.Value, rule.InheritanceFlags, rule.PropagationFlags)
        {
            Rights = rule.RegistryRights & AllRights;
        }

        [XmlAttribute("rights")]
        public RegistryRights Rights { get; set; }

        /// <summary>
        /// Union of the registry rights kept in the snapshot. Bits outside this set are cleared on
        /// capture.
        /// </summary>
        private const RegistryRights AllRights =
            RegistryRights.FullControl |
            RegistryRights.ChangePermissions |
            RegistryRights.Delete |
            RegistryRights.ExecuteKey |
            RegistryRights.QueryValues |
            RegistryRights.CreateSubKey |
            RegistryRights.CreateLink |
            RegistryRights.EnumerateSubKeys |
            RegistryRights.Notify |
            RegistryRights.ReadKey |
            RegistryRights.ReadPermissions |
            RegistryRights.SetValue |
            RegistryRights.TakeOwnership |
            RegistryRights.WriteKey;

        public string RightsString()
        {
            return Rights.ToString();
        }
    }
}
