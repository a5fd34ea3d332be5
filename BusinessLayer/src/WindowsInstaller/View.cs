/*
 * Declares a Windows Installer query view. Call Execute first, then Fetch repeatedly for each row,
 * and finally Close to end the view.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
  [ComImport, Guid("000C109C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier]
  public interface View
  {
    /// <summary>
    /// Params defaults to null for a query with no parameter markers.
    /// </summary>
    [DispId(1), MethodImpl(MethodImplOptions.PreserveSig)]
    void Execute([In, MarshalAs(UnmanagedType.Interface)] Record Params = null);

    /// <summary>
    /// Returns the next row, or null once no rows remain.
    /// </summary>
    [DispId(2), MethodImpl(MethodImplOptions.PreserveSig)]
    [return: MarshalAs(UnmanagedType.Interface)]
    Record Fetch();

    [MethodImpl(MethodImplOptions.PreserveSig), DispId(4)]
    void Close();
  }
}
