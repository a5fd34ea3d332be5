// Stand-in for the App-V 5 Sequencer SDK (Microsoft.ApplicationVirtualization.Packaging): the package-level types
// that MgpToAppV5PackageConverter uses. Plain classes, no App-V packaging underneath.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.ApplicationVirtualization.Packaging
{
    /// <summary>A file or directory of the package being built.</summary>
    public interface IPackageFile
    {
        /// <summary>Where the file or directory lies on this machine.</summary>
        string LocalPath { get; }
    }

    /// <summary>The files and directories that PreparePackage took from the ingredients.</summary>
    public class PackageFileCollection
    {
        private readonly List<PackageFile> files = new List<PackageFile>();

        public IEnumerable<IPackageFile> GetDirectories()
        {
            return this.files.Where(file => file.IsDirectory);
        }

        public void RemoveFile(IPackageFile file)
        {
            this.files.Remove(file as PackageFile);
        }

        internal IEnumerable<PackageFile> All
        {
            get { return this.files; }
        }

        internal void Add(PackageFile file)
        {
            this.files.Add(file);
        }
    }

    /// <summary>The package's properties.</summary>
    public class PackageProperties
    {
        public string Name { get; set; }
    }

    /// <summary>How FinalizePackage writes the package file.</summary>
    public class PackagerParameters
    {
        /// <param name="packageId">The package's identity.</param>
        /// <param name="saveMode">How the package file is written.</param>
        /// <param name="option">Passed false by the converter; the stand-in does not use it.</param>
        public PackagerParameters(Guid packageId, SaveMode saveMode, bool option)
        {
            this.PackageId = packageId;
            this.SaveMode = saveMode;
        }

        internal Guid PackageId { get; private set; }

        internal SaveMode SaveMode { get; private set; }
    }

    public enum SaveMode
    {
        /// <summary>The package is appended to the package file (a new file when there is none).</summary>
        AppendToFile
    }

    public enum CompressionOption
    {
        CompressOnlyWhenSaving
    }

    /// <summary>One entry of PackageFileCollection.</summary>
    internal class PackageFile : IPackageFile
    {
        public string LocalPath { get; set; }

        /// <summary>The path inside the package, as the ingredients give it.</summary>
        public string PackagePath { get; set; }

        public bool IsDirectory { get; set; }
    }
}
