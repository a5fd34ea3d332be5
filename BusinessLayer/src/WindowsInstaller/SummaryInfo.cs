/*
 * Declares the summary information interface, reduced to one indexer that reads and writes
 * properties by id.
 */
namespace WindowsInstaller
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [ComImport, TypeIdentifier, Guid("000C109B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface SummaryInfo
  {
    /// <summary>
    /// Values cross as VARIANTs, so the caller must cast the result to the type the property holds,
    /// such as string or int.
    /// </summary>
    [IndexerName("Property")]
    object this[[In] int Pid] { [MethodImpl(MethodImplOptions.PreserveSig), DispId(1)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.PreserveSig), DispId(1)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }
  }
}
