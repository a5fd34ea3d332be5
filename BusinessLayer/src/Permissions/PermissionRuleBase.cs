using System.Security.AccessControl;
using System.Xml.Serialization;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// Identity and inheritance data shared by file and registry rules. The SID is stored as the
    /// identity reference's string value.
    /// </summary>
    public abstract class PermissionRuleBase
    {
        protected PermissionRuleBase()
        { }

        protected PermissionRuleBase(string sid, InheritanceFlags inherit, PropagationFlags propagate)
        {
            SID = sid;
            Inherit = inherit;
            Propagate = propagate;
        }

        [XmlAttribute("inherit")]
        public InheritanceFlags Inherit { get; set; }

        [XmlAttribute("propagate")]
        public PropagationFlags Propagate { get; set; }

        [XmlAttribute("sid")]
        public string SID { get; set; }

        /// <summary>
        /// Equality covers SID, inheritance and propagation only. The rights stored in derived
        /// classes are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var item = obj as PermissionRuleBase;
            return Inherit == item.Inherit && Propagate == item.Propagate && SID == item.SID;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Inherit.GetHashCode();
                hash = (hash * 397) ^ Propagate.GetHashCode();
                hash = (hash * 397) ^ (SID != null ? SID.GetHashCode() : 0);
                return hash;
            }
        }
    }

    /// <summary>
    /// Wraps one rights value of any type, such as an enum, and serializes it as a "rights"
    /// attribute.
    /// </summary>
    [XmlRoot("perm")]
    public class Right<TPermsType>
    {
        public Right()
        { }

        public Right(TPermsType rights) : this()
        {
            Rights = rights;
        }

        [XmlAttribute("rights")]
        public TPermsType Rights { get; set; }

        public override string ToString()
        {
            return Rights.ToString();
        }
    }
}
