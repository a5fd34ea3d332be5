using System.Security.AccessControl;
using System.Xml.Serialization;
using BusinessLayer.Permissions.Interfaces;

namespace BusinessLayer.Permissions
{
    [XmlRoot("perm")]
    public class PermissionRuleFile : PermissionRuleBase, IPermissionRule
    {
        public PermissionRuleFile()
        {}
        
        /// <summary>
        /// Copies the rule's identity and inheritance flags, then keeps only the rights bits listed
        /// in AllRights.
        /// </summary>
        public PermissionRuleFile(FileSystemAccessRule rule)
            : base(rule.IdentityReference.Value, rule.InheritanceFlags, rule.PropagationFlags)
        {
            // Any bits outside the mask are dropped. For example, Synchronize alone becomes 0.
            Rights = rule.FileSystemRights & AllRights;
        }

        [XmlAttribute("rights")]
        public FileSystemRights Rights { get; set; }

        /// <summary>
        /// Mask of the rights that are kept in the snapshot.
        /// </summary>
        private const FileSystemRights AllRights =
            FileSystemRights.Read |
            FileSystemRights.Write |
            FileSystemRights.Delete |
            FileSystemRights.FullControl |
            FileSystemRights.ReadAndExecute |
            FileSystemRights.ChangePermissions |
            FileSystemRights.Modify;

        public string RightsString()
        {
            return Rights.ToString();
        }
    }
}
