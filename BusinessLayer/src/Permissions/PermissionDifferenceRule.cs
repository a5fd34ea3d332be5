using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Xml.Serialization;
using BusinessLayer.Permissions.Interfaces;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// One access rule of an object as the second snapshot has it, compared with the first: Added
    /// (new rule), Changed (other rights; OldRights holds the first ones), Removed (only in the
    /// first; both rights hold the removed ones) or NA (unchanged, kept so that the object's rules
    /// are complete). TRights is FileSystemRights or RegistryRights.
    /// </summary>
    public class PermissionDifferenceRule<TRights> : IPermissionDifferenceRule
        where TRights : struct
    {
        private static readonly Dictionary<string, string> Accounts = new Dictionary<string, string>();

        private string account;

        public PermissionDifferenceRule()
        {
            IsIncluded = IncExcl.Include;
        }

        public PermissionDifferenceRule(PermissionRuleBase rule, TRights rights, TRights oldRights, State state)
            : this()
        {
            SID = rule.SID;
            Inherit = rule.Inherit;
            Propagate = rule.Propagate;
            Rights = rights;
            OldRights = oldRights;
            State = state;
            AccountName = TranslateSid(rule.SID);
        }

        [XmlAttribute("incl")]
        public IncExcl IsIncluded { get; set; }

        [XmlAttribute("si")]
        public State State { get; set; }

        [XmlAttribute("inherit")]
        public InheritanceFlags Inherit { get; set; }

        [XmlAttribute("propagate")]
        public PropagationFlags Propagate { get; set; }

        [XmlAttribute("sid")]
        public string SID { get; set; }

        /// <summary>
        /// Account name of the SID on the machine that took the snapshots; empty when it could not
        /// be resolved there.
        /// </summary>
        [XmlAttribute("account")]
        public string AccountName
        {
            get { return account; }
            set { account = value; }
        }

        [XmlAttribute("rights")]
        public TRights Rights { get; set; }

        [XmlAttribute("oldrights")]
        public TRights OldRights { get; set; }

        /// <summary>
        /// The account name, or the SID when no name is known.
        /// </summary>
        [XmlIgnore]
        public string Account
        {
            get { return string.IsNullOrEmpty(account) ? SID : account; }
        }

        /// <summary>
        /// True for a SID that means the same account on every machine, such as Everyone,
        /// SYSTEM or BUILTIN\Users.
        /// </summary>
        [XmlIgnore]
        public bool IsWellKnown
        {
            get
            {
                try
                {
                    var sid = new SecurityIdentifier(SID);
                    foreach (WellKnownSidType type in Enum.GetValues(typeof(WellKnownSidType)))
                    {
                        if (sid.IsWellKnown(type))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // A SID that cannot be read is not a well-known one.
                }

                return false;
            }
        }

        /// <summary>
        /// The access mask of Rights.
        /// </summary>
        [XmlIgnore]
        public uint Am
        {
            get { return ToMask(Rights); }
        }

        /// <summary>
        /// The access mask of OldRights.
        /// </summary>
        [XmlIgnore]
        public uint Xam
        {
            get { return ToMask(OldRights); }
        }

        /// <summary>
        /// The rule as an SDDL allow ACE with the mask of Rights, such as
        /// "(A;OICI;0x1301bf;;;S-1-5-32-545)".
        /// </summary>
        [XmlIgnore]
        public string SDDL
        {
            get { return Ace(Am); }
        }

        public string RightsString()
        {
            return Rights.ToString();
        }

        public string OldRightsString()
        {
            return OldRights.ToString();
        }

        /// <summary>
        /// The ACE that the object keeps for this rule: the new rights when the difference is
        /// applied (or the rule is unchanged), the old ones when an excluded Changed or Removed
        /// rule is not applied, and none (null) for a removed or an excluded added rule.
        /// </summary>
        internal string ResultingAce()
        {
            bool applied = State == State.NA || IsIncluded == IncExcl.Include;
            switch (State)
            {
                case State.Removed:
                    return applied ? null : Ace(Xam);
                case State.Changed:
                    return applied ? Ace(Am) : Ace(Xam);
                default:
                    return applied ? Ace(Am) : null;
            }
        }

        private string Ace(uint mask)
        {
            var flags = new StringBuilder();
            if ((Inherit & InheritanceFlags.ObjectInherit) != 0) flags.Append("OI");
            if ((Inherit & InheritanceFlags.ContainerInherit) != 0) flags.Append("CI");
            if ((Propagate & PropagationFlags.NoPropagateInherit) != 0) flags.Append("NP");
            if ((Propagate & PropagationFlags.InheritOnly) != 0) flags.Append("IO");

            return string.Format("(A;{0};0x{1:x};;;{2})", flags, mask, SID);
        }

        private static uint ToMask(TRights rights)
        {
            return unchecked((uint)Convert.ToInt64(rights));
        }

        /// <summary>
        /// Names are looked up once per SID, since a snapshot holds the same few SIDs many times.
        /// </summary>
        private static string TranslateSid(string sid)
        {
            if (sid == null)
            {
                return null;
            }

            lock (Accounts)
            {
                string name;
                if (!Accounts.TryGetValue(sid, out name))
                {
                    try
                    {
                        name = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
                    }
                    catch (Exception)
                    {
                        // Unknown or foreign SIDs stay without a name.
                        name = null;
                    }
                    Accounts.Add(sid, name);
                }

                return name;
            }
        }
    }
}
