// Replacement for ZetaLongPaths.Native (long-path file helpers): the enums that callers pass, with the Win32 values.
using System;

namespace ZetaLongPaths.Native
{
    [Flags]
    public enum FileAccess : uint
    {
        GenericRead = 0x80000000,
        GenericWrite = 0x40000000,
        GenericAll = 0x10000000
    }

    [Flags]
    public enum FileShare : uint
    {
        None = 0x00000000,
        Read = 0x00000001,
        Write = 0x00000002,
        Delete = 0x00000004
    }

    public enum CreationDisposition : uint
    {
        CreateNew = 1,
        CreateAlways = 2,
        OpenExisting = 3,
        OpenAlways = 4,
        TruncateExisting = 5
    }

    [Flags]
    public enum FileAttributes : uint
    {
        ReadOnly = 0x00000001,
        Hidden = 0x00000002,
        System = 0x00000004,
        Directory = 0x00000010,
        Normal = 0x00000080,
        ReparsePoint = 0x00000400,
        NotContentIndexed = 0x00002000
    }
}
