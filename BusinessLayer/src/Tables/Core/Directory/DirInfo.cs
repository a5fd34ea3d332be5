using System.Collections.Generic;

namespace BusinessLayer.Tables.Core.Directory
{
    /// <summary>
    /// One folder of the diff file as the directory strategies read it from its "dir" element,
    /// before it becomes a Directory row. Every member is optional and unchecked.
    /// </summary>
    public class DirInfo
    {
        /// <summary>
        /// Full path of the folder on the captured machine (FullPath).
        /// </summary>
        public string Path { get; set; }

        public string DirectoryId { get; set; }

        public string DirectoryParent { get; set; }

        /// <summary>
        /// DefaultDir column text, such as "PROGRA~1|Program Files".
        /// </summary>
        public string DefDir { get; set; }

        public string ShortDirName { get; set; }

        /// <summary>
        /// Whether the folder lies in the user's part of the file system.
        /// </summary>
        public bool PerUser { get; set; }

        /// <summary>
        /// Property that holds the drive root of a drive folder, such as "C_DRIVE".
        /// </summary>
        public string PropertyName { get; set; }

        public string PropertyValue { get; set; }

        /// <summary>
        /// Component attributes for the files of the folder (CompAttr).
        /// </summary>
        public short CompAttr { get; set; }

        public CustomActionStruct DirCustomAction { get; set; }

        /// <summary>
        /// Included files of the folder.
        /// </summary>
        public IEnumerable<FileInfo> Files { get; set; }

        /// <summary>
        /// False for a folder whose subfolders are not made directories of their own: their files
        /// go into the folder given by SetId and SetPath.
        /// </summary>
        public bool SubDirs { get; set; }

        /// <summary>
        /// Whether the folder is a standard directory of the MSI template (msi_dir).
        /// </summary>
        public bool IsMsiDir { get; set; }

        /// <summary>
        /// Whether a custom directory parser handles the folder (CustomDir = 1).
        /// </summary>
        public bool IsCustomDir { get; set; }

        public State DirState { get; set; }

        public bool HasIncludedFiles { get; set; }

        /// <summary>
        /// Whether a transform needs the folder.
        /// </summary>
        public bool IsNeededForMST { get; set; }

        /// <summary>
        /// "1" when the files of the folder are checked for assemblies.
        /// </summary>
        public string MsiAssemblyOn { get; set; }

        /// <summary>
        /// Path of the directory that a folder without subdirectories is set to.
        /// </summary>
        public string SetPath { get; set; }

        public string SetId { get; set; }

        public string SetParent { get; set; }

        public string SetDefDir { get; set; }
    }
}
