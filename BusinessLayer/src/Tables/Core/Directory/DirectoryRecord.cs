using System;
using System.Collections.Generic;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core.Directory
{
    /// <summary>
    /// One Directory row, together with what the generator knows about the folder on the
    /// captured machine: its path, whether it is per-user, its set-directory custom action and
    /// the component attributes for its files.
    /// </summary>
    internal class DirectoryRecord : RecordBase, IRecord
    {
        private List<string> _allPaths;

        #region Properties

        [NotNullable]
        public Identifier DirectoryId { get; set; }

        public Identifier Directory_Parent { get; set; }

        [NotNullable]
        public DefaultDir DefaultDir { get; set; }

        /// <summary>
        /// Full path of the folder on the captured machine; empty when it is not known.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Every path the folder resolves to. A directory read from a package can resolve to
        /// several; otherwise this is the Path alone (none while Path is empty).
        /// </summary>
        public List<string> AllPaths
        {
            get
            {
                if (_allPaths != null)
                {
                    return _allPaths;
                }

                return string.IsNullOrEmpty(Path) ? new List<string>() : new List<string> { Path };
            }
            set { _allPaths = value; }
        }

        /// <summary>
        /// The directory id as the diff file or the package names it, before it was made unique.
        /// </summary>
        public string DirRealName { get; set; }

        public CustomActionStruct CustomAction { get; set; }

        /// <summary>
        /// Whether the directory is a standard directory of the MSI template.
        /// </summary>
        public bool IsMsiDir { get; set; }

        /// <summary>
        /// Whether the directory comes from a merge module of the package.
        /// </summary>
        public bool IsMsmDir { get; set; }

        /// <summary>
        /// Whether the folder lies in the user's part of the file system.
        /// </summary>
        public bool UnderUser { get; set; }

        /// <summary>
        /// False for a directory whose subfolders are not directories of their own, so that
        /// their files are installed into it.
        /// </summary>
        public bool SubDir { get; set; }

        /// <summary>
        /// Marks a directory that is no longer needed; RemoveMarkedDirectories deletes it.
        /// </summary>
        public bool ToRemove { get; set; }

        /// <summary>
        /// Component attributes for the files of the directory (8 transitive, 16 never
        /// overwrite, 256 64-bit).
        /// </summary>
        public int ComponentAttribute { get; set; }

        #endregion

        #region Constructors

        public DirectoryRecord(Identifier directoryId, Identifier directoryParent, DefaultDir defaultDir)
        {
            if (directoryId == null) throw new ArgumentNullException("directoryId");
            if (defaultDir == null) throw new ArgumentNullException("defaultDir");

            DirectoryId = directoryId;
            Directory_Parent = directoryParent;
            DefaultDir = defaultDir;
            Path = string.Empty;
            DirRealName = directoryId.ToString();
            SubDir = true;
        }

        public DirectoryRecord(Identifier directoryId, Identifier directoryParent, DefaultDir defaultDir,
                               string path, bool underUser, string dirRealName, bool isMsiDir)
            : this(directoryId, directoryParent, defaultDir, path, underUser, dirRealName, default(CustomActionStruct), 0, isMsiDir)
        {
        }

        public DirectoryRecord(Identifier directoryId, Identifier directoryParent, DefaultDir defaultDir,
                               string path, bool underUser, string dirRealName, CustomActionStruct customAction,
                               int componentAttribute, bool isMsiDir)
            : this(directoryId, directoryParent, defaultDir, path, underUser, dirRealName, customAction, componentAttribute, true, isMsiDir)
        {
        }

        public DirectoryRecord(Identifier directoryId, Identifier directoryParent, DefaultDir defaultDir,
                               string path, bool underUser, string dirRealName, CustomActionStruct customAction,
                               int componentAttribute, bool subDir, bool isMsiDir)
            : this(directoryId, directoryParent, defaultDir)
        {
            Path = path ?? string.Empty;
            UnderUser = underUser;
            DirRealName = dirRealName;
            CustomAction = customAction;
            ComponentAttribute = componentAttribute;
            SubDir = subDir;
            IsMsiDir = isMsiDir;
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return String.Format("{0} {1} {2} '{3}'", DirectoryId, Directory_Parent, DefaultDir, Path);
        }

        /// <summary>
        /// Only the DefaultDir text is checked against the code page; identifiers are not checked.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            string defaultDir = DefaultDir != null ? DefaultDir.ToString() : String.Empty;

            return CodePageChecker.FitCodePage(defaultDir, codePage);
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var fields = new[]
                             {
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Directory",
                                         IsKey = true,
                                         Type = DataHelper.SqlConstructor.STRING,
                                         Value = DirectoryId.ToString()
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Directory_Parent",
                                         IsKey = false,
                                         Type = DataHelper.SqlConstructor.STRING,
                                         Value = (Directory_Parent != null) ? Directory_Parent.ToString() : string.Empty
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "DefaultDir",
                                         IsKey = false,
                                         Type = DataHelper.SqlConstructor.STRING,
                                         Value = DefaultDir.ToString()
                                     }
                             };

            // Transforms pass the persist action so that the row is added, updated or deleted
            // against the base package.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "Directory", fields, PersistAction);
            }

            return DataHelper.SetData(hDatabase, "Directory", fields);
        }

        #endregion
    }
}
