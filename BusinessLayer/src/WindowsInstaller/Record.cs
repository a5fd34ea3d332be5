/*
 * Declares the Windows Installer record interface, reduced to its integer field indexer.
 */
namespace WindowsInstaller
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [ComImport, TypeIdentifier, Guid("000C1093-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface Record
  {
    /// <summary>
    /// IndexerName exposes the indexer as IntegerData instead of Item. Field selects the record
    /// field, and both get and set go through dispatch member 2.
    /// </summary>
    [IndexerName("IntegerData")]
    int this[[In] int Field] { [DispId(2), MethodImpl(MethodImplOptions.PreserveSig)] get; [DispId(2), MethodImpl(MethodImplOptions.PreserveSig)] [param: In] set; }
  }
}
