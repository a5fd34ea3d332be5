/*
 * Declares the Windows Installer automation object as an embedded IDispatch COM interface that
 * exposes only OpenDatabase.
 */
namespace WindowsInstaller
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [ComImport, TypeIdentifier, Guid("000C1090-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface Installer
  {
    /// <summary>
    /// DispId 4 picks the member that is invoked. OpenMode is marshaled as a VARIANT, so it takes a
    /// boxed MsiOpenDatabaseMode value.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [DispId(4)]
    [return: MarshalAs(UnmanagedType.Interface)]
    Database OpenDatabase([In, MarshalAs(UnmanagedType.BStr)] string DatabasePath, [In, MarshalAs(UnmanagedType.Struct)] object OpenMode);
  }
}
