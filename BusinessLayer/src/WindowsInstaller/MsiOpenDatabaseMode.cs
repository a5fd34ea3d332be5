/*
 * Mirrors the Windows Installer open-mode constants as an embedded type. The values are listed out
 * of numeric order.
 */
namespace WindowsInstaller
{
  using System.Runtime.InteropServices;

  [TypeIdentifier("000c1092-0000-0000-c000-000000000046", "WindowsInstaller.MsiOpenDatabaseMode")]
  public enum MsiOpenDatabaseMode
  {
    msiOpenDatabaseModeCreate = 3,
    msiOpenDatabaseModeCreateDirect = 4,
    msiOpenDatabaseModeDirect = 2,
    /// <summary>
    /// 0x20 is a flag bit above the other modes and is combined with one of them, not used alone.
    /// </summary>
    msiOpenDatabaseModePatchFile = 0x20,
    msiOpenDatabaseModeReadOnly = 0,
    msiOpenDatabaseModeTransact = 1
  }
}
