using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.NET;
using BusinessLayer.Utils;
using DataLayer;
using Tordadex.MsiEditor;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.MsiParser;
using BusinessLayer.Common.Configurations;

namespace BusinessLayer.Tables.FileSystem
{
    #region File table parse helper

    /// <summary>
    /// Parsers MSI File table
    /// </summary>
    internal class File:IdentifierTable<FileRecord>, IParseMsiStrategy
    {
	    #region Static properties

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Regex IniRegexp = new Regex(
            SnapshotConfiguration.IniFileRegExps.FirstOrDefault(reg => reg.AppliedTo.CompareTo("FileExtention") == 0 && reg.IsInclusion).Value,
            RegexOptions.IgnoreCase);

        #endregion

        #region Properties

        public override string TableName
        {
            get
            {
                return "File";
            }
        }

        /// <summary>
        /// Counter is used to get Sequence for file records.
        /// </summary>
        public static int Counter = 1;

        public static ulong FilesSize = 0;
        #endregion

        #region Interface implementation

        /// <summary>
        /// Add info about file
        /// </summary>
        /// <param name="path">full path of file. Must be not NULL</param>
        /// <param name="component">record key in Component table (may be NULL)</param>
        /// <param name="dirId">Directory identifier (Directory.Directory is used). Field is mandatory, must be not NULL</param>
        /// <param name="cp">diferrent path of file</param>
        /// <returns>record key in File table</returns>
        public Identifier AddRecord(string path, Identifier component, Identifier dirId, string cp)
        {
            // When path is null, the name comes from cp, so at least one of the two must be
            // non-null. The record still stores path as given.
            string fileName = path == null ? ZlpPathHelper.GetFileNameFromFilePath(cp) : ZlpPathHelper.GetFileNameFromFilePath(path);

            // Names longer than 72 characters are cut to 70. A name of exactly 71 or 72 characters
            // is kept whole, so a name of 80 becomes 70 characters while one of 72 stays 72.
            if (fileName.Length > 72)
            {
                fileName = fileName.Substring(0, 70);
            }

            // A name that the MSI template already holds gets '1' appended before the unique key
            // is made, so template entries are not reused as keys.
            if (GeneralConfiguration.MSITemplate.Contains(fileName, false))
            {
                fileName += '1';
            }

            Identifier uniqueKey = NewUniqueKey(fileName);

            // Counter is static and increments once per added or updated file. It gives file
            // records their Sequence across all File instances, and it is never reset here.
            this[uniqueKey] = new FileRecord(uniqueKey, component, dirId, path, Counter++, cp);
            // FilesSize is a static running total. It only grows as records are added and is never
            // reduced when a file is deleted.
            FilesSize += (ulong)this[uniqueKey].FileSize;

            return uniqueKey;
        }

        /// <summary>
        /// Checks if file is executable
        /// </summary>
        public static bool IsExec(string name)
        {
            string lower = ZlpPathHelper.GetExtension(name).ToLowerInvariant();
            return lower == ".exe";
        }

        /// <summary>
        /// Checks if file is .JAR
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsJar(string name)
        {
            string lower = ZlpPathHelper.GetExtension(name).ToLowerInvariant();
            return lower == ".jar";
        }

        /// <summary>
        /// Checks if file is ini file
        /// </summary>
        public static bool IsIni(string name)
        {
            string @lower = ZlpPathHelper.GetExtension(name).ToLowerInvariant();
            // Only the extension, lower-cased, is tested against the configured inclusion pattern
            // for the "FileExtention" target. If no such pattern is configured, the static
            // initializer fails when the type is first used.
            return IniRegexp.Match(@lower).Success;
        }

        /// <summary>
        /// Checks if file is shortcut .LNK
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsLnk(string name)
        {
            string lower = ZlpPathHelper.GetExtension(name).ToLowerInvariant();
            return lower == ".lnk";
        }

