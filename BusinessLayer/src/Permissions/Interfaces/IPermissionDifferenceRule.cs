using System.Security.AccessControl;

namespace BusinessLayer.Permissions.Interfaces
{
  /// <summary>
  /// One differing access rule. It carries the account SID and name, plus the inheritance and
  /// propagation flags from System.Security.AccessControl. IsIncluded can be set to choose whether
  /// the rule is kept.
  /// </summary>
  public interface IPermissionDifferenceRule
  {
    IncExcl IsIncluded { get; set; }
    State State { get; }
    InheritanceFlags Inherit { get; }
    PropagationFlags Propagate { get; }
    string SID { get; }
    string Account { get; }
    bool IsWellKnown { get; }
    uint Am { get; }
    uint Xam { get; }
    string SDDL { get; }
    /// <summary>
    /// Text for the rule's current rights, to set beside OldRightsString.
    /// </summary>
    string RightsString();
    string OldRightsString();
  }
}
