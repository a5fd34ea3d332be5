using System;
using System.Collections.Generic;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots.Snapshots.Attributes
{
    /// <summary>
    /// Compares a folder path of the file scan with an entry of an exclusion list. A relative entry,
    /// such as "RECYCLER", is taken under the drive root given to the constructor, so with "C:\" it
    /// stands for "C:\RECYCLER"; with an empty root the entry is taken as it is written. Paths are
    /// compared without trailing backslashes and without regard to case.
    /// </summary>
    public class ExclusionListComparer : IEqualityComparer<string>
    {
        private readonly string _driveLetter;

        public ExclusionListComparer(string driveLetter)
        {
            _driveLetter = driveLetter ?? string.Empty;
        }

        /// <summary>
        /// Either argument may be the list entry, so both are tried under the drive root.
        /// </summary>
        public bool Equals(string x, string y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;

            return SamePath(ResolveEntry(x), y) || SamePath(x, ResolveEntry(y));
        }

        public int GetHashCode(string obj)
        {
            if (obj == null) return 0;
            return obj.TrimEnd('\\').ToLowerInvariant().GetHashCode();
        }

        private string ResolveEntry(string entry)
        {
            return string.IsNullOrEmpty(_driveLetter) ? entry : ZlpPathHelper.Combine(_driveLetter, entry);
        }

        private static bool SamePath(string first, string second)
        {
            return string.Equals(first.TrimEnd('\\'), second.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