        /// <summary>
        /// Checks if file is Win32 COM object
        /// </summary>
        public static bool IsCom(string name)
        {
            string lower = ZlpPathHelper.GetExtension(name).ToLowerInvariant();
            // .exe counts as both executable and COM, so IsExec and IsCom overlap. Callers test
            // them together.
            return lower == ".exe" || lower == ".ocx" || lower == ".dll";
        }

        /// <summary>
        /// Checks if file is Win32 Help
        /// </summary>
        public static bool IsHelp(string name)
        {
            string lower = ZlpPathHelper.GetExtension(name).ToLowerInvariant();
            return lower == ".hlp" || lower == ".cnt";
        }

        public static bool IsCompiledHelp(string name)
        {
            string lower = ZlpPathHelper.GetExtension(name).ToLowerInvariant();
            return lower == ".chm" || lower == ".chi";
        }

        /// <summary>
        /// Adds info to all files
        /// </summary>
        public void AddFiles(IEnumerable<FileInfo> files, Identifier dirId)
        {
            string parentFolder = DB.Directory.GetPath(dirId);
            AddFilesNoSubs(files, dirId, parentFolder);
        }

        /// <summary>
        /// Adds info to all files is not in current folder (not subfolfers)
        /// </summary>
        public void AddFilesNoSubs(IEnumerable<FileInfo> files, Identifier dirId, string path)
        {
            string parentFolder = path;

            if (string.IsNullOrEmpty(parentFolder))
            {
                Log.WarnFormat("{0} '{1}'", Common.Messaging.Messages.GetText("PATH_EMPTY"), dirId);
            }

            var restFiles = files;
            if (ProfileConfiguration.CurrentProfile.IsCheckForAssemblies)
            {
                restFiles = AddWin32Assemblies(dirId, restFiles, parentFolder);
            }

            // .exe files processed 
            restFiles = AddExecsOrCOMs(dirId, restFiles, parentFolder);

            // .HLP files processing
            restFiles = AddHelpFiles(dirId, parentFolder, restFiles, ".hlp", IsHelp);

            // .CHM files processing
            restFiles = AddHelpFiles(dirId, parentFolder, restFiles, ".chm", IsCompiledHelp);

            restFiles = AddTlbFiles(dirId, restFiles, parentFolder);
            // True when the directory is not per-user. Only then does the rest-files component get
            // its key path set below.
            var registryOnly = !DB.Directory.IsPerUser(dirId);

            var restFilesCount = restFiles.Count();
            if (restFilesCount > 0)
            {
                var restFilesList = new List<FileInfo>();
                foreach (var file in restFiles)
                {
                    // checking file and component
                    var destinationPath = parentFolder + "\\" + file.Name;
                    // A file already added to the database at the same destination path, compared
                    // case-insensitively, is not added again. With UpdateFiles enabled it is
                    // updated in place, and either way it is excluded from the new component.
                    var restFileRecord = DB.File.FirstOrDefault(item => item.Value.PersistAction == RecordAction.Create &&
                        item.Value.SetPath.Equals(destinationPath, StringComparison.InvariantCultureIgnoreCase)).Value;

                    if (restFileRecord != null)
                    {
                        if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                        {
                            UpdateFile(file, restFileRecord);
                        }

                        restFilesList.Add(file);
                    }
                }

                // restFiles stays lazy. Except re-evaluates the earlier chain each time the result
                // is enumerated.
                restFiles = restFiles.Except(restFilesList);

                // Without AddFiles, the remaining new files are dropped silently, after existing
                // ones have been updated.
                if (!DB.IsOptionApplied(TransformUpdate.AddFiles))
                {
                    return;
                }

                if (!restFiles.Any())
                {
                    return;
                }

                //  Choose loader
                var loadFile = restFiles.FirstOrDefault(file =>
                    {
                        string loadCompletePath = file.Cp ?? ZlpPathHelper.Combine(parentFolder ?? string.Empty, file.Name);

                        var zlpFile = new ZlpFileInfo(loadCompletePath);
                        return zlpFile.Exists && zlpFile.Length != 0;
                    });

                // FileInfo is compared to its default value, which shows it is a value type;
                // FirstOrDefault returns that default when nothing matches. The fallback takes the
                // first file even if it is empty or missing, and logs a warning.
                if (loadFile.Equals(default(FileInfo)))
                {
                    loadFile = restFiles.First();
                    Log.WarnFormat(Common.Messaging.Messages.GetText("NONZERO_FILE_ABSENT"), loadFile.Cp, loadFile.Name);
                }

                //  All good so far. Create a component.
                var componentUniqueKey = DB.Component.AddRecord((string)dirId + "_Files", dirId, new Identifier(loadFile.Name, false));

                ComponentRecord componentRecord = DB.Component.AddedRecord;

                //  Add files.
                foreach (var file in restFiles)
                {
                    string diffFileNameParsed = file.Cp ?? ZlpPathHelper.Combine(parentFolder ?? string.Empty, file.Name);

                    // Shortcut files are never added to the File table. If the loader is a .lnk,
                    // the component is left without a key path.
                    if (!IsLnk(diffFileNameParsed))//  skip shortcut files.
                    {
                        Identifier fileId = DB.File.AddRecord(ZlpPathHelper.Combine(parentFolder ?? string.Empty, file.Name), componentUniqueKey, dirId, file.Cp);

                        // The match is by name only, so the loader's record becomes the key path
                        // once and only when registryOnly is true.
                        if (file.Name == loadFile.Name)
                        {
                            if (registryOnly)
                            {
                                componentRecord.KeyPath = fileId;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delete specified file from File table
        /// </summary>
        public void DeleteFile(FileRecord file)
        {
            // The file must already be in this table, otherwise an ArgumentException is thrown. An
            // empty table always throws.
            if (!this.Any() || !ContainsKey(file.File))
            {
                throw new ArgumentException("file must be in DB.File table", "file");
            }

            // Nothing is removed here. The record and its hash are only marked Delete.
            file.PersistAction = RecordAction.Delete;

            if (DB.MsiFileHash.ContainsKey(file.File))
            {
                DB.MsiFileHash[file.File].PersistAction = RecordAction.Delete;
            }

            // If the component cannot be deleted and this file was its key path, another key path
            // is chosen so the component does not point at a deleted file.
            if (!DB.Component.TryDeleteComponent(file.Component_) && DB.Component[file.Component_].KeyPath == file.File)
            {
                DB.Component.ReplaceKeyPath(file.Component_);
            }
        }

        #endregion

        #region IParsMsiStrategy implementation

        /// <summary>
        /// Parses File table from MSI
        /// </summary>
        /// <param name="msi">msi file in which to parse table</param>
        public void Parse(MsiParsed msi)
        {
            MsiTable msiTable = msi.Msi.GetTable("file");
            if (msiTable != null)
            {
                // raed information
                foreach (MsiRow msiRow in msiTable.Rows)
                {
                    int sequence;
                    string file;
                    string component;
                    string fileName;
                    int fileSize;
                    string version;
                    string language;
                    short? attributes;

                    // parse columns
                    try
                    {
                        file = msiRow["File"] as string;
                        component = msiRow["Component_"] as string;
                        fileName = msiRow["FileName"] as string;
                        fileSize = msiRow.GetInteger(msiTable.Columns["FileSize"]);
                        version = msiRow["Version"] as string;
                        language = msiRow["Language"] as string;
                        attributes = msiRow["Attributes"] as short?;
                        sequence = msiRow.GetInteger(msiTable.Columns["Sequence"]);
                    }
                    catch (KeyNotFoundException keyEx)
                    {
                        throw new MsiColumnNotFoundException(msi.Msi.FileName, "File", string.Empty, "Table File does not contains all necessary columns.", keyEx);
                    }

                    // The second Identifier argument differs between the file key (true) and the
                    // component key (false).
                    var fileId = new Identifier(file, true);
                    var componentId = new Identifier(component, false);
                    var fileNameObject = new Filename(fileName, false);

                    // searching real path
                    var msiComponent = msi.Components.FirstOrDefault(item => item.Name.Equals(component));
                    string realPath = string.Empty;
                    bool is64BitComponent = false;

                    if (msiComponent != null)
                    {
                        // First throws if the component's directory was not parsed. Files whose
                        // component is unknown keep an empty realPath and are treated as 32-bit.
                        MsiDirectory targetDirectory = msi.ParsedDirectories.First(item => item.Id.Equals(msiComponent.DirId));
                        realPath = targetDirectory.TargetPath + "\\" + fileNameObject.PathName;
                        // Bit 256 in the component Attributes column is
                        // msidbComponentAttributes64bit.
                        is64BitComponent = (msiComponent.Attributes & 256) == 256;
                    }

                    var fileRecord = new FileRecord(fileId, componentId, fileName, fileSize, version, language,
                                                    attributes.HasValue ? attributes.Value : (short)0, sequence, realPath,
                                                    RecordAction.Create, is64BitComponent);

                    // An empty Language column is filled with the value returned for a null path.
                    if (string.IsNullOrEmpty(language))
                    {
                        fileRecord.Language = FileInfoWinAPI.GetFileLanguageLCIDString(null);
                    }

                    //Add Item
                    Add(fileId, fileRecord);
                }
            }
        }

        #endregion

        #region Private methods

        private static IEnumerable<FileInfo> AddTlbFiles(Identifier dirId, IEnumerable<FileInfo> theRest, string parentFolder)
        {
            var registryOnly = !DB.Directory.IsPerUser(dirId);

            // The name is lower-cased before the extension is taken, so .TLB matches too.
            var tlbFiles = theRest.Where(file => ZlpPathHelper.GetExtension(file.Name.ToLowerInvariant()) == ".tlb");
            foreach (var file in tlbFiles)
            {
                // checking file and component
                var destinationPath = parentFolder + "\\" + file.Name;
                var existingFileRecord = DB.File.FirstOrDefault(item => item.Value.PersistAction == RecordAction.Create &&
                    item.Value.SetPath.Equals(destinationPath, StringComparison.InvariantCultureIgnoreCase));

                if (existingFileRecord.Key != null)
                {
                    if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                    {
                        UpdateFile(file, existingFileRecord.Value);
                    }                        
                }
                else
                {
                    if (DB.IsOptionApplied(TransformUpdate.AddFiles))
                    {                        
                        // Each type library gets its own component, named after the file.
                        var uniqueComponentPattern = DB.Component.AddRecord(file.Name, dirId, null);

                        var fileId = DB.File.AddRecord(ZlpPathHelper.Combine(parentFolder, file.Name), uniqueComponentPattern, dirId, file.Cp);

                        if (registryOnly)
                        {
                            DB.Component.AddedRecord.KeyPath = fileId;
                        }
                    }
                }
            }

            // Type libraries that already exist are also removed from the rest, whether they were
            // updated or not.
            return theRest.Except(tlbFiles);
        }

        private static IEnumerable<FileInfo> AddExecsOrCOMs(Identifier uniqueKey, IEnumerable<FileInfo> files, string parentFolder)
        {
            // .jar files are handled here as executables, each in its own component.
            var execFiles = files.Where(file => IsExec(file.Name) || IsCom(file.Name) || IsJar(file.Name));
            var manifests = files.Where(info => ZlpPathHelper.GetExtension(info.Name).ToLowerInvariant() == ".manifest");
            var manifestsCopy = new List<FileInfo>();

            // .ini files
            var iniFiles = files.Where(file => IsIni(file.Name) && !file.ParsFail);
            var registryOnly = !DB.Directory.IsPerUser(uniqueKey);

            foreach (var exec in execFiles)
            {
                var destinationPath = parentFolder + "\\" + exec.Name;
                var existingFileRecord = DB.File.FirstOrDefault(item => item.Value.PersistAction == RecordAction.Create &&
                    item.Value.SetPath.Equals(destinationPath, StringComparison.InvariantCultureIgnoreCase));

                if (existingFileRecord.Key != null)
                {
                    if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                    {
                        UpdateFile(exec, existingFileRecord.Value);
                    }
                }
                else
                {
                    if (DB.IsOptionApplied(TransformUpdate.AddFiles))
                    {
                        var uniqueComponentPattern = DB.Component.AddRecord(exec.Name, uniqueKey, null);

                        Identifier manifestId = null;

                        // A manifest joins an .exe or .jar component when its name without
                        // extension equals the exec name, for example main.exe.manifest, or equals
                        // the exec base name, for example main.manifest. The comparison is
                        // case-sensitive.
                        var manifestCount = manifests.Count();
                        if (manifestCount > 0)
                        {
                            //    this situation is possible, when manifest have prefix:
                            // checking the main.exe has file main.exe.manifest in the installing folder
                            var manifest = manifests.FirstOrDefault(info => FileSystemHelper.GetFileNameWithoutExtension(info.Name).Equals(exec.Name) || FileSystemHelper.GetFileNameWithoutExtension(info.Name).Equals(FileSystemHelper.GetFileNameWithoutExtension(exec.Name)));
                            var execExtension = ZlpPathHelper.GetExtension(exec.Name).ToLowerInvariant();

                            if (execExtension == ".exe" || execExtension == ".jar")
                            {
                                // Name is null on the default FileInfo returned when no manifest
                                // matches, so this checks whether one was found.
                                if (!string.IsNullOrEmpty(manifest.Name))
                                {
                                    manifestId = DB.File.AddRecord(ZlpPathHelper.Combine(parentFolder, manifest.Name), uniqueComponentPattern, uniqueKey, manifest.Cp);
                                    // Only manifests that were attached are remembered, so
                                    // unattached manifests stay in the rest.
                                    manifestsCopy.Add(manifest);
                                }
                            }
                        }

                        var fileId = DB.File.AddRecord(ZlpPathHelper.Combine(parentFolder, exec.Name), uniqueComponentPattern, uniqueKey, exec.Cp);

                        if (registryOnly)
                        {
                            DB.Component[uniqueComponentPattern].KeyPath = fileId;
                        }

                        // A 64-bit binary marks the component Win64 with a VersionNT64 condition.
                        // A 32-bit binary clears Win64 if it is set, leaving the condition as it
                        // is.
                        if (DB.File[fileId].IsBinary && DB.File[fileId].IsX64)
                        {
                            DB.Component[uniqueComponentPattern].Attributes |= ComponentAttributes.Win64;
                            DB.Component[uniqueComponentPattern].Condition = new Condition("(VersionNT64)");
                        }
                        else if (DB.File[fileId].IsBinary && !DB.File[fileId].IsX64 && (DB.Component[uniqueComponentPattern].Attributes & ComponentAttributes.Win64) == ComponentAttributes.Win64)
                        {
                            // XOR clears the flag only because the branch has just confirmed it is
                            // set.
                            DB.Component[uniqueComponentPattern].Attributes ^= ComponentAttributes.Win64;
                        }

                        if (ProfileConfiguration.CurrentProfile.IsCheckForAssemblies)
                        {
                            if (MsiAssembly.IsAssembly(exec.Cp))
                            {
                                var gacUID = new Identifier("GAC", false);
                                var underUser = true;
                                if (DB.Directory.ContainsKey(gacUID))
                                {
                                    // The file counts as under the user unless a GAC directory
                                    // exists, is an MSI directory and contains parentFolder as a
                                    // case-insensitive prefix. GAC assemblies get no file key in
                                    // MsiAssembly.
                                    underUser = !DB.Directory[gacUID].IsMsiDir || !parentFolder.ToLower().StartsWith(DB.Directory[gacUID].Path.ToLower());
                                }

                                DB.MsiAssembly.AddRecord(uniqueComponentPattern, manifestId, underUser ? fileId : null);
                            }
                        }
                    }
                }
            }

            var altered = files.Except(execFiles);

            if (altered.Count() > 0)
            {
                altered = altered.Except(iniFiles);
            }

            // Each Except runs only when something is left. Manifests attached to an exec are
            // removed; others pass through.
            return altered.Count() > 0 ? altered.Except(manifestsCopy) : altered;
        }

        private static bool UpdateFile(FileInfo fileInDiff, FileRecord fileInMsi)
        {
            if (fileInMsi == null)
            {
                throw new ArgumentNullException("fileInMsi");
            }

            // Cp is made relative by stripping leading backslashes before the disk check. A null
            // Cp falls back to the record's path.
            string physicalPath = (fileInDiff.Cp ?? fileInMsi.SetPath ?? string.Empty).TrimStart(new[] { '\\' });
            if (!ZlpIOHelper.FileExists(physicalPath))
            {
                Log.WarnFormat("File \"{0}\" doesn't exists", fileInDiff.Cp);
                return false;
            }

            var dataFileInfo = new ZlpFileInfo(physicalPath);

            // A record with a version or language is treated as binary, and its version and
            // language are compared. Otherwise only the size is compared.
            if (!string.IsNullOrEmpty(fileInMsi.Version.ToString()) ||
                !string.IsNullOrEmpty(fileInMsi.Language))
            {
                // grab version and language for binary files

                string newFileVersion = FileInfoWinAPI.GetFileVersion(physicalPath);
                var version = new MSILayer.ColumnDataTypes.Version(newFileVersion);
                if (fileInMsi.Version.ToString() != null && !fileInMsi.Version.ToString().Equals(version.ToString()))
                {
                    fileInMsi.Version = version;
                    fileInMsi.PersistAction = RecordAction.Update;
                }

                // The language is compared only when the profile enables it and the record already
                // has a language.
                if (ProfileConfiguration.CurrentProfile.CheckFileLanguageForUpdate)
                {
                    string newFileLanguage = FileInfoWinAPI.GetFileLanguageLCIDString(physicalPath);
                    if (fileInMsi.Language != null && !fileInMsi.Language.Equals(newFileLanguage))
                    {
                        fileInMsi.Language = newFileLanguage;
                        fileInMsi.PersistAction = RecordAction.Update;
                    }
                }
            }
            else
            {
                // grab size for non-binary files
                if (dataFileInfo.Length != fileInMsi.FileSize)
                {
                    fileInMsi.FileSize = dataFileInfo.Length;
                    fileInMsi.PersistAction = RecordAction.Update;
                }
            }

            // Only changed records get the new source path, a fresh sequence from Counter and the
            // exists flag. The method returns true only in that case.
            if (fileInMsi.PersistAction == RecordAction.Update)
            {
                // update common info
                fileInMsi.CpPath = fileInDiff.Cp;
                fileInMsi.Sequence = Counter++;
                fileInMsi.IsExists = true;
                return true;
            }

            return false;
        }

        private static IEnumerable<FileInfo> AddWin32Assemblies(Identifier uniqueKey, IEnumerable<FileInfo> filesInput, string parentFolder)
        {
            // A snapshot list is taken, because files is reassigned below as members are claimed.
            var files = filesInput.ToList();
            var manifestFiles = files.Where(file => (ZlpPathHelper.GetExtension(file.Name).ToLower().CompareTo(".manifest") == 0 ||
                                                     ZlpPathHelper.GetExtension(file.Name).ToLower().CompareTo(".policy") == 0));
            foreach (FileInfo fileInfo in manifestFiles)
            {
                var destinationPath = parentFolder + "\\" + fileInfo.Name;
                var existingFileRecord = DB.File.FirstOrDefault(item => item.Value.PersistAction == RecordAction.Create &&
                    item.Value.SetPath.Equals(destinationPath, StringComparison.InvariantCultureIgnoreCase));

                if (existingFileRecord.Key != null)
                {
                    if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                    {
                        UpdateFile(fileInfo, existingFileRecord.Value);
                    }
                }
                else
                {
                    if (DB.IsOptionApplied(TransformUpdate.AddFiles))
                    {
                        // The manifest is read from the directory of Cp when Cp is given,
                        // otherwise from the database directory path.
                        string path = fileInfo.Cp != null ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(fileInfo.Cp) : DB.Directory[uniqueKey].Path;
                        Win32AssemblyInfo manInfo = Win32AssemblyInfo.Parse(ZlpPathHelper.Combine(path, fileInfo.Name));
                        if (manInfo != null && manInfo.IsWin32Assembly)
                        {
                            var winsxsUID = new Identifier("WinSxS", false);
                            //  We're going to add to msi. WinSxS has to be created or if there is WinSxS directory then check it's path
                            bool underUser = true;
                            // The assembly is treated as private (under user) unless a WinSxS
                            // directory exists, is an MSI directory and prefixes the manifest path
                            // case-insensitively.
                            if(DB.Directory.ContainsKey(winsxsUID))
                            {
                                underUser = !DB.Directory[winsxsUID].IsMsiDir || !path.ToLower().StartsWith(DB.Directory[winsxsUID].Path.ToLower());
                            }
                            // A shared side-by-side assembly needs a public key token and a
                            // matching .cat file. Without the catalog, the manifest is skipped and
                            // stays in the rest.
                            if (underUser || manInfo.PublicKeyToken != null)
                            {
                                var applicationManifestFile = default(FileInfo);
                                if (!underUser)
                                {
                                    applicationManifestFile = files.FirstOrDefault(file => file.Name.ToLower().CompareTo((manInfo.ManifestName + ".cat").ToLower()) == 0);
                                    if (applicationManifestFile.Equals(default(FileInfo)))
                                    {
                                        continue;
                                    }
                                }

                                //  Dealing with files
                                //  Copy the manifest to the path where it is.
                                //  If possible...find the supposed content.
                                IEnumerable<FileInfo> availableFiles = null;
                                if (manInfo.FileNamesLowercase != null)
                                {
                                    // Each name listed in the manifest is collected from the
                                    // captured files by lower-case name. Duplicates of a name are
                                    // counted as extra matches.
                                    foreach (var fileName in manInfo.FileNamesLowercase)
                                    {
                                        var fileNameLocal = fileName;
                                        if (availableFiles == null)
                                        {
                                            availableFiles = files.Where(f => f.Name.ToLower().CompareTo(fileNameLocal) == 0);
                                        }
                                        else
                                        {
                                            availableFiles = availableFiles.Concat(files.Where(f => f.Name.ToLower().CompareTo(fileNameLocal) == 0));
                                        }
                                    }

                                    // If the number of matches differs from the number of listed
                                    // names, the assembly is skipped, since its content is
                                    // incomplete or ambiguous.
                                    if (availableFiles == null || availableFiles.Count() != manInfo.FileNamesLowercase.Count)
                                    {
                                        continue;
                                    }
                                }

                                //  FileNames available. It means there is an assembly. Add component and files
                                var comp = string.Format("{0}_{1}_{2}", manInfo.Name, manInfo.Version, manInfo.ProcessorArchitecture);

                                var uniqueComponentPattern = DB.Component.AddRecord(comp, uniqueKey, null);

                                var manifestId = DB.File.AddRecord(destinationPath, uniqueComponentPattern, uniqueKey, fileInfo.Cp);

                                if (!applicationManifestFile.Equals(default(FileInfo)))
                                {
                                    var realPath = applicationManifestFile.RealPath != null ? applicationManifestFile.RealPath : path;
                                    DB.File.AddRecord(ZlpPathHelper.Combine(realPath, applicationManifestFile.Name), uniqueComponentPattern, uniqueKey, applicationManifestFile.Cp);
                                }

                                Identifier objectFileUid = null;
                                if (availableFiles != null)
                                {
                                    var tmpFileId = Identifier.NULL;
                                    foreach (var myfile in availableFiles)
                                    {
                                        var realPath = myfile.RealPath != null ? myfile.RealPath : path;
                                        tmpFileId = DB.File.AddRecord(ZlpPathHelper.Combine(realPath, myfile.Name), uniqueComponentPattern, uniqueKey, myfile.Cp);
                                        // The key file is the first COM or executable member. If
                                        // there is none, it is the last member added.
                                        if (objectFileUid == null)
                                        {
                                            if (IsCom(myfile.Name) || IsExec(myfile.Name))
                                            {
                                                objectFileUid = tmpFileId;
                                            }
                                        }
                                    }

                                    if (objectFileUid == null)
                                    {
                                        objectFileUid = tmpFileId;
                                    }
                                }

                                // The key path is set only for non-user directories. It is the
                                // manifest when the manifest lists no files.
                                if (!DB.Directory[uniqueKey].UnderUser)
                                {
                                    DB.Component[uniqueComponentPattern].KeyPath = availableFiles == null ? manifestId : objectFileUid;
                                }

                                DB.MsiAssembly.AddWin32Assmbly(manInfo, manifestId, uniqueComponentPattern, underUser);

                                if (availableFiles != null)
                                {
                                    files = files.Except(availableFiles).ToList();
                                }

                                // The manifest, .policy and .cat files of this assembly leave the
                                // rest. Other manifests still present in the outer loop's snapshot
                                // are still processed.
                                files = files.Except(files.Where(f => f.Name.ToLower().CompareTo((manInfo.ManifestName + ".manifest").ToLower()) == 0 ||
                                                                        f.Name.ToLower().CompareTo((manInfo.ManifestName + ".policy").ToLower()) == 0 ||
                                                                        f.Name.ToLower().CompareTo((manInfo.ManifestName + ".cat").ToLower()) == 0)).ToList();
                            }
                        }
                    }
                }
            }

            return files;
        }

        private static IEnumerable<FileInfo> AddHelpFiles(Identifier dirId, string parentFolder, IEnumerable<FileInfo> theRest
			, string ext, Predicate<string> predicate)
        {
            // Files are grouped by lower-cased base name, so "App.hlp" and "app.cnt" form one
            // group.
            var helpFileGroups = theRest
                .Where(helpFile => predicate.Invoke(helpFile.Name))
                .GroupBy(helpFile => FileSystemHelper.GetFileNameWithoutExtension(helpFile.Name).ToLowerInvariant());

            var registryOnly = !DB.Directory.IsPerUser(dirId);

            foreach (var helpFileGroup in helpFileGroups)
            {
                string mainHelpFile;
                try
                {
                    // A group needs exactly one main file named base plus ext. Groups with none or
                    // with several are skipped and stay in the rest.
                    mainHelpFile = helpFileGroup.Single(info => info.Name.ToLowerInvariant() == (helpFileGroup.Key + ext).ToLowerInvariant()).Name;
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                //  adding info...
                var alreadyExists = new List<FileInfo>();
                foreach (var fileInfo in helpFileGroup)
                {
                    var destinationPath = parentFolder + "\\" + fileInfo.Name;
                    var existingFileRecord = DB.File.FirstOrDefault(item => item.Value.PersistAction == RecordAction.Create &&
                        item.Value.SetPath.Equals(destinationPath, StringComparison.InvariantCultureIgnoreCase));

                    if (existingFileRecord.Value != null)
                    {
                        if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                        {
                            UpdateFile(fileInfo, existingFileRecord.Value);
                        }

                        alreadyExists.Add(fileInfo);
                    }
                }

                // excluding already existing
                theRest = theRest.Except(alreadyExists);

                var remainingFiles = helpFileGroup.Except(alreadyExists);
                // Without AddFiles, the method returns after the first group, so later groups are
                // neither updated nor removed.
                if (!DB.IsOptionApplied(TransformUpdate.AddFiles))
                {
                    return theRest;
                }

                if (!remainingFiles.Any())
                {
                    continue;
                }

                var componentUID = DB.Component.AddRecord(mainHelpFile, dirId, null);

                foreach (var fileInfo in remainingFiles)
                {
                    var fileUID = DB.File.AddRecord(ZlpPathHelper.Combine(parentFolder, fileInfo.Name), componentUID, dirId, fileInfo.Cp);
                    if (mainHelpFile == fileInfo.Name && registryOnly)
                    {
                        DB.Component.AddedRecord.KeyPath = fileUID;
                    }

                    // Excluding inside the loop has the same result as doing it once, because the
                    // same set is removed each time.
                    theRest = theRest.Except(remainingFiles);
                }
            }

            return theRest;
        }

        #endregion
    }
    #endregion
}
