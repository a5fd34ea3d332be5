namespace WindowsInstaller
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Late-bound IDispatch view of an installer database; only the members the program calls are
  /// declared.
  /// </summary>
  [ComImport, TypeIdentifier, Guid("000C109D-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface Database
  {
    /// <summary>
    /// The summary information of the database; UpdateCount is how many properties may be
    /// changed, 0 to only read them.
    /// </summary>
    [IndexerName("SummaryInformation")]
    SummaryInfo this[[In] int UpdateCount] { [MethodImpl(MethodImplOptions.PreserveSig), DispId(2)] [return: MarshalAs(UnmanagedType.Interface)] get; }

    /// <summary>
    /// Writes all changes made since the database was opened.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [DispId(4)]
    void Commit();

    /// <summary>
    /// Reads a table from an archive file in the folder.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [DispId(6)]
    void Import([In, MarshalAs(UnmanagedType.BStr)] string Folder, [In, MarshalAs(UnmanagedType.BStr)] string File);

    /// <summary>
    /// Writes a table to an archive file in the folder.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [DispId(7)]
    void Export([In, MarshalAs(UnmanagedType.BStr)] string Table, [In, MarshalAs(UnmanagedType.BStr)] string Folder, [In, MarshalAs(UnmanagedType.BStr)] string File);
  }
}
