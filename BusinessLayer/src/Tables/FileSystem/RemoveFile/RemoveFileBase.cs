/*
 * Builds RemoveFile table records for directories and files from XML directory and file elements,
 * from DirInfo lists or from direct calls. Each entry point first makes sure the target directory
 * exists in DB.Directory, then adds a record that has either a file name or an empty name, which
 * stands for the folder itself. All records made here, and AddRecord calls with no component,
 * share one component. SetOneComponentForAllRemoveFilesRecords creates it lazily, once per
 * instance, together with a registry key path. AddRecord, AddPersedDirs and AddEmptyDir(XElement)
 * keep at most one empty-name record per directory. DeleteFile removes matching shortcuts or File
 * table entries instead of adding records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;

namespace BusinessLayer.Tables.FileSystem.RemoveFile
{
    abstract class RemoveFileBase : IdentifierTable<RemoveFileRecord>
    {
        /// <summary>
        /// Becomes true once the shared component and its registry record exist. Nothing in this
        /// class sets it back to false.
        /// </summary>
        private bool isOneComponentForAllRemoveFilesRecords = false;
        /// <summary>
        /// Only a seed name: on first use it is replaced by a unique key derived from it.
        /// </summary>
        private Identifier removeFileComponent = new Identifier("RemoveFile_Component", false);
        
        public override string TableName { get { return "RemoveFile"; } }
        
        /// <summary>
        /// Returns the key of the directory's empty-name record. If such a record already exists,
        /// its key is reused and the freshly generated key is discarded, so repeated calls for one
        /// directory yield one row.
        /// </summary>
        public Identifier AddRecord(string fromName, Identifier componentId, Identifier directoryId)
        {

            // The shared component is needed only when the caller supplies none, and it is created
            // at most once.
            if (componentId == null && !isOneComponentForAllRemoveFilesRecords)
                SetOneComponentForAllRemoveFilesRecords();

            Identifier fileId = NewUniqueKey(fromName);

            // A record whose DirProperty is this directory and whose file name is empty marks the
            // folder itself for removal.
            var existingPersedRemoveFileRecords = from d in Values where d.DirProperty == directoryId && string.IsNullOrEmpty(d.FileName.ToString()) select d;

            if (existingPersedRemoveFileRecords.Any())
                fileId = existingPersedRemoveFileRecords.FirstOrDefault().FileKey;
            else
                this[fileId] = new RemoveFileRecord(fileId, componentId ?? removeFileComponent, new Filename(string.Empty), directoryId, RemoveFileInstallMode.OnRemove);

            return fileId;
        }
        /// <summary>
        /// For each DirInfo, adds the directory by path, then one record per file. The file name is
        /// taken from an existing File table row with the same key, or else built in short|long
        /// form when it is not a valid 8.3 name. For example, LongFileName.txt has a 12-character
        /// base longer than 8, so it becomes the short name, then |, then LongFileName.txt.
        /// </summary>
        [Obsolete("This method is used in obsolete strategy.")]
        protected void AddDirs(IEnumerable<DirInfo> dirs)
        {
            foreach (DirInfo dir in dirs)
            {
                var dirKey = DB.Directory.AddRecord(dir.Path);
                foreach (FileInfo file in dir.Files)
                {
                    Identifier fileKey = new Identifier(file.Name);
                    string fileName = file.Name;
                    if (!String.IsNullOrEmpty(file.Name))
                    {
                        if (DB.File.ContainsKey(fileKey))
                            fileName = DB.File[fileKey].FileName.ToString();
                        else
                        {
                            var fi = new ZlpFileInfo(ZlpPathHelper.Combine(dir.Path, file.Name));
                            string fileNameWithoutExtension = FileSystemHelper.GetFileNameWithoutExtension(fi.Name);
                            string extension = ZlpPathHelper.GetExtension(fi.Name);

                            // A base name containing any of + , ; = [ ] space or period always
                            // gets the compound form. For example, "my file" contains a space.
                            // Otherwise only the length limits decide.
                            if (!ShortNameInvalidCharsRe.Match(fileNameWithoutExtension).Success)
                                fileName = fileNameWithoutExtension.Length > 8 || extension.Length > 4 ? String.Format("{0}|{1}", ShortNamesHelper.GetShortFileName(fi), fi.Name) : fi.Name;
                            else
                                fileName = String.Format("{0}|{1}", ShortNamesHelper.GetShortFileName(fi), fi.Name);
                        }
                    }

                    string userDir;
                    // When dir.Path is one of the _userDirs keys, userDir is set, so the record
                    // gets an empty file name and OnRemove. For any other path, TryGetValue leaves
                    // userDir null, so the record gets the computed name and OnInstall.
                    _userDirs.TryGetValue(dir.Path, out userDir);                    
                    
                    if (!isOneComponentForAllRemoveFilesRecords)
                        SetOneComponentForAllRemoveFilesRecords();

                    RemoveFileRecord record = new RemoveFileRecord(NewUniqueKey(file.Name), removeFileComponent, new Filename(userDir == null ? fileName : string.Empty), dirKey, userDir == null ? RemoveFileInstallMode.OnInstall : RemoveFileInstallMode.OnRemove);
                    this[record.FileKey] = record;
                }
            }
        }

        /// <summary>
        /// Unlike AddEmptyDir(XElement), this overload does not look for an existing empty-name
        /// record, and it takes its key from the directory's DefaultDir path name.
        /// </summary>
        [Obsolete("This method is never used.")]
        protected void AddEmptyDir(string dir, string dirPath)
        {
            var dirKey = DB.Directory.AddRecord(dirPath);

            string userDir;
            _userDirs.TryGetValue(dirPath, out userDir);

            if (!isOneComponentForAllRemoveFilesRecords)
                SetOneComponentForAllRemoveFilesRecords();

            var recordKey = NewUniqueKey(DB.Directory[dirKey].DefaultDir.Dir.PathName);
            this[recordKey] = new RemoveFileRecord(recordKey, removeFileComponent, new Filename(string.Empty), dirKey, userDir == null ? RemoveFileInstallMode.OnInstall : RemoveFileInstallMode.OnRemove);
        }
        /// <summary>
        /// Handles one file with the same naming and user-folder rules as AddDirs. The record key
        /// comes from the raw fileName, not from the computed name.
        /// </summary>
        [Obsolete("This method is used in obsolete strategy.")]
        protected void AddFile(string dir, string dirPath, string fileName)
        {
            var dirKey = DB.Directory.AddRecord(dirPath);

            Identifier fileKey = new Identifier(fileName);

            string userDir;
            _userDirs.TryGetValue(dirPath, out userDir);

            string name = fileName;
            if (!String.IsNullOrEmpty(fileName))
            {
                if (DB.File.ContainsKey(fileKey))
                    name = DB.File[fileKey].FileName.ToString();
                else
                {
                    var fi = new ZlpFileInfo(ZlpPathHelper.Combine(dirPath, fileName));
                    var fileNameWithoutExtension = FileSystemHelper.GetFileNameWithoutExtension(fi.Name);
                    var extension = ZlpPathHelper.GetExtension(fi.Name);

                    if (!ShortNameInvalidCharsRe.Match(fileNameWithoutExtension).Success)
                        name = fileNameWithoutExtension.Length > 8 || extension.Length > 4 ? String.Format("{0}|{1}", ShortNamesHelper.GetShortFileName(fi), fi.Name) : fi.Name;
                    else
                        name = String.Format("{0}|{1}", ShortNamesHelper.GetShortFileName(fi), fi.Name);
                }
            }

            if (!isOneComponentForAllRemoveFilesRecords)
                SetOneComponentForAllRemoveFilesRecords();

            RemoveFileRecord record = new RemoveFileRecord(NewUniqueKey(fileName), removeFileComponent, new Filename(userDir == null ? name : string.Empty), dirKey, userDir == null ? RemoveFileInstallMode.OnInstall : RemoveFileInstallMode.OnRemove);
            this[record.FileKey] = record;
        }
        /// <summary>
        /// Needs name on the file element and FullPath on the directory element, and throws
        /// otherwise. Because || short-circuits, a shortcut that TryDeleteShortcut removes means
        /// the File table is not searched.
        /// </summary>
        protected bool DeleteFile(XElement dir, XElement file)
        {
            if (file == null)
                throw new ArgumentNullException("file");
            if (dir == null)
                throw new ArgumentNullException("dir");
            if (file.Attribute("name") == null)
                throw new ArgumentException("file must have 'name' attribute", "file");
            if (dir.Attribute("FullPath") == null)
                throw new ArgumentException("dir must have 'FullPath' attribute", "dir");

            string name = file.Attribute("name").Value;
            string path = dir.Attribute("FullPath").Value;

            return DB.Shortcut.TryDeleteShortcut(path, name) || DeleteFile(path, name);
        }
        /// <summary>
        /// Joins dir and file with a backslash. It then looks for the first File record marked
        /// RecordAction.Not whose SetPath matches that path, ignoring case.
        /// </summary>
        protected bool DeleteFile(string dir, string file)
        {
            string destinationPath = dir + "\\" + file;
            var fileItems = DB.File.FirstOrDefault(item => { return item.Value.PersistAction == RecordAction.Not && item.Value.SetPath.Equals(destinationPath, StringComparison.InvariantCultureIgnoreCase); });

            // On a dictionary, FirstOrDefault returns a default pair whose Value is null when
            // nothing matches.
            if (fileItems.Value == null)
                return false;
            // A match counts as found and returns true even when the UpdateFiles option is off and
            // nothing is deleted.
            if (!DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                return true;

            DB.File.DeleteFile(fileItems.Value);

            return true;
        }

        /// <summary>
        /// For each DirInfo, adds the directory with its full set of properties if its id is not
        /// yet in DB.Directory. It then adds an empty-name record only if the directory has none.
        /// </summary>
        protected void AddPersedDirs(IEnumerable<DirInfo> dirs)
        {
            Filename fileName = new Filename(string.Empty);
            foreach (DirInfo dir in dirs)
            {
                var directory = dir.DirectoryId;
                Identifier dirKey = new Identifier(directory);
                
                if (!DB.Directory.ContainsKey(dirKey))
                {
                    dirKey = DB.Directory.AddDir(directory, dir.DirectoryParent, dir.DefDir, dir.Path, dir.PerUser,
                                                 dir.PropertyName, dir.PropertyValue, dir.Files, dir.DirCustomAction,
                                                 dir.CompAttr, dir.IsMsiDir);
                }
                int needRemoveFile = (from d in Values where d.DirProperty == dirKey && string.IsNullOrEmpty(d.FileName.ToString()) select d).Count();

                if (needRemoveFile <= 0)
                {
                    var fileKey = directory;
                    // Ids longer than 72 characters are cut to their first 70 before key
                    // generation. An 80-character id, for example, keeps 70.
                    if (fileKey.Length > 72)
                    {
                        fileKey = fileKey.Substring(0, 70);
                    }
                    if(!isOneComponentForAllRemoveFilesRecords)
                        SetOneComponentForAllRemoveFilesRecords();

                    RemoveFileRecord record = new RemoveFileRecord(NewUniqueKey(fileKey), removeFileComponent, fileName, dirKey, directory == null ? RemoveFileInstallMode.OnInstall : RemoveFileInstallMode.OnRemove);
                    this[record.FileKey] = record;    
                }
            }
        }
        /// <summary>
        /// Needs name on the file element and Directory_id on the directory element. If the
        /// directory is new, it also needs Directory_Parent, DefaultDir and FullPath. The other
        /// attributes fall back to empty strings, 0 or false.
        /// </summary>
        protected void AddFile(XElement dir, XElement file)
        {
            var name = file.Attribute("name").Value;
            // PerUser counts as true for any present value except "0", so "1" or "yes" both count.
            bool perUser = dir.Attribute("PerUser") != null && dir.Attribute("PerUser").Value != "0";
            Identifier dirKey = new Identifier(dir.Attribute("Directory_id").Value);
            if (!DB.Directory.ContainsKey(dirKey))
            {
                var propName = (dir.Attribute("PropertyName") == null) ? string.Empty : dir.Attribute("PropertyName").Value;
                var propVal = (dir.Attribute("PropertyValue") == null) ? string.Empty : dir.Attribute("PropertyValue").Value;
                var isMsiDir = dir.Attribute("msi_dir") != null && dir.Attribute("msi_dir").Value == "1";
                // Convert.ToInt16 throws a FormatException on a non-numeric CompAttr.
                var compAttr = dir.Attribute("CompAttr") != null ? Convert.ToInt16(dir.Attribute("CompAttr").Value) : 0;
                dirKey = DB.Directory.AddDir(dir.Attribute("Directory_id").Value, dir.Attribute("Directory_Parent").Value, dir.Attribute("DefaultDir").Value, dir.Attribute("FullPath").Value, perUser, propName, propVal, null, new CustomActionStruct(), compAttr, isMsiDir);
            }

            Identifier fileKey = new Identifier(name);

            string userDir = null;
            if (perUser)
                userDir = dir.Attribute("Directory_id").Value;

            // The stored file name comes from ShortNamesHelper for this name and directory, not
            // from the short|long rules used by the string overloads.
            Filename Value = ShortNamesHelper.GetComplexFileName(name, dirKey);

            var key = name;
            if (key.Length > 72)
            {
                key = key.Substring(0, 70);
            }
            if(!isOneComponentForAllRemoveFilesRecords)
                SetOneComponentForAllRemoveFilesRecords();

            // The install mode depends only on the file's si attribute: "1" gives OnInstall, and
            // any other value or no attribute gives OnRemove.
            RemoveFileRecord record = new RemoveFileRecord(NewUniqueKey(key), removeFileComponent, Value, dirKey, file.Attribute("si") != null && file.Attribute("si").Value == "1" ? RemoveFileInstallMode.OnInstall : RemoveFileInstallMode.OnRemove);
            this[record.FileKey] = record;
        }

        /// <summary>
        /// Add empty directory to RemoveFile table unless the directory already has such a record.
        /// </summary>
        protected void AddEmptyDir(XElement dir)
        {
            Filename Value = new Filename(String.Empty);

            bool perUser = dir.Attribute("PerUser") != null && dir.Attribute("PerUser").Value != "0";
            Identifier dirKey = new Identifier(dir.Attribute("Directory_id").Value);

            if (perUser && ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
                return;

            if (!DB.Directory.ContainsKey(dirKey))
            {
                var propName = (dir.Attribute("PropertyName") == null) ? string.Empty : dir.Attribute("PropertyName").Value;
                var propVal = (dir.Attribute("PropertyValue") == null) ? string.Empty : dir.Attribute("PropertyValue").Value;
                var isMsiDir = dir.Attribute("msi_dir") != null && dir.Attribute("msi_dir").Value == "1";
                var compAttr = dir.Attribute("CompAttr") != null ? Convert.ToInt16(dir.Attribute("CompAttr").Value) : 0;
                dirKey = DB.Directory.AddDir(dir.Attribute("Directory_id").Value, dir.Attribute("Directory_Parent").Value, dir.Attribute("DefaultDir").Value, dir.Attribute("FullPath").Value, perUser, propName, propVal, null, new CustomActionStruct(), compAttr, isMsiDir);
            }

            // Prevents a second empty-name record for a directory that AddRecord or an earlier
            // call already covered.
            int have = (from d in Values where d.DirProperty == dirKey && string.IsNullOrEmpty(d.FileName.ToString()) select d).Count();

            if (have > 0)
                return;

            // Per-user directories get OnRemove, and all others get OnInstall.
            String userDir = null;
            if (perUser)
                userDir = dir.Attribute("Directory_id").Value;

            var key = dir.Attribute("Directory_id").Value;
            if (key.Length > 72)
            {
                key = key.Substring(0, 70);
            }
            var fileKey = NewUniqueKey(key);

            if (!isOneComponentForAllRemoveFilesRecords)
                SetOneComponentForAllRemoveFilesRecords();

            this[fileKey] = new RemoveFileRecord(fileKey, removeFileComponent, Value, dirKey, userDir == null? RemoveFileInstallMode.OnInstall : RemoveFileInstallMode.OnRemove);
        }

        /// <summary>
        /// The order matters. A registry record under HKLM
        /// Software\[Manufacturer]\[ProductName]\RemoveFile, with value "1", is created first
        /// because the component needs it as its RegistryKeyPath. The component's key is then
        /// written back into the registry record's Component_. The flag is set last.
        /// </summary>
        private void SetOneComponentForAllRemoveFilesRecords()
        {
            Identifier fileKeyForRegistry = new Identifier(String.Empty);

            removeFileComponent = NewUniqueKey(removeFileComponent);
            fileKeyForRegistry = DB.Registry.AddRecord(RegistryRoots.HKLM, @"Software\[Manufacturer]\[ProductName]\RemoveFile", Identifier.TARGETDIR, "1", fileKeyForRegistry);
            var componentKeyForRegistry = DB.Component.AddRecord(removeFileComponent, Identifier.TARGETDIR, fileKeyForRegistry, ComponentAttributes.RegistryKeyPath, true);
            DB.Registry[fileKeyForRegistry].Component_ = componentKeyForRegistry;

            isOneComponentForAllRemoveFilesRecords = true;
        }
        /// <summary>
        /// Maps environment-variable paths to Windows Installer folder property names, for example
        /// %APPDATA% to AppDataFolder. Only the string and DirInfo overloads use it. Lookups use
        /// the default comparer, so they are case-sensitive, and %appdata% would not match.
        /// </summary>
        private static readonly Dictionary<string, string> _userDirs = new Dictionary<string, string>
                                                                           {
                                                                               { @"%USERPROFILE%\PrintHood", @"PrintHoodFolder" },
                                                                               { @"%USERPROFILE%\Local Settings", @"LocalAppDataFolder" },
                                                                               { @"%APPDATA%", @"AppDataFolder" },
                                                                               { @"%TEMP%", @"TempFolder" },
                                                                               { @"%USERPROFILE%\Desktop", @"DesktopFolder" },
                                                                               { @"%USERPROFILE%\Favorites", @"FavoritesFolder" },
                                                                               { @"%USERPROFILE%\My Pictures", @"MyPicturesFolder" },
                                                                               { @"%USERPROFILE%\NetHood", @"NetHoodFolder" },
                                                                               { @"%USERPROFILE%\My Documents", @"PersonalFolder" },
                                                                               { @"%USERPROFILE%\Recent", @"RecentFolder" },
                                                                               { @"%USERPROFILE%\SendTo", @"SendToFolder" }
                                                                           };
        /// <summary>
        /// Characters not allowed in 8.3 short names: + , ; = [ ] space and period.
        /// </summary>
        private static readonly Regex ShortNameInvalidCharsRe = new Regex(@"[+,;=\[\] .]");
    }
}
