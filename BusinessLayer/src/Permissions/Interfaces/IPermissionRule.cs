/*
 * Describes an access rule by account SID and its inheritance and propagation flags, with the
 * rights given as text.
 */
using System.Security.AccessControl;

namespace BusinessLayer.Permissions.Interfaces
{
  public interface IPermissionRule
  {
    string SID { get; }
    InheritanceFlags Inherit { get; }
    PropagationFlags Propagate { get; }
    string RightsString();
  }
}
