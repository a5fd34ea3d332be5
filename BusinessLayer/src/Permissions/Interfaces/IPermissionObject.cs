/*
 * Identifies a secured object by its path and its kind: file, directory or registry key.
 */
namespace BusinessLayer.Permissions.Interfaces
{
  public interface IPermissionObject
  {
    string Path { get; }
    PermissonType Type { get; }
  }
}
