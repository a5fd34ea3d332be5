/*
 * Builds and queries the MSI Directory table for a package. Rows come from three sources: an
 * existing MSI (Parse(MsiParsed)), a subclass's OnParse over an XML document, or one-by-one calls
 * to AddDir, AddDirNoSubs, AddVirtDir and AddEmptyFolder. Subclasses pass absolute paths through
 * AddRoot into a TreeItem tree below the artificial Root and then walk it with
 * TraverseRootDirectories, which calls AddParent for top-level nodes and AddDirectory recursively
 * for the rest, adding File and RemoveFile rows on the way. Many of these paths also write to the
 * shared DB tables Property, CustomAction and InstallExecuteSequence, usually a type-51 action
 * that sets a directory and is placed at the first free sequence number. GetFullPath turns an
 * identifier into a disk path by walking Directory_Parent links and keeps a per-instance cache of
 * the results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core.Directory.CustomDirParsing;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Misc;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using BusinessLayer.Utils.MsiTemplate;

using log4net;

using Tordadex.MsiEditor;

using MSILayer;
using MSILayer.ColumnDataTypes;

using DataLayer;

using Identifier = MSILayer.ColumnDataTypes.Identifier;
using MsiTable = Tordadex.MsiEditor.MsiTable;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Core.Directory.ParseStrategies
{
    /// <summary>
    /// Класс содержит штатную реализацию интерфейса IDirectoryParseStrategy.
    /// Его может использовать любой разработчик для добавления директории.
    /// Можно расширить DirectoryBase для добавления специфичных директорий.
    /// </summary>
    internal abstract class DirectoryBase : IdentifierTable<DirectoryRecord>, IDirectoryParseStrategy
    {
        /// <summary>
        /// Словарь счетчиков директорий для формирования коротких имен.
        /// </summary>
        private static readonly Dictionary<Identifier, short> Counters = new Dictionary<Identifier, short>();

        /// <summary>
        /// Matches a leading drive designator: "D:\Apps" matches "D:". The \w class also accepts a
        /// digit or an underscore before the colon. AddRoot, AddDir and the AddDir overload use it
        /// to decide whether a path is drive-rooted.
        /// </summary>
        private static readonly Regex DriveRe = new Regex(@"^\w:", RegexOptions.IgnoreCase);

        /// <summary>
        /// Символы нарушающие стандарт коротких имен MSI. 
        /// Подробнее: http://msdn.microsoft.com/en-us/library/Aa368010(v=VS.85).aspx
        /// </summary>
        private static readonly Regex ShortNameInvalidCharsRe = new Regex(@"[+,;=\[\] .]");

        /// <summary>
        /// Единый логгер для всех потомков DirectoryBase
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Кэш данных о путях для директорий
        /// </summary>
        private readonly Dictionary<Identifier, string> PathCache = new Dictionary<Identifier, string>();

        /// <summary>
        /// Кэш рутовых дисков
        /// </summary>
        private readonly Dictionary<Identifier, string> RootDrives = new Dictionary<Identifier, string>();

        /// <summary>
        /// Дерево директорий. Имеет искусственный корневой элемент для того, чтобы создавать директории не только ниже [TargetDir]
        /// </summary>
        protected readonly TreeItem Root = new TreeItem();
        /// <summary>
        /// Stays null unless a subclass assigns it, and AddCustomDir then skips custom directories.
        /// </summary>
        protected ICustomDirParserFactory _customDirParserFactory;

        /// <summary>
        /// The fixed table name is "Directory", which is the name Parse(MsiParsed) also looks up,
        /// in lower case, in the source MSI.
        /// </summary>
        public override string TableName
        {
            get { return "Directory"; }
        }

        /// <summary>
        /// Subclasses fill the table from the XML here. Parse(XDocument) calls it first and starts
        /// cabinet creation only after it returns.
        /// </summary>
        protected abstract void OnParse(XDocument document);

        /// <summary>
        /// Turns an absolute path into directory records. AddRoot builds or reuses the chain of
        /// tree nodes, the loop below collects that chain from the leaf up to, but not including,
        /// Root, and the chain is then added top-down so every parent record exists before its
        /// child. Nodes already flagged IsAdded are skipped. If the leaf ends up with no Record,
        /// for example because AddDirectory found an identical directory and returned early, the
        /// method falls back to a key lookup by the converted path.
        /// </summary>
        [Obsolete("Wrong logic. Do not use it.")]
        public Identifier AddRecord(string path)
        {
            TreeItem root = AddRoot(new DirInfo
            {
                Path = path
            });

            // A stack is used so the pops come out outermost-first, which is the order AddParent
            // and AddDirectory need.
            var elements = new Stack<TreeItem>();

            // Root is the only node without a Parent, so the loop stops there and Root itself is
            // never pushed.
            while (root.Parent != null)
            {
                elements.Push(root);
                root = root.Parent;
            }

            TreeItem lastAdded = default(TreeItem);

            while (elements.Count > 0)
            {
                lastAdded = elements.Pop();

                if (lastAdded.IsAdded)
                {
                    continue;
                }

                // A first-level node's parent is Root, and no code shown here gives Root a Record.
                // Such nodes therefore go through AddParent, while deeper nodes go through
                // AddDirectory under their parent's DirectoryId. AddDirectory also recurses into
                // the node's children, so later pops may find them already added.
                if (ReferenceEquals(lastAdded.Parent.Record, null))
                {
                    AddParent(lastAdded);
                }
                else
                {
                    AddDirectory(lastAdded, lastAdded.Parent.Record.DirectoryId);
                }
            }

            // lastAdded carries a Record only if AddParent or AddDirectory actually created one
            // for the leaf.
            if (lastAdded != null && lastAdded.Record != null)
            {
                return lastAdded.Record.DirectoryId;
            }

            // The fallback compares each key's text with the path in MSI form from PackagerToMsi.
            // It throws NotSupportedException with the PATH_ERROR text when no key matches.
            Identifier id = Keys.FirstOrDefault(identifier => identifier.ToString() == DictionaryHolder.PackagerToMsi(path));

            if (id == null)
            {
                throw new NotSupportedException(Messages.GetText("PATH_ERROR"));
            }

            return id;
        }

        /// <summary>
        /// Формирует DefaultDir требуемый как часть определения директории по метаданным.
        /// </summary>
        /// <param name="dirName"></param>
        /// <param name="parentDir"></param>
        /// <returns></returns>
        [Obsolete]
        public static DefaultDir CreateDefaultDir(string dirName, Identifier parentDir)
        {
            // Builds a "short|long" DefaultDir through GetShortName. For example, "Program Files"
            // under a parent with no prior counter gives "PROGRA~1|Program Files", and a second
            // long name under the same parent gets ~2. A FormatException is logged and turned into
            // a null return.
            try
            {
                string dir = string.Format("{0}|{1}", GetShortName(dirName, parentDir), dirName);
                return new DefaultDir(dir, true);
            }
            catch (FormatException e)
            {
                Log.ErrorFormat("{0} '{1}'", Messages.GetText("DEFAULTDIR_NOTCREATED"), dirName);
                Log.Error(e.ToString());
            }
            return null;
        }

        #region IDirectoryParseStrategy Members

        public string GetFullPath(Identifier dirId)
        {
            // Results are cached per table instance keyed by the identifier, so a path stays
            // fixed for this table's lifetime even after the table changes. Paths returned
            // early for TARGETDIR, special folders and MSI dirs are never cached.
            if (PathCache.ContainsKey(dirId))
            {
                return PathCache[dirId];
            }

            DirectoryRecord record = this[dirId];

            // TARGETDIR always resolves to the current machine's SystemDrive followed by a
            // backslash, for example "C:\". This result is never cached.
            if (record.DirectoryId == Identifier.TARGETDIR)
            {
                return Environment.GetEnvironmentVariable("SystemDrive") + "\\";
            }

            string strFullPath = string.Empty;

            // Special folders resolve to this machine's folder through Environment.GetFolderPath.
            // Combining with the still-empty strFullPath leaves that folder path unchanged, and it
            // is returned below without caching.
            if (DictionaryHolder.SpecialFolders.ContainsKey(record.DirectoryId.ToString()))
            {
                strFullPath = ZlpPathHelper.Combine(Environment.GetFolderPath(DictionaryHolder.SpecialFolders[record.DirectoryId.ToString()]), strFullPath);
            }

            if (!string.IsNullOrEmpty(strFullPath))
            {
                return strFullPath;
            }

            // The path starts from the record's own long name, or from its short name when there
            // is no long name. Each ancestor is then prepended in front of it.
            Filename dir = record.DefaultDir.Dir;
            strFullPath = ZlpPathHelper.Combine(strFullPath, dir.Long ?? dir.Short);

            // The walk stops at TARGETDIR, at a ROOTDRIVE_ parent or at a null parent. None of
            // these roots are prepended here; drive roots come back in through RootDrives further
            // down.
            while (record.Directory_Parent != null && (record.Directory_Parent != Identifier.TARGETDIR && !record.Directory_Parent.ToString().StartsWith("ROOTDRIVE_")))
            {
                record = this[record.Directory_Parent];

                // UserProfileFolder and parents whose DefaultDir is "." add nothing, because "."
                // puts a directory in the same place as its own parent.
                if (record.DirectoryId.ToString().CompareTo("UserProfileFolder") != 0 && record.DefaultDir.Dir.PathName.CompareTo(".") != 0)
                {
                    if (DictionaryHolder.SpecialFolders.ContainsKey(record.DirectoryId.ToString()))
                    {
                        // Special-folder ancestors are resolved first through the HKCU shell
                        // folder path, with environment variables expanded. When that lookup is
                        // empty they fall back to PathResolver, like ordinary ancestors.
                        string path = ShellFoldersResolver.GetShellPathHKCU(record.DirectoryId.ToString());
                        if (!string.IsNullOrEmpty(path))
                        {
                            strFullPath = ZlpPathHelper.Combine(EnvironmentVariables.TryToExpandEnvVar(path), strFullPath);
                        }
                        else
                        {
                            strFullPath = PathResolver.GetSpecDirPath(strFullPath, record);
                        }
                    }
                    else
                    {
                        strFullPath = PathResolver.GetSpecDirPath(strFullPath, record);
                    }
                }
            }

            // Standard MSI directories are resolved by PathResolver from their own record. This
            // result is returned without being cached.
            if (DictionaryHolder.MsiDirs.ContainsValue(dirId.ToString()))
            {
                return PathResolver.GetSpecDirPath(strFullPath, this[dirId]);
            }

            // Drive-rooted directories get their drive put back in front. For example, a
            // RootDrives entry of "D:" and a built path of "Tools\Bin" give "D:\Tools\Bin".
            // Nothing is added when the path already starts with "D:\".
            if (RootDrives.ContainsKey(dirId) && !strFullPath.StartsWith(RootDrives[dirId] + "\\"))
            {
                strFullPath = RootDrives[dirId] + "\\" + strFullPath;
            }

            // The ContainsKey check at the top ensures Add never meets a duplicate key here. An
            // empty result is cached too, so the warning below is logged only once per identifier.
            PathCache.Add(dirId, strFullPath);

            if (string.IsNullOrEmpty(strFullPath))
            {
                Log.WarnFormat("{0} '{1}'", Messages.GetText("PATH_EMPTY"), dirId);
            }

            return strFullPath;
        }

        /// <summary>
        /// IsUnderSystem, IsUnderCommon and IsUnderUser differ only in which DictionaryHolder map
        /// IsUnderDirs searches. The match is made against the map's values, not its keys.
        /// </summary>
        public bool IsUnderSystem(Identifier directoryId)
        {
            return IsUnderDirs(directoryId, DictionaryHolder.SysDirs);
        }

        public bool IsUnderCommon(Identifier directoryId)
        {
            return IsUnderDirs(directoryId, DictionaryHolder.CommonDirs);
        }

        public bool IsUnderUser(Identifier directoryId)
        {
            return IsUnderDirs(directoryId, DictionaryHolder.UserDirs);
        }

        /// <summary>
        /// Copies every row of the source package's Directory table into this table. Columns 0 to 2
        /// are Directory, Directory_Parent and DefaultDir. Each row is enriched with the flags and
        /// resolved paths from the matching entry in msi.ParsedDirectories. A package without that
        /// table adds nothing.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            MsiTable table = msi.Msi.GetTable("directory");

            if (table != null)
                foreach (MsiRow row in table.Rows)
                {
                    // The as-casts give null for a non-string cell, which then reaches the
                    // Identifier and DefaultDir constructors.
                    string directory = row[0] as string;
                    string directoryParent = row[1] as string;
                    string defaultDir = row[2] as string;

                    var identifier = new Identifier(directory);

                    var record = new DirectoryRecord(identifier,
                                                     new Identifier(directoryParent),
                                                     new DefaultDir(defaultDir, false));

                    // Rows loaded from the package are marked RecordAction.Not. AddCustomActions
                    // excludes only Delete rows, so these rows still count as links there.
                    record.PersistAction = RecordAction.Not;
                    record.DirRealName = directory;

                    // Every table row must have a parsed directory entry with the same Id. A
                    // missing entry aborts the whole parse with KeyNotFoundException.
                    BusinessLayer.MsiParser.MsiDirectory md = msi.ParsedDirectories.FirstOrDefault(item => item.Id.Equals(directory));
                    if (md == null)
                        throw new KeyNotFoundException();

                    record.IsMsiDir = md.IsStandardDir;
                    record.IsMsmDir = md.IsMsmDir;

                    // The resolved path wins when present, and TargetPath is only the fallback.
                    // AllPaths keeps every target path so that GetDirectoryByPath and AddVirtDir
                    // can match any of them.
                    if (!string.IsNullOrEmpty(md.ResolvedPath))
                    {
                        record.Path = md.ResolvedPath;
                    }
                    else
                    {
                        record.Path = md.TargetPath;
                    }

                    record.AllPaths = md.AllTargetPaths;

                    Add(identifier, record);
                }
        }

        public void Parse(XDocument document)
        {
            OnParse(document);

            // Transforms (Mst) skip cabinet creation. Every other package type starts it right
            // after the directory tree has been parsed.
            if (DB.PackageType != PackageType.Mst)
            {
                DB.Media.StartCreateCab();
            }
        }

        #endregion

        /// <summary>
        /// For current directory, check if there are no files in user's part of file system to fix.
        /// </summary>
        /// <param name="treeItem"></param>
        private void CheckForUserPart(TreeItem treeItem)
        {
            // Adds a RemoveFile row for a tree directory that holds no files, is per-user, is not
            // itself one of the standard user directories, and is not excluded by the current
            // profile. The row is meant to cover an empty folder in the user's part of the file
            // system.
            Identifier child = treeItem.Record.DirectoryId;
            if (treeItem.Files == null || (treeItem.Files != null && treeItem.Files.Count() == 0))
            {
                if (IsPerUser(child))
                {
                    if (!ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
                    {
                        if (!DictionaryHolder.UserDirs.ContainsValue(child.ToString()))
                        {
                            // let's get the dirs real name.
                            string dirRealName = treeItem.Record.DefaultDir.Dir.PathName;
                            // A "." DefaultDir carries no usable folder name, so the directory
                            // identifier is used as the name instead.
                            if (dirRealName.StartsWith("."))
                            {
                                dirRealName = treeItem.Record.DirectoryId.ToString();
                            }
                            DB.RemoveFile.AddRecord(dirRealName, null, child);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// NOTE: Recursive method (ref column <i>Parent</i>).
        /// </summary>
        /// <param name="directoryId"></param>
        /// <param name="dirs"></param>
        /// <returns></returns>
        private bool IsUnderDirs(Identifier directoryId, Dictionary<string, string> dirs)
        {
            // TARGETDIR is never counted as being under any group. Any other directory counts if
            // it, or any ancestor before TARGETDIR, appears among the values of dirs.
            if ("TARGETDIR" == directoryId.ToString())
            {
                return false;
            }

            if (dirs.ContainsValue(directoryId.ToString()))
            {
                return true;
            }

            // Ancestors are compared with the TARGETDIR record by reference, so the walk ends on
            // reaching the root or on a null lookup.
            DirectoryRecord target = this["TARGETDIR"];
            DirectoryRecord parent = this[this[directoryId].Directory_Parent];

            // проходим по родителям до TARGETDIR
            while (parent != null && !ReferenceEquals(parent, target))
            {
                if (dirs.ContainsValue(parent.DirectoryId.ToString()))
                {
                    return true;
                }

                parent = this[parent.Directory_Parent];
            }

            return false;
        }

        /// <summary>
        /// Maps a packager key through MsiDirs to its MSI name when a mapping exists, and otherwise
        /// uses the key itself. It returns the stored key instance equal to that identifier, or
        /// null when the table has no such key.
        /// </summary>
        private Identifier FromExistingKey(string key)
        {
            string propertyValue;
            DictionaryHolder.MsiDirs.TryGetValue(key, out propertyValue);
            Identifier id = propertyValue == null ? new Identifier(key) : new Identifier(propertyValue);

            return Keys.FirstOrDefault(i => i == id);
        }

        /// <summary>
        /// Строит короткие имена по длинным
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parentDirectory"></param>
        /// <returns></returns>
        [Obsolete("ToDo: make obsolete.")]
        private static string GetShortName(string name, Identifier parentDirectory)
        {
            // Keeps at most 8 characters: a prefix, "~" and a counter kept per parent directory.
            // For example, "My Documents" loses the space to become "MyDocuments", counter 1 takes
            // 2 characters, and the 6-character prefix gives "MYDOCU~1".
            var shortName = name;

            // A name of 8 characters or fewer, with none of the listed characters, comes back
            // unchanged and is not upper-cased. For example, "bin" stays "bin".
            if (name.Length > 8 || ShortNameInvalidCharsRe.Match(name).Success)
            {
                shortName = ShortNameInvalidCharsRe.Replace(name, string.Empty);

                // Counters is static, so numbering per parent carries over all instances and calls
                // in the process and is never reset here.
                if (!Counters.ContainsKey(parentDirectory))
                {
                    Counters[parentDirectory] = 1;
                }

                const int totalFilenameLength = 8;
                short counterShort = Counters[parentDirectory];
                // The "+1" reserves room for the "~". A counter of 12 takes 3 characters and
                // leaves a 5-character prefix.
                int counterLength = counterShort.ToString().Length + 1;
                int subStringLength = totalFilenameLength - counterLength;

                // After stripping, a name can be shorter than the room left. For example, "a b c d
                // e" becomes "abcde", which is kept whole as "ABCDE~1".
                if (subStringLength > shortName.Length)
                {
                    subStringLength = shortName.Length;
                }

                string subString = shortName.Substring(0, subStringLength);
                string counter = "~";

                // The post-increment makes the next long name under the same parent get the next
                // number.
                shortName = string.Concat(subString, counter, Counters[parentDirectory]++).ToUpperInvariant();
            }

            return shortName;
        }

        /// <summary>
        /// Добавляет корневую директорию дерева (и при необходимости ее родителя).
        /// </summary>
        /// <param name="treeItem"></param>
        /// <returns></returns>
        private Identifier AddParent(TreeItem treeItem)
        {
            // If the node's name, after MsiDirs mapping, is already a key, that key is returned.
            // In that case the node is not given a Record or the IsAdded flag.
            Identifier existingId = FromExistingKey(treeItem.Name);

            if (!ReferenceEquals(existingId, null))
            {
                return existingId;
            }

            // Names without a DefaultDirs entry get ".", which places the directory where its
            // parent is.
            string defaultDirName = DictionaryHolder.DefaultDirs.ContainsKey(treeItem.Name) ? DictionaryHolder.DefaultDirs[treeItem.Name] : ".";
            var defaultDir = new DefaultDir(defaultDirName, true);

            // A ROOTDRIVE_ node without a DefaultDirs entry gets a generated name under TARGETDIR
            // instead of ".".
            if (defaultDirName.CompareTo(".") == 0 && treeItem.Name.StartsWith("ROOTDRIVE_"))
            {
                defaultDir = ShortNamesHelper.GetComplexDirectoryName(treeItem.Name, "TARGETDIR");
            }

            // The parent comes from SpecialParents when the name is listed there, and is TARGETDIR
            // otherwise.
            var parentId = new Identifier(DictionaryHolder.SpecialParents.ContainsKey(treeItem.Name) ? DictionaryHolder.SpecialParents[treeItem.Name] : "TARGETDIR", false);
            var record = new DirectoryRecord(new Identifier(treeItem.Name, false), parentId, defaultDir);

            string parentKey = parentId.ToString();
            // Makes sure the parent exists before the child is added. A parent that is also a
            // first-level tree node is added through a recursive AddParent. Any other missing
            // parent is added directly under TARGETDIR, and its name must then be a DefaultDirs
            // key, because the dictionary indexer throws otherwise.
            if (ReferenceEquals(FromExistingKey(parentKey), null))
            {
                if (!Root.Folders.ContainsKey(parentKey))
                {
                    Add(parentId,
                        new DirectoryRecord(parentId,
                                            Identifier.TARGETDIR,
                                            new DefaultDir(DictionaryHolder.DefaultDirs[parentKey], true)));
                }
                else
                {
                    AddParent(Root.Folders[parentKey]);
                }
            }

            // Setting Record and IsAdded lets AddRecord skip this node later, and gives children
            // the DirectoryId they need for AddDirectory.
            Add(record.DirectoryId, record);
            treeItem.Record = record;
            treeItem.IsAdded = true;

            return record.DirectoryId;
        }

        /// <summary>
        /// Добавляет директорию дерева, ее поддиректории и файлы (рекурсивно).
        /// </summary>
        /// <param name="treeItem"></param>
        /// <param name="parent"></param>
        private void AddDirectory(TreeItem treeItem, Identifier parent)
        {
            string dirName = treeItem.Name;

            if (GeneralConfiguration.MSITemplate.ContainsSpec(dirName, false))
            {
                Log.DebugFormat("{0}: '{1}'", Messages.GetText("DIR_FOUND"), dirName);
                dirName += "1";
            }

            // Rebuilds the node's path from its ancestors, stopping at Root, whose Name is null. A
            // TARGETDIR ancestor is replaced by the node's RootDrive. For example, nodes
            // "ProgramFilesFolder", "App" and "Bin" give "ProgramFilesFolder\App\Bin".
            string fullPath = treeItem.Name;
            for (TreeItem item = treeItem.Parent; item != null && item.Name != null; item = item.Parent)
            {
                fullPath = item.Name == "TARGETDIR" ? item.RootDrive + "\\" + fullPath : item.Name + "\\" + fullPath;
            }

            Identifier parentId = parent;
            dirName = DictionaryHolder.PackagerToMsi(fullPath);

            // Directories under a user directory start from TARGETDIR instead of the passed
            // parent. The parts loop below then picks the real parent.
            if (DictionaryHolder.IsUnderUserDir(fullPath))
            {
                parentId = Identifier.TARGETDIR;
            }

            // A path with several parts may need its intermediate directories created before the
            // last one. A single-part path skips straight to the final record.
            string[] parts = dirName.Split(Path.DirectorySeparatorChar);

            if (parts.Length > 1)
            {
                string partPath = string.Empty;

                for (int i = 0; i < parts.Length; i++)
                {
                    // Each part is matched against existing directories whose identifier contains
                    // the part's key, compared in lower case. At the first part any such candidate
                    // is accepted. At later parts the candidate's full path must also equal
                    // partPath, and that candidate then becomes the parent.
                    string dirKey = new Identifier(parts[i], false).ToString();
                    partPath = i > 0 ? partPath + "\\" + parts[i] : parts[i];

                    // A ROOTDRIVE_ prefix is swapped for its Property value so the path can be
                    // compared with GetFullPath results. For example, "ROOTDRIVE_D\Tools" with the
                    // value "D:\" becomes "D:\Tools".
                    if (partPath.StartsWith("ROOTDRIVE_"))
                    {
                        string rootDrive = fullPath.Substring(0, fullPath.IndexOf("\\"));
                        string rootDriveValue = DB.Property[rootDrive].Value;
                        partPath = partPath.Replace(rootDrive + "\\", rootDriveValue);
                    }

                    partPath = DictionaryHolder.MsiToPackager(partPath);

                    bool found = false;
                    IEnumerable<DirectoryRecord> candidates = DB.Directory.Values.Where(dir => dir.DirectoryId.ToString().ToLower().Contains(dirKey.ToLower()));

                    foreach (DirectoryRecord candidate in candidates)
                    {
                        if (i > 0)
                        {
                            string candidatePath = DB.Directory.GetFullPath(candidate.DirectoryId).ToLower();
                            if (candidatePath.CompareTo(partPath.ToLower()) != 0)
                            {
                                continue;
                            }

                            parentId = candidate.DirectoryId;
                            found = true;
                            break;
                        }

                        found = true;
                        break;
                    }

                    if (found)
                    {
                        continue;
                    }

                    // A part with no existing match gets a fresh unique key. A part listed in
                    // Predefinded takes its parent and DefaultDir from that list, and
                    // AddPredefinedParents fills in any missing ancestors.
                    DefaultDir defaultDir = null;
                    Identifier newKey = NewUniqueKey(parts[i]);
                    dirName = parts[i];

                    IEnumerable<DictionaryHolder.PreDefinedDirectories> predefined = DictionaryHolder.Predefinded.Where(dir => dir.Directory.ToLower().CompareTo(dirName.ToLower()) == 0);

                    if (predefined.Count() > 0)
                    {
                        DictionaryHolder.PreDefinedDirectories first = predefined.FirstOrDefault();
                        parentId = new Identifier(first.DirectoryParent, false);
                        defaultDir = new DefaultDir(first.DefaultDir, true);

                        AddPredefinedParents(first.DirectoryParent);
                    }
                    else if (i > 0 && parentId == Identifier.TARGETDIR)
                    {
                        // When the parent is still TARGETDIR past the first part, the code looks
                        // for a directory named after the previous part whose full path equals the
                        // parent path. If none is found, the previous part's identifier is used as
                        // the parent.
                        string parentPath = partPath.Substring(0, partPath.LastIndexOf("\\"));
                        var splitParent = new Identifier(parts[i - 1], false);

                        IEnumerable<DirectoryRecord> parents = DB.Directory.Values.Where(dir => dir.DirectoryId == splitParent && DB.Directory.GetFullPath(dir.DirectoryId).ToLower().CompareTo(parentPath.ToLower()) == 0);
                        parentId = parents.Count() > 0 ? parents.FirstOrDefault().DirectoryId : splitParent;
                    }

                    // Only intermediate parts are created in this loop. The last part is left in
                    // dirName for the final record below.
                    if (i != parts.Length - 1)
                    {
                        if (defaultDir == null)
                        {
                            defaultDir = ShortNamesHelper.GetComplexDirectoryName(dirName, parentId);
                        }

                        this[newKey] = new DirectoryRecord(newKey, parentId, defaultDir);
                        parentId = newKey;
                    }
                }
            }

            // If the final name is already a key and the path has a single part that resolves to
            // the same full path, nothing is added and the node stays unflagged. Any other clash
            // gets a unique key.
            var dirId = new Identifier(dirName, false);
            if (Keys.Contains(dirId))
            {
                if (parts.Length == 1 && GetFullPath(dirId).ToLower().CompareTo(fullPath.ToLower()) == 0)
                {
                    return;
                }

                dirId = NewUniqueKey(dirName);
            }

            // A predefined entry overrides the generated short name and the chosen parent, and its
            // ancestors are filled in.
            DefaultDir dirDefaultDir = ShortNamesHelper.GetComplexDirectoryName(dirName, parentId);
            IEnumerable<DictionaryHolder.PreDefinedDirectories> predefinedDirs = DictionaryHolder.Predefinded.Where(dir => dir.Directory.ToLower().CompareTo(dirName.ToLower()) == 0);

            if (predefinedDirs.Count() > 0)
            {
                DictionaryHolder.PreDefinedDirectories first = predefinedDirs.FirstOrDefault();
                parentId = new Identifier(first.DirectoryParent, false);
                dirDefaultDir = new DefaultDir(first.DefaultDir, true);

                AddPredefinedParents(first.DirectoryParent);
            }

            var record = new DirectoryRecord(dirId, parentId, dirDefaultDir);
            this[dirId] = record;

            // Storing the drive lets GetFullPath put "D:\" back in front of this directory's path
            // later.
            if (treeItem.RootDrive != null)
            {
                RootDrives[dirId] = treeItem.RootDrive;
            }

            treeItem.IsAdded = true;
            treeItem.Record = record;

            // This call needs treeItem.Record, so it must come after the assignment above.
            CheckForUserPart(treeItem);

            // Children are added depth-first under this directory's identifier, and then this
            // node's own files are handed to the File table.
            if (treeItem.Folders != null && treeItem.Folders.Count() > 0)
            {
                foreach (TreeItem child in treeItem.Folders.Values)
                {
                    AddDirectory(child, dirId);
                }
            }

            if (treeItem.Files != null && treeItem.Files.Count() > 0)
            {
                DB.File.AddFiles(treeItem.Files, dirId);
            }
        }

        /// <summary>
        /// Добавляет предопределенных родителей, пока не встретится уже существующий.
        /// </summary>
        /// <param name="parentDir"></param>
        private void AddPredefinedParents(string parentDir)
        {
            // Climbs the Predefinded chain from parentDir and adds a record for each missing step
            // until it reaches a name that is already a key. Every name on the way must appear in
            // Predefinded, because predefinedParent is dereferenced directly.
            bool parentExists = false;

            do
            {
                if (Keys.Contains(new Identifier(parentDir, false)))
                {
                    parentExists = true;
                }
                else
                {
                    string currentParent = parentDir;
                    DictionaryHolder.PreDefinedDirectories predefinedParent = DictionaryHolder.Predefinded.Where(dir => dir.Directory.ToLower().CompareTo(currentParent.ToLower()) == 0).FirstOrDefault();

                    // The indexer setter writes the record in place under the predefined Directory
                    // name.
                    this[new Identifier(predefinedParent.Directory, false)] = new DirectoryRecord(new Identifier(predefinedParent.Directory, false),
                                                                                                  new Identifier(predefinedParent.DirectoryParent, false),
                                                                                                  new DefaultDir(predefinedParent.DefaultDir, true));

                    if (Keys.Contains(new Identifier(predefinedParent.DirectoryParent, false)))
                    {
                        parentExists = true;
                    }
                    else
                    {
                        parentDir = predefinedParent.DirectoryParent;
                    }
                }
            } while (parentExists == false);
        }

        /// <summary>
        /// Splits an absolute path, converted to MSI form, into tree nodes below Root, creating
        /// only the nodes that are missing. It attaches the DirInfo's files to the last node and
        /// returns that node. The tree records the layout only; no directory records are created
        /// until AddParent or AddDirectory run.
        /// </summary>
        protected TreeItem AddRoot(DirInfo dir)
        {
            string path = dir.Path;

            // считаем, что у нас абсолютный путь
            Match match = DriveRe.Match(dir.Path);
            string driveLetter = string.Empty;
            // A path without a drive letter keeps "C:\" for the ROOTDRIVE comparison below, and
            // driveLetter stays empty.
            string rootDrivePath = "C:\\";

            if (match.Success)
            {
                driveLetter = match.Value;
                // For example, "d:" gives "D:\", which is compared below with the ROOTDRIVE
                // property case-insensitively.
                rootDrivePath = (driveLetter + "\\").ToUpper();
            }

            // работаем в терминах msi. пример 'SourceDir', 'APPLICATIONROOTDIRECTORY'
            string msi = DictionaryHolder.PackagerToMsi(path);

            // For example, a path that converts to "ProgramFilesFolder\App" yields the elements
            // "ProgramFilesFolder" and "App".
            string[] elements = msi.Split(Path.DirectorySeparatorChar);

            TreeItem curr = Root;
            
            for (int i = 0; i < elements.Length; i++)
            {
                string element = elements[i];

                // An element equal to the drive letter on a drive other than the ROOTDRIVE
                // property's is renamed, for example to "ROOTDRIVE_D". On first use it gets a
                // Property holding "D:\", a Directory row under TARGETDIR, and a type-51 custom
                // action that sets the directory from the property. The ROOTDRIVE property must
                // exist for the comparison to run.
                if (element.ToLower().CompareTo(driveLetter.ToLower()) == 0 && rootDrivePath.ToLower().CompareTo(DB.Property[new Identifier("ROOTDRIVE", false)].Value.ToLower()) != 0)
                {
                    element = "ROOTDRIVE_" + driveLetter.Substring(0, 1);
                    if (!DB.Property.ContainsKey(new Identifier(element, false)))
                    {
                        DB.Property.AddRecord(new Identifier(element, false), rootDrivePath);
                        DB.Directory.Add(new Identifier(element, false), new DirectoryRecord(new Identifier(element, false), Identifier.TARGETDIR, ShortNamesHelper.GetComplexDirectoryName(element, Identifier.TARGETDIR)));
                        DB.CustomAction.AddRecord("CA_Set_" + element, 51, new Identifier(element, false), "[" + element + "]");

                        // The action's sequence is the first number from 401 upward that no
                        // InstallExecuteSequence row uses. With 401 and 402 taken, it becomes 403.
                        int seq = 401;
                        bool done = false;
                        do
                        {
                            var sequence = seq;
                            IEnumerable<InstallExecuteSequenceRecord> input = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == sequence);
                            if (input != null && input.Count() > 0)
                            {
                                seq++;
                            }
                            else
                            {
                                done = true;
                            }
                        } while (done == false);

                        DB.InstallExecuteSequence.AddRecord("CA_Set_" + element, "Not REMOVE~=\"ALL\"", seq);
                    }
                }

                // Root - объект TreeItem, потому и по родителям ходим штатно
                curr.Folders = curr.Folders ?? new Dictionary<string, TreeItem>();
                // Nodes are keyed by element text exactly, so two paths that differ only in letter
                // case produce separate nodes.
                IDictionary<string, TreeItem> nextLevel = curr.Folders;

                if (!nextLevel.ContainsKey(element))
                {
                    nextLevel[element] = new TreeItem
                    {
                        Name = element,
                        Parent = curr
                    };
                }

                // Every node passed on a drive-letter path, Root included, gets the drive.
                // AddDirectory reads it back when a TARGETDIR node appears in a path.
                if (!String.IsNullOrEmpty(driveLetter))
                {
                    curr.RootDrive = driveLetter;
                }

                curr = nextLevel[element];
            }

            // A second AddRoot for the same path replaces the leaf's file list rather than merging
            // the two.
            curr.Files = dir.Files;

            if (!String.IsNullOrEmpty(driveLetter))
            {
                curr.RootDrive = driveLetter;
            }

            return curr;
        }

        /// <summary>
        /// Handles the ProfilesFolder root. It creates INSTALLDIR_USERPROFILE under AppDataFolder
        /// with a "." DefaultDir, making sure AppDataFolder exists in the same way AddParent does.
        /// A type-51 action then sets INSTALLDIR_USERPROFILE to "[%USERPROFILE]".
        /// </summary>
        private Identifier AddCustomAction(TreeItem treeItem)
        {
            var appData = new Identifier("AppDataFolder");
            var record = new DirectoryRecord(new Identifier("INSTALLDIR_USERPROFILE"), appData, new DefaultDir(".", true));

            string parentKey = appData.ToString();
            if (ReferenceEquals(FromExistingKey(parentKey), null))
            {
                if (!Root.Folders.ContainsKey(parentKey))
                {
                    Add(appData,
                        new DirectoryRecord(appData,
                                            Identifier.TARGETDIR,
                                            new DefaultDir(DictionaryHolder.DefaultDirs[parentKey], true)));
                }
                else
                {
                    AddParent(Root.Folders[parentKey]);
                }
            }

            Add(record.DirectoryId, record);
            treeItem.Record = record;
            treeItem.IsAdded = true;

            DB.CustomAction.AddRecord("CA_Set_INSTALLDIR_USERPROFILE", 51, record.DirectoryId, "[%USERPROFILE]");
            // Unlike the drive actions, this search runs downward from 999 to the first free
            // sequence. If 999 is taken, it becomes 998.
            int sequenceCounter = 999;
            bool done = false;

            IEnumerable<InstallExecuteSequenceRecord> inputData;
            do
            {
                var sequence = sequenceCounter;
                inputData = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == sequence);
                if (inputData != null && inputData.Count() > 0)
                {
                    sequenceCounter--;
                }
                else
                {
                    done = true;
                }
            } while (done == false);

            DB.InstallExecuteSequence.AddRecord("CA_Set_INSTALLDIR_USERPROFILE", "Not REMOVE~=\"ALL\"", sequenceCounter);

            return record.DirectoryId;
        }

        /// <summary>
        /// Does nothing unless UserProfileFolder is already a key. Otherwise it adds a type-51
        /// action setting it to "[%USERPROFILE]" at the first free sequence from 401 upward.
        /// </summary>
        public void AddUserProfileCustomAction()
        {
            var newParent = new Identifier("UserProfileFolder");
            IEnumerable<DirectoryRecord> records = DB.Directory.Values.Where(dir => dir.DirectoryId == newParent);
            if (records.Count() > 0)
            {
                DB.CustomAction.AddRecord("SetUserProfileFolder", 51, records.FirstOrDefault().DirectoryId, "[%USERPROFILE]");
                int seq = 401;
                bool done = false;
                do
                {
                    var sequence = seq;
                    IEnumerable<InstallExecuteSequenceRecord> input = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == sequence);
                    if (input != null && input.Count() > 0)
                    {
                        seq++;
                    }
                    else
                    {
                        done = true;
                    }
                } while (done == false);

                DB.InstallExecuteSequence.AddRecord("SetUserProfileFolder", "Not REMOVE~=\"ALL\"", seq);
            }
        }

        /// <summary>
        /// The node must be a direct child of Root stored under its own Name, because its subtree
        /// is read back through Root.Folders[treeItem.Name]. Each child subtree is added under the
        /// identifier that AddCustomAction or AddParent returned.
        /// </summary>
        protected void TraverseRootDirectories(TreeItem treeItem)
        {
            Identifier parentId = treeItem.Name == "ProfilesFolder" ? AddCustomAction(treeItem) : AddParent(treeItem);

            // A root with no subfolders or no files leaves Folders or Files null, which is why
            // both are checked.
            if (Root.Folders[treeItem.Name].Folders != null)
            {
                foreach (TreeItem root in Root.Folders[treeItem.Name].Folders.Values)
                {
                    AddDirectory(root, parentId);
                }
            }

            if (Root.Folders[treeItem.Name].Files != null)
            {
                var key = new Identifier(Root.Folders[treeItem.Name].Name);

                // Root files go to the existing identifier when present, otherwise to the
                // directory the root was resolved to.
                Identifier uniqueKey = ContainsKey(key) ? key : parentId;

                DB.File.AddFiles(Root.Folders[treeItem.Name].Files, uniqueKey);
            }
        }

        /// <summary>
        /// Makes sure TARGETDIR exists and logs the DefaultDirs map at debug level.
        /// </summary>
        protected void AddDefaultDirectories()
        {
            AddTargetDir();

            foreach (var kvp in DictionaryHolder.DefaultDirs)
            {
                Log.DebugFormat(Messages.GetText("DEFDIR_ATTR"), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Repeated calls are harmless, since TARGETDIR is added once with a null parent and
        /// "SourceDir" as its DefaultDir.
        /// </summary>
        public void AddTargetDir()
        {
            if (ContainsKey(Identifier.TARGETDIR))
            {
                return;
            }

            var targetDir = new DirectoryRecord(Identifier.TARGETDIR, Identifier.NULL, new DefaultDir("SourceDir", true));
            Add(targetDir.DirectoryId, targetDir);
        }

        /// <summary>
        /// Dumps every record and the directory and file counts, but only when debug logging is
        /// enabled.
        /// </summary>
        protected void AuxDebug()
        {
            if (!Log.IsDebugEnabled)
            {
                return;
            }

            foreach (DirectoryRecord directoryRecord in Values)
            {
                Log.Debug(directoryRecord.ToString());
            }

            Log.DebugFormat("{0}: {1}", Messages.GetText("DIRS_PARSED"), Count);
            Log.DebugFormat("{0}: {1}", Messages.GetText("FILES_PARSED"), DB.File.Count);
        }

        protected void UnderUserDirsRename()
        {
        }

        /// <summary>
        /// Removes non-necessary directories recursively.
        /// </summary>
        /// <param name="directory"></param>
        protected void RemoveRudimentDirs(string directory)
        {
            // Only marks rows with ToRemove; RemoveMarkedDirectories does the actual removal. A
            // directory with no unmarked child directories and no components is marked at once.
            // Otherwise its childless, component-free subdirectories are marked first and the
            // directory is checked again. For example, directory A whose only child B is empty is
            // marked together with B.
            Identifier key = new Identifier(directory);

            if (!ContainsKey(key))
            {
                return;
            }

            // try to delete directory with no children
            if (Values.Where(dir => dir.Directory_Parent == key && !dir.ToRemove).Count() == 0 && DB.Component.Values.Where(comp => comp.Directory == key).Count() == 0)
            {

                // The mark is set through DB.Directory, the shared table, not through this
                // instance.
                DB.Directory[key].ToRemove = true;
                return;
            }

            // try to delete subdirs with no children
            IEnumerable<DirectoryRecord> subDirs = Values.Where(dir => dir.Directory_Parent == key && !dir.ToRemove);

            // A subdirectory is marked only if it has no unmarked child directories and no
            // component points to it.
            foreach (DirectoryRecord subDir in subDirs)
            {
                Identifier dirId = subDir.DirectoryId;

                if (Values.Where(row => row.Directory_Parent == dirId && !row.ToRemove).Count() == 0 && DB.Component.Values.Where(comp => comp.Directory == dirId).Count() == 0)
                {
                    DB.Directory[dirId].ToRemove = true;
                }
            }

            // try to delete parent with no children
            if (Values.Where(dir => dir.Directory_Parent == key && !dir.ToRemove).Count() == 0)
            {
                if (DB.Component.Values.Where(comp => comp.Directory == key).Count() == 0)
                {
                    DB.Directory[key].ToRemove = true;
                }
            }
        }

        /// <summary>
        /// Removes directories marked.
        /// </summary>
        public void RemoveMarkedDirectories()
        {
            // Walks positions from the end, so removing a row does not shift the positions still
            // to be visited. A marked directory that a component still references is kept.
            int count = Count;

            for (int i = count - 1; i > 0; i--)
            {
                KeyValuePair<Identifier, DirectoryRecord> element = this.ElementAt(i);

                if (element.Value.ToRemove)
                {
                    var component = DB.Component.Values.FirstOrDefault(record => record.Directory == element.Key);

                    bool hasComponent = !(component == null);

                    if (!hasComponent)
                    {
                        Remove(element.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Recursive method.
        /// </summary>
        /// <param name="appId"></param>
        [Obsolete("This method is never used.")]
        protected void AppData2Remove(Identifier appId)
        {
            // Handles every subdirectory of appId, depth-first. For each one it adds an HKLM
            // registry value, a component keyed by that value, and a RemoveFile row for the
            // directory, then repeats the same steps for that subdirectory's children.
            IEnumerable<DirectoryRecord> subDirs = DB.Directory.Values.Where(record => record.Directory_Parent == appId);

            foreach (var subDir in subDirs)
            {
                Identifier registryId = DB.Registry.AddRecord(MSILayer.RegistryRoots.HKLM, @"Software\[Manufacturer]\[ProductName]\CU", subDir.DirectoryId.ToString(), "1", null);
                Identifier componentId = DB.Component.AddRecord(subDir.DirectoryId + "_CU", subDir.DirectoryId, registryId, MSILayer.ComponentAttributes.RegistryKeyPath);
                DB.Registry[registryId].Component_ = componentId;
                DB.RemoveFile.AddRecord(subDir.DirectoryId.ToString(), componentId, subDir.DirectoryId);

                AppData2Remove(subDir.DirectoryId);
            }
        }

        #region IDirectoryParseStrategy Members

        /// <summary>
        /// Gives an empty string for unknown identifiers rather than throwing.
        /// </summary>
        public string GetPath(Identifier dirId)
        {
            return ContainsKey(dirId) ? this[dirId].Path : string.Empty;
        }

        public DirectoryRecord GetDirectoryByPath(string directoryPath)
        {
            // Trailing backslashes are trimmed on both sides and the comparison ignores case, so
            // "C:\App\" finds a record whose Path is "c:\app". A record whose AllPaths is null
            // never matches, even if its Path would.
            directoryPath = directoryPath.TrimEnd('\\');

            return DB.Directory.Values.FirstOrDefault(delegate(DirectoryRecord item)
            {
                if (item.AllPaths != null)
                    return item.Path.TrimEnd('\\').Equals(directoryPath, StringComparison.InvariantCultureIgnoreCase) || item.AllPaths.Any(path => path.TrimEnd('\\').Equals(directoryPath, StringComparison.InvariantCultureIgnoreCase));
                return false;
            });
        }

        /// <summary>
        /// Uses the same matching rule as GetDirectoryByPath but returns every match. The result is
        /// a lazy query over DB.Directory.
        /// </summary>
        public IEnumerable<DirectoryRecord> GetDirectoriesByPath(string directoryPath)
        {
            directoryPath = directoryPath.TrimEnd('\\');

            return DB.Directory.Values.Where(delegate(DirectoryRecord item)
            {
                if (item.AllPaths != null)
                    return item.Path.TrimEnd('\\').Equals(directoryPath, StringComparison.InvariantCultureIgnoreCase) || item.AllPaths.Any(path => path.TrimEnd('\\').Equals(directoryPath, StringComparison.InvariantCultureIgnoreCase));
                return false;
            });
        }

        /// <summary>
        /// Builds a relative path from DefaultDir names, walking up to TARGETDIR or NULL. Ancestors
        /// with "." are skipped. For example, "Bin" under "App" under TARGETDIR gives "App\Bin",
        /// and TARGETDIR itself gives "".
        /// </summary>
        public string GetDirectoryIdPath(Identifier dirId)
        {
            string path = "";
                    
            Identifier current = dirId;

            if (current == Identifier.TARGETDIR)
            {
                return path;
            }

            Identifier parent = DB.Directory[current].Directory_Parent;

            // A DefaultDir without a parsed Dir falls back to its ToString text.
            path = DB.Directory[current].DefaultDir.Dir != null ? DB.Directory[current].DefaultDir.Dir.PathName : DB.Directory[current].DefaultDir.ToString();

            while (parent != Identifier.TARGETDIR && parent != Identifier.NULL)
            {
                DefaultDir dir = DB.Directory[parent].DefaultDir;

                if (dir.Dir != null)
                {
                    var dirName = dir.Dir.PathName;
                    if (!dirName.Equals(".", StringComparison.OrdinalIgnoreCase))
                    {
                        path = ZlpPathHelper.Combine(dir.Dir.PathName, path);
                    }
                }
                else
                {
                    path = ZlpPathHelper.Combine(dir.ToString(), path);
                }

                current = parent;
                parent = DB.Directory[current].Directory_Parent;
            }

            return path;
        }

        /// <summary>
        /// Any exception, a missing key included, is reported as "not per-user".
        /// </summary>
        public bool IsPerUser(Identifier directoryId)
        {
            try
            {
                return this[directoryId] != null ? this[directoryId].UnderUser : false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region IDirectoryParseStrategy Members

        /// <summary>
        /// Adds a directory that only needs to exist. It gets a unique key with TARGETDIR as the
        /// default parent, a CreateDir component, and a CreateFolder row linking the two. Per-user
        /// folders may also get a RemoveFile row through IsUserPart.
        /// </summary>
        protected void AddEmptyFolder(string directoryId, string directoryParent, string defaultDir, string fullPath, bool perUser, bool isMsiDir)
        {
            Identifier uniqueKey = new Identifier(directoryId);
            if (Keys.Contains(uniqueKey))
            {
                uniqueKey = NewUniqueKey(directoryId);
            }

            Identifier parent = !String.IsNullOrEmpty(directoryParent) ? new Identifier(directoryParent) : Identifier.NULL;
            DefaultDir dir = new DefaultDir(defaultDir, true);

            if (uniqueKey != Identifier.TARGETDIR && parent == Identifier.NULL)
            {
                parent = Identifier.TARGETDIR;
            }

            var record = new DirectoryRecord(uniqueKey, parent, dir, fullPath, perUser, directoryId, isMsiDir);

            this[uniqueKey] = record;

            Identifier compId = DB.Component.AddCreateDir(directoryId, uniqueKey, new Identifier(""), perUser);

            DB.CreateFolder.AddRecord(uniqueKey, compId);

            IsUserPart(directoryId, perUser, null);
        }

        /// <summary>
        /// Adds a RemoveFile row for a per-user directory with no files. Directories listed as
        /// msi_dir in the MSI template and profiles that exclude user folders are skipped.
        /// </summary>
        private static void IsUserPart(DirInfo dirInfo)
        {
           string uniqueKey = dirInfo.DirectoryId;

            if (dirInfo.PerUser)
            {
                if (dirInfo.Files == null || (dirInfo.Files != null && dirInfo.Files.Count() == 0))
                {
                    IEnumerable<XElement> msidirs = SystemData.MsiTemplate.Descendants("msi_dir").Where(dir => dir.Attribute("Directory_id").Value == uniqueKey);
                    if (msidirs.Count() > 0)
                    {
                        return;
                    }

                    if (!ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
                    {
                        DB.RemoveFile.AddRecord(uniqueKey, null, new Identifier(uniqueKey));
                    }
                }
            }
        }
        
        /// <summary>
        /// Applies the same RemoveFile rule to every record with UnderUser set and SubDir cleared.
        /// Here "no files" is judged from the Component and File tables rather than from a passed
        /// file list.
        /// </summary>
        public static void IsUserPartNoSubs()
        {
            IEnumerable<DirectoryRecord> records = DB.Directory.Values.Where(dir => dir.SubDir == false && dir.UnderUser == true);

            foreach (DirectoryRecord dir in records)
            {
                string uniqueKey;
                Identifier dirId = dir.DirectoryId;

                // A directory counts as fileless when it has no component, or when none of its
                // components owns a File row.
                if (DB.Component.Values.Where(row => row.Directory == dirId).Count() == 0 || !DB.Component.Values.Any(row => row.Directory == dirId && DB.File.Values.Any(file => file.Component_ == row.Component)))
                {
                    uniqueKey = dirId.ToString();

                    IEnumerable<XElement> msidirs = SystemData.MsiTemplate.Descendants("msi_dir").Where(row => row.Attribute("Directory_id").Value == uniqueKey);
                    if (msidirs.Count() > 0)
                    {
                        continue;
                    }

                    if (!ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
                    {
                        DB.RemoveFile.AddRecord(uniqueKey, null, new Identifier(uniqueKey));
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same rule as the DirInfo version, with the values passed separately. A null or
        /// empty file list counts as "no files".
        /// </summary>
        public static void IsUserPart(string directoryId, bool perUser, IEnumerable<FileInfo> files = null)
        {
            string uniqueKey = directoryId;

            if (perUser)
            {
                if (files == null || (files != null && files.Count() == 0))
                {
                    IEnumerable<XElement> msidirs = SystemData.MsiTemplate.Descendants("msi_dir").Where(dir => dir.Attribute("Directory_id").Value == uniqueKey);
                    if (msidirs.Count() > 0)
                    {
                        return;
                    }

                    if (!ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
                    {
                        DB.RemoveFile.AddRecord(uniqueKey, null, new Identifier(uniqueKey));
                    }
                }
            }
        }

        /// <summary>
        /// Если директория отсутствует, добавляется всех ее родителей в Directory.idt и компоненты
        /// (рекурсивно).
        ///
        /// Если директория существует, добавится только родительская директория для текщей, так как 
        /// папка с файлами может лежать в ней и нам это важно знать.
        ///
        /// </summary>
        /// <param name="dirInfo">информации о директории для добавления (метод -- хак!)</param>
        /// <returns></returns>
        public Identifier AddDir(DirInfo dirInfo)
        {
            // A custom directory goes to its registered parser and returns NULL, without adding a
            // record here.
            if (dirInfo.IsCustomDir)
            {
                AddCustomDir(dirInfo);
                return Identifier.NULL;
            }

            var uniqueKey = new Identifier(dirInfo.DirectoryId);
            // An existing TARGETDIR is returned as is, so it is never duplicated.
            if (ContainsKey(uniqueKey) && uniqueKey == Identifier.TARGETDIR)
            {
                return Identifier.TARGETDIR;
            }

            // Any clash with an existing directory, a Property row, or a property from the diff
            // model that applies to this package gets a unique key instead.
            if (Keys.Contains(uniqueKey) || DB.Property.ContainsKey(uniqueKey) || (GeneralConfiguration.DiffFileModel != null
                    && GeneralConfiguration.DiffFileModel.AppSettings.Properties.Where(found => found.Name == uniqueKey.ToString() && found.IsApplyedToCurrentPackage()).Any()))
            {
                uniqueKey = NewUniqueKey(dirInfo.DirectoryId);
            }

            // The test matches identifiers of exactly one character followed by "DRIVE", such as
            // "DDRIVE", but not "ROOTDRIVE". When the path starts with a drive letter and the
            // property is new, the property, a type-51 action and its sequence (the first free one
            // from 401) are added.
            if (dirInfo.DirectoryId.Contains("DRIVE") && dirInfo.DirectoryId.Substring(1).CompareTo("DRIVE") == 0)
            {
                Match m = DriveRe.Match(dirInfo.Path);
                if (m.Success && !DB.Property.ContainsKey(new Identifier(dirInfo.PropertyName)))
                {
                    DB.Property.AddRecord(new Identifier(dirInfo.PropertyName), dirInfo.PropertyValue);
                    DB.CustomAction.AddRecord("CA_Set_" + dirInfo.DirectoryId, 51, new Identifier(dirInfo.DirectoryId), "[" + dirInfo.PropertyName + "]");

                    int seq = 401;
                    bool done = false;
                    do
                    {
                        var sequence = seq;
                        IEnumerable<InstallExecuteSequenceRecord> input = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == sequence);
                        if (input != null && input.Count() > 0)
                        {
                            seq++;
                        }
                        else
                        {
                            done = true;
                        }
                    } while (done == false);

                    DB.InstallExecuteSequence.AddRecord("CA_Set_" + dirInfo.DirectoryId, "Not REMOVE~=\"ALL\"", seq);
                }
            }

            Identifier parent = string.IsNullOrEmpty(dirInfo.DirectoryParent) ? Identifier.NULL : new Identifier(dirInfo.DirectoryParent);

            // The custom action is copied field by field only when an Action name is given;
            // otherwise it stays default.
            CustomActionStruct action = default(CustomActionStruct);

            if (!string.IsNullOrEmpty(dirInfo.DirCustomAction.Action))
            {
                action.Action = dirInfo.DirCustomAction.Action;
                action.Condition = dirInfo.DirCustomAction.Condition;
                action.Sequence = dirInfo.DirCustomAction.Sequence;
                action.Source = dirInfo.DirCustomAction.Source;
                action.Target = dirInfo.DirCustomAction.Target;
                action.Type = dirInfo.DirCustomAction.Type;
            }

            if (uniqueKey != Identifier.TARGETDIR && parent == Identifier.NULL)
            {
                parent = Identifier.TARGETDIR;
            }

            var record = new DirectoryRecord(uniqueKey, parent, new DefaultDir(dirInfo.DefDir, true), dirInfo.Path, dirInfo.PerUser, dirInfo.DirectoryId, action, dirInfo.CompAttr, dirInfo.IsMsiDir);

            // The indexer overwrites any record already stored under uniqueKey.
            this[uniqueKey] = record;

            IsUserPart(dirInfo);

            // Files are added under the final key, which may differ from dirInfo.DirectoryId after
            // a clash.
            if (dirInfo.Files != null && dirInfo.Files.Any())
            {
                DB.File.AddFiles(dirInfo.Files, uniqueKey);
            }

            return uniqueKey;
        }

        /// <summary>
        /// Uses the Set* fields of the DirInfo. A new key gets a record under its parent,
        /// defaulting to TARGETDIR. An existing key whose SetId equals DirectoryId only has its
        /// custom action and component attribute updated. An existing key with a different SetId is
        /// left unchanged. In every case the files are added under the key.
        /// </summary>
        public Identifier AddDirNoSubs(DirInfo dirInfo)
        {
            if (dirInfo.IsCustomDir)
            {
                AddCustomDir(dirInfo);
                return Identifier.NULL;
            }

            var uniqueKey = new Identifier(dirInfo.SetId);

            bool exists = Keys.Contains(uniqueKey);
            bool sameId = dirInfo.DirectoryId.CompareTo(dirInfo.SetId) == 0;

            if (!exists || sameId)
            {
                Identifier parent = string.IsNullOrEmpty(dirInfo.SetParent) ? Identifier.NULL : new Identifier(dirInfo.SetParent);

                var action = new CustomActionStruct();

                if (!string.IsNullOrEmpty(dirInfo.DirCustomAction.Action))
                {
                    action.Action = dirInfo.DirCustomAction.Action;
                    action.Condition = dirInfo.DirCustomAction.Condition;
                    action.Sequence = dirInfo.DirCustomAction.Sequence;
                    action.Source = dirInfo.DirCustomAction.Source;
                    action.Target = dirInfo.DirCustomAction.Target;
                    action.Type = dirInfo.DirCustomAction.Type;
                }

                if (!exists)
                {
                    if (uniqueKey != Identifier.TARGETDIR && parent == Identifier.NULL)
                    {
                        parent = Identifier.TARGETDIR;
                    }

                    var record = new DirectoryRecord
                        (uniqueKey, parent, new DefaultDir(dirInfo.SetDefDir, true), dirInfo.SetPath,
                         dirInfo.PerUser, dirInfo.SetId, action, dirInfo.CompAttr, false, dirInfo.IsMsiDir);
                    this[uniqueKey] = record;
                }
                else
                {
                    this[uniqueKey].CustomAction = action;
                    this[uniqueKey].ComponentAttribute = dirInfo.CompAttr;
                }
            }

            if (dirInfo.Files != null && dirInfo.Files.Count() > 0)
            {
                bool check = ProfileConfiguration.CurrentProfile.IsCheckForAssemblies;

                // Assembly checking is switched on only for this file batch when MsiAssemblyOn is
                // "1". The profile's previous value is restored afterwards.
                if (dirInfo.MsiAssemblyOn.CompareTo("1") == 0)
                {
                    ProfileConfiguration.CurrentProfile.IsCheckForAssemblies = true;
                }

                DB.File.AddFilesNoSubs(dirInfo.Files, uniqueKey, dirInfo.Path);
                
                ProfileConfiguration.CurrentProfile.IsCheckForAssemblies = check;
            }

            return uniqueKey;
        }

        /// <summary>
        /// Like AddDir(DirInfo), but only an existing directory key causes a unique key. Custom
        /// directories are not special-cased, and files are used only to decide on a RemoveFile
        /// row, not added to the File table.
        /// </summary>
        public Identifier AddDir(string directoryId, string directoryParent, string defDir, string path, bool perUser, string propertyName, string propertyValue, IEnumerable<FileInfo> files, CustomActionStruct customAction, int componentAttribute, bool isMsiDir)
        {
            var uniqueKey = new Identifier(directoryId);
            if (Keys.Contains(uniqueKey))
            {
                uniqueKey = NewUniqueKey(directoryId);
            }

            // Uses the same one-letter-plus-"DRIVE" rule as AddDir(DirInfo). Here the type-51
            // action targets the possibly renamed uniqueKey.
            if (directoryId.Contains("DRIVE") && directoryId.Substring(1).CompareTo("DRIVE") == 0)
            {
                Match m = DriveRe.Match(path);
                if (m.Success && !DB.Property.ContainsKey(new Identifier(propertyName)))
                {
                    DB.Property.AddRecord(new Identifier(propertyName), propertyValue);
                    DB.CustomAction.AddRecord("CA_Set_" + directoryId, 51, uniqueKey, "[" + propertyName + "]");

                    int seq = 401;
                    bool done = false;
                    do
                    {
                        var sequence = seq;
                        IEnumerable<InstallExecuteSequenceRecord> input = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == sequence);
                        if (input != null && input.Count() > 0)
                        {
                            seq++;
                        }
                        else
                        {
                            done = true;
                        }
                    } while (done == false);

                    DB.InstallExecuteSequence.AddRecord("CA_Set_" + directoryId, "Not REMOVE~=\"ALL\"", seq);
                }
            }

            Identifier parent = string.IsNullOrEmpty(directoryParent) ? Identifier.NULL : new Identifier(directoryParent);

            CustomActionStruct action = new CustomActionStruct();

            if(!string.IsNullOrEmpty(customAction.Action))
            {
                action = customAction;
            }

            if (uniqueKey != Identifier.TARGETDIR && parent == Identifier.NULL)
            {
                parent = Identifier.TARGETDIR;
            }

            var record = new DirectoryRecord(uniqueKey, parent, new DefaultDir(defDir, true), path, perUser, directoryId, action, componentAttribute, isMsiDir);

            this[uniqueKey] = record;

            IsUserPart(directoryId, perUser, files);

            return uniqueKey;
        }

        /// <summary>
        /// Only runs when AddFiles is applied. For each directory that carries a custom action, the
        /// action is emitted only if some non-deleted component, IniFile, subdirectory, RemoveFile
        /// or RemoveIniFile row refers to that directory.
        /// </summary>
        public void AddCustomActions()
        {
            if (!DB.IsOptionApplied(TransformUpdate.AddFiles))
            {
                return;
            }

            IEnumerable<DirectoryRecord> records = DB.Directory.Values.Where(dir => !string.IsNullOrEmpty(dir.CustomAction.Action));

            foreach (DirectoryRecord rec in records)
            {
                Identifier parentId = rec.DirectoryId;

                bool componentLink = DB.Component.Values.Any(comp => comp.PersistAction != RecordAction.Delete && comp.Directory == parentId);

                bool iniLink = DB.IniFile.Values.Any(ini => ini.PersistAction != RecordAction.Delete && ini.DirProperty == parentId);

                bool dirLink = DB.Directory.Values.Any(subdir => subdir.PersistAction != RecordAction.Delete && subdir.Directory_Parent == parentId);

                bool remFileLink = DB.RemoveFile.Values.Any(remfile => remfile.PersistAction != RecordAction.Delete && remfile.DirProperty == parentId);

                bool remIniFileLink = DB.RemoveIniFile.Values.Any(remini => remini.PersistAction != RecordAction.Delete && remini.DirProperty == parentId);

                if (componentLink || iniLink || dirLink || remFileLink || remIniFileLink)
                {
                    DB.CustomAction.AddRecord(rec.CustomAction.Action, Convert.ToInt16(rec.CustomAction.Type), rec.CustomAction.Source, rec.CustomAction.Target);
                    // The Sequence text is read from character 2 onward as the action to anchor
                    // on, and its first character as the search direction. For "A_CostFinalize"
                    // the anchor is CostFinalize and an "A" searches upward.
                    string actBase = rec.CustomAction.Sequence.Substring(2);

                    bool order = rec.CustomAction.Sequence.Substring(0, 1) == "A";
                    List<InstallExecuteSequenceRecord> actions = DB.InstallExecuteSequence.Values.Where(inst => inst.Action.ToString() == actBase).ToList();
                    // Without an anchor row, the search starts at 999 for CostFinalize and at 401
                    // otherwise. An anchor row with a null sequence starts at 0.
                    int seq = actBase.Equals("CostFinalize", StringComparison.Ordinal) ? 999 : 401;
                    if (actions.Any())
                    {
                        var action = actions.FirstOrDefault();
                        if (action != null)
                        {
                            seq = action.Sequence.HasValue ? action.Sequence.Value : 0;
                        }
                    }

                    // Starting from the anchor's own sequence, the search moves up for "A" and
                    // down for any other first character until it reaches a free number. With
                    // CostFinalize at 1000 and "A", 1001 is used if free.
                    bool done = false;
                    do
                    {
                        var sequence = seq;
                        IEnumerable<InstallExecuteSequenceRecord> input = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == sequence);
                        if (input.Any())
                        {
                            if (order)
                            {
                                seq++;
                            }
                            else
                            {
                                seq--;
                            }
                        }
                        else
                        {
                            done = true;
                        }
                    } while (done == false);

                    DB.InstallExecuteSequence.AddRecord(rec.CustomAction.Action, rec.CustomAction.Condition, seq);
                }
            }
        }

        /// <summary>
        /// Returns null unless the machine configuration is loaded, lists a custom directory with
        /// this full path (ignoring case), and the MSI template defines that directory id. Missing
        /// parents are added first through TryAddCustomDirByID, and the record's Path is taken from
        /// the machine configuration.
        /// </summary>
        public DirectoryRecord TryAddCustomDirByPath(string dirPath)
        {
            if (!TargetConfig.IsLoaded) return null;

            MachineDirectory idDir = TargetConfig.MachineConfig.CustomDirectories.FirstOrDefault(directory => directory.FullPath.Equals(dirPath, StringComparison.InvariantCultureIgnoreCase));
            if (idDir == null) return null;

            BusinessLayer.Utils.MsiTemplate.MsiDirectory msiDir = GeneralConfiguration.MSITemplate.MsiDirectories.FirstOrDefault(directory => directory.DirectoryID.Equals(idDir.DirId, StringComparison.InvariantCulture));
            if (msiDir == null) return null;

            DirectoryRecord record = new DirectoryRecord(msiDir.DirectoryID, msiDir.DirectoryParent, new DefaultDir(msiDir.DefaultDir, true));
            
            if (!Keys.Contains(new Identifier(msiDir.DirectoryParent)))
                TryAddCustomDirByID(msiDir.DirectoryParent);

            record.Path = idDir.FullPath;
            this[new Identifier(msiDir.DirectoryID)] = record;

            return record;
        }

        /// <summary>
        /// Uses the same steps as TryAddCustomDirByPath, but looks the directory up by id with
        /// ordinal comparison. Recursion up the parent chain stops at the first parent that is
        /// already a key or that the configuration does not list.
        /// </summary>
        private DirectoryRecord TryAddCustomDirByID(string dirID)
        {
            if (!TargetConfig.IsLoaded) return null;

            MachineDirectory idDir = TargetConfig.MachineConfig.CustomDirectories.FirstOrDefault(directory => directory.DirId.Equals(dirID, StringComparison.InvariantCulture));
            if (idDir == null) return null;

            BusinessLayer.Utils.MsiTemplate.MsiDirectory msiDir = GeneralConfiguration.MSITemplate.MsiDirectories.FirstOrDefault(directory => directory.DirectoryID.Equals(idDir.DirId, StringComparison.InvariantCulture));
            if (msiDir == null) return null;

            DirectoryRecord record = new DirectoryRecord(msiDir.DirectoryID, msiDir.DirectoryParent, new DefaultDir(msiDir.DefaultDir, true));

            if (!Keys.Contains(new Identifier(msiDir.DirectoryParent)))
                TryAddCustomDirByID(msiDir.DirectoryParent);

            record.Path = idDir.FullPath;

            this[new Identifier(msiDir.DirectoryID)] = record;

            return record;

        }

        /// <summary>
        /// Maps stored ComponentAttribute bits to component attributes: 8 gives Transitive, 16
        /// gives NeverOverwrite and 256 gives Win64. Per-user directories get RegistryKeyPath
        /// instead of the first two. For example, a stored value of 264 on a machine directory
        /// gives Transitive|Win64.
        /// </summary>
        public ComponentAttributes GetComponentAttribute(Identifier dirId)
        {
            ComponentAttributes result = (ComponentAttributes)0;

            // определяем атрибут для компонента и строим правила компонента
            // атрибут компонета и пути пока статичны
            // 256 = Component is always 64-bit

            if (dirId == Identifier.TARGETDIR)
            {
                // Asking for TARGETDIR also adds it when missing, as a standard directory pointing
                // at the expanded "%SystemDrive%\". It always returns no attributes.
                if (!ContainsKey(dirId))
                {
                    DirectoryRecord record = new DirectoryRecord(Identifier.TARGETDIR, Identifier.NULL, new DefaultDir("SOURCEDIR", true), EnvironmentVariables.TryToExpandEnvVar(@"%SystemDrive%\"), false, Identifier.TARGETDIR.ToString(), default(CustomActionStruct), 0, true);
                    this[Identifier.TARGETDIR] = record;
                }
                return result;
            }

            int attr = this[dirId] != null ? this[dirId].ComponentAttribute : 0;

            if (IsPerUser(dirId))
            {
                result = ComponentAttributes.RegistryKeyPath;
            }
            else
            {
                if ((attr & 8) == 8)
                {
                    result = result | ComponentAttributes.Transitive;
                }

                if ((attr & 16) == 16)
                {
                    result = result | ComponentAttributes.NeverOverwrite;
                }
            }

            if ((attr & 256) == 256)
            {
                result = result | ComponentAttributes.Win64;
            }

            return result;
        }


        #endregion

        /// <summary>
        /// Adds RemoveFile records for user directories that have none.
        /// </summary>
        protected void UserPartDirsToRemove()
        {
            // Only runs when AddFiles is applied. Each per-user directory without a RemoveFile row
            // gets one, unless its real name is a SystemFolders name or the profile excludes user
            // folders.
            if (!DB.IsOptionApplied(TransformUpdate.AddFiles))
            {
                return;
            }

            IEnumerable<DirectoryRecord> userDirs = Values.Where(dir => dir.UnderUser);

            foreach (DirectoryRecord userDir in userDirs)
            {
                Identifier directoryId = userDir.DirectoryId;

                int removeCount = DB.RemoveFile.Values.Where(row => row.DirProperty == directoryId).Count();

                if (removeCount > 0)
                {
                    continue;
                }

                string dirRealName = userDir.DirRealName;

                if (!Enum.GetNames(typeof(SystemFolders)).Contains(dirRealName) && !ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
                {
                    DB.RemoveFile.AddRecord(dirRealName, null, directoryId);
                }
            }
        }

        /// <summary>
        /// Добавляет цепочку директорий для пути, используя уже существующие директории с наиболее длинным совпадающим путем.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public Identifier AddVirtDir(string path)
        {
            Identifier result = Identifier.NULL;
            Identifier parentKey = Identifier.NULL;
            // Collects every stored path that is a case-insensitive prefix of the requested path.
            // The longest one, the first on a tie, becomes the starting parent, and its text is
            // stripped from the path. For example, "C:\Apps\Tool\Bin" with an existing "C:\Apps"
            // leaves "Tool\Bin" to create.
            var existingPaths = new List<DirIdPath>();
            string currentPath = "";

            foreach (DirectoryRecord record in Values)
            {
                foreach (string existingPath in record.AllPaths)
                {
                    if (path.StartsWith(existingPath, StringComparison.OrdinalIgnoreCase))
                    {
                        existingPaths.Add(new DirIdPath { Id = record.DirectoryId, Path = existingPath });
                    }
                }
            }

            if (existingPaths.Any())
            {
                int maxLength = existingPaths.Max(item => item.Path.Length);
                DirIdPath longest = existingPaths.FirstOrDefault(item => item.Path.Length == maxLength);

                result = longest.Id;
                parentKey = longest.Id;
                path = path.Replace(longest.Path, string.Empty).TrimStart('\\');
                currentPath = longest.Path.ToLower();
            }

            // Empty entries are dropped, so doubled or trailing backslashes do not create empty
            // directories.
            string[] parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string part in parts)
            {
                bool found = false;
                // A drive part such as "C:" becomes "c:\" so it can match a record's Path. Other
                // parts are appended to the lower-cased running path.
                string partName = (part.EndsWith(":") ? part + "\\" : part).ToLower();
                currentPath = string.IsNullOrEmpty(currentPath) ? partName : ZlpPathHelper.Combine(currentPath, partName);

                if (part.EndsWith(":"))
                {
                    foreach (DirectoryRecord record in Values)
                    {
                        string recordPath = record.Path.ToLower();
                        if (partName.CompareTo(recordPath) == 0)
                        {
                            parentKey = record.DirectoryId;
                            found = true;
                            break;
                        }
                    }

                    // An unknown drive gets a unique "CDRIVE"-style key under TARGETDIR. If the
                    // "C_DRIVE" property does not exist yet, it is added with "C:\" along with a
                    // type-51 action at the first free sequence from 401.
                    if (!found)
                    {
                        string driveDir = part.Substring(0, 1) + "DRIVE";
                        string driveProperty = part.Substring(0, 1) + "_DRIVE";
                        parentKey = NewUniqueKey(driveDir);

                        if (!DB.Property.ContainsKey(new Identifier(driveProperty, false)))
                        {
                            DB.Property.AddRecord(new Identifier(driveProperty, false), part + "\\");
                            DB.CustomAction.AddRecord("CA_Set_" + driveDir, 51, new Identifier(driveDir, false), "[" + driveProperty + "]");

                            int seq = 401;
                            bool done = false;
                            do
                            {
                                var sequence = seq;
                                IEnumerable<InstallExecuteSequenceRecord> input = DB.InstallExecuteSequence.Values.Where(inst => inst.Sequence == sequence);
                                if (input != null && input.Count() > 0)
                                {
                                    seq++;
                                }
                                else
                                {
                                    done = true;
                                }
                            } while (done == false);

                            DB.InstallExecuteSequence.AddRecord("CA_Set_" + driveDir, "Not REMOVE~=\"ALL\"", seq);
                        }

                        this[parentKey] = new DirectoryRecord(parentKey, Identifier.TARGETDIR, new DefaultDir(driveDir, true), part + "\\", false, driveDir, default(CustomActionStruct), 0, false);
                    }

                    result = parentKey;
                }
                else
                {
                    // Only children of the current parent are searched, matched by their full Path
                    // against the running path.
                    foreach (DirectoryRecord record in Values.Where(dir => dir.Directory_Parent == parentKey))
                    {
                        string recordPath = record.Path.ToLower();
                        if (currentPath.CompareTo(recordPath) == 0)
                        {
                            parentKey = record.DirectoryId;
                            found = true;
                            break;
                        }
                    }

                    result = parentKey;

                    // A missing part becomes a new record with a generated short name, storing the
                    // lower-cased running path as its Path. It then becomes the parent for the
                    // next part.
                    if (!found)
                    {
                        Identifier newKey = NewUniqueKey(part);
                        DefaultDir defaultDir = ShortNamesHelper.GetComplexDirectoryName(part, parentKey);

                        // A part with no matched prefix and no drive would have a NULL parent,
                        // which is replaced by TARGETDIR.
                        if (newKey != Identifier.TARGETDIR && parentKey == Identifier.NULL)
                        {
                            parentKey = Identifier.TARGETDIR;
                        }

                        this[newKey] = new DirectoryRecord(newKey, parentKey, defaultDir, currentPath, false, part, default(CustomActionStruct), 0, false);
                        parentKey = newKey;
                        result = parentKey;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only works when AddFiles is applied and INSTALLDIR is not yet a key. It adds INSTALLDIR
        /// with a "." DefaultDir and the parent's Path, so it points at the parent's location. It
        /// returns whether the record was added.
        /// </summary>
        public bool AddInstallDir(Identifier parent)
        {
            if (!DB.IsOptionApplied(TransformUpdate.AddFiles))
            {
                return false;
            }

            if (ContainsKey(Identifier.INSTALLDIR))
            {
                return false;
            }

            var installDir = new DirectoryRecord(Identifier.INSTALLDIR, parent, new DefaultDir(".", true));
            installDir.Path = this[parent].Path;
            this[Identifier.INSTALLDIR] = installDir;

            return true;
        }

        /// <summary>
        /// Only works when AddFiles is applied. The factory picks a parser by DirectoryId, and
        /// nothing happens if either the factory or the parser is null.
        /// </summary>
        private void AddCustomDir(DirInfo dirInfo)
        {
            if (!DB.IsOptionApplied(TransformUpdate.AddFiles))
            {
                return;
            }

            if (_customDirParserFactory != null)
            {
                ICustomDirParser parser = _customDirParserFactory.Create(dirInfo.DirectoryId);
                if (parser != null)
                {
                    parser.Parse(dirInfo);
                }
            }
        }

        /// <summary>
        /// A node in the path tree built by AddRoot. Root has neither Name nor Parent, and every
        /// other node has both set. Record and IsAdded are filled in once AddParent or AddDirectory
        /// turns the node into a Directory row.
        /// </summary>
        protected class TreeItem
        {
            public TreeItem Parent { get; set; }

            /// <summary>
            /// имя папки
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// подпапки (имя, объект)
            /// </summary>
            public IDictionary<string, TreeItem> Folders { get; set; }

            /// <summary>
            /// файлы в папке
            /// </summary>
            public IEnumerable<FileInfo> Files { get; set; }

            /// <summary>
            /// Используется как проверка на добавленные в Directory.idt папки.
            /// </summary>
            public bool IsAdded { get; set; }

            /// <summary>
            /// Directory.idt объект
            /// </summary>
            public DirectoryRecord Record { get; set; }

            /// <summary>
            /// Holds a drive designator such as "D:", set by AddRoot. AddDirectory uses it in place
            /// of a TARGETDIR node and copies it into RootDrives.
            /// </summary>
            public string RootDrive { get; set; }

            public override string ToString()
            {
                return string.Format("Name='{0}', RootDrive='{1}'", Name, RootDrive);
            }
        }

        /// <summary>
        /// Pairs a directory identifier with one of its stored paths while AddVirtDir looks for the
        /// longest matching prefix.
        /// </summary>
        private class DirIdPath
        {
            public Identifier Id { get; set; }
            public string Path { get; set; }
        }
    }
}
