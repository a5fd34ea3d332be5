/*
 * Lists the three kinds of object whose permissions are handled.
 */
namespace BusinessLayer.Permissions
{
  public enum PermissonType
  {
    File = 0,
    Directory = 1,
    RegKey = 2
  }
}
