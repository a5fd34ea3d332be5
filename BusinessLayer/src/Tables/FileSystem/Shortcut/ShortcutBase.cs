/*
 * Keeps the shortcut table as identifier-keyed records. Parse loads rows from an MSI's Shortcut
 * table unchanged, and Fill merges captured shortcut descriptions from Shortcuts into it. For each
 * captured shortcut Fill looks for an existing record by folder and name. A match is updated field
 * by field when the UpdateFiles option is applied. Otherwise a new record is built when AddFiles
 * is applied and the profile filters allow it, resolving its directory, working directory, icon
 * and target. Target and working-directory resolution can add components, feature links,
 * properties and directories to the shared DB tables, and update methods compare against the paths
 * an existing record resolves to before marking it for update.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using DataLayer;
using Tordadex.MsiEditor;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Interfaces;

#endregion

namespace BusinessLayer.Tables.FileSystem.Shortcut
{
    internal class ShortcutBase : IdentifierTable<ShortcutRecord>, IFillable, IParseMsiStrategy
    {
        /// <summary>
        /// Logger for this type; written to only when a shortcut target has no File record.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Captured shortcut descriptions that Fill merges into the table; Fill returns at once
        /// while this is null.
        /// </summary>
        protected IEnumerable<ShortCutInfo> Shortcuts;

        /// <summary>
        /// Walks Shortcuts once, so a captured shortcut that matches an existing record is never
        /// added a second time, whichever options are applied.
        /// </summary>
        public void Fill()
        {
            if (Shortcuts == null) return;
            ShortcutRecord existedShotcut;
            foreach (ShortCutInfo shortcutInfo in Shortcuts)
            {
                // The lookup throws on an empty Directory or Name, and gives null for a name whose
                // extension is not .lnk or whose folder is no known directory path.
                existedShotcut = FirstOrDefault(shortcutInfo);
                if (existedShotcut != null)
                {
                    // An existing shortcut is updated only under UpdateFiles; the continue skips
                    // the add path in both cases.
                    if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                        UpdateShortcut(existedShotcut, shortcutInfo);
                    continue;
                }
                // Both the AddFiles option and the profile filters must pass; the filters see the
                // full .lnk path built from folder and name.
                if (DB.IsOptionApplied(TransformUpdate.AddFiles) &&
                    (IsShortcutAllowed(ZetaLongPaths.ZlpPathHelper.Combine(shortcutInfo.Directory, shortcutInfo.Name),
                        shortcutInfo.ExeName, shortcutInfo.IsAdv)))
                {
                    Identifier directoryId;
                    Identifier workDirId = Identifier.NULL;
                    // The folder is lowercased to match the lowercased directory paths in the
                    // query below. For folder c:\a\b, a non-SubDir directory at c:\a\ matches
                    // because c:\a\b\ starts with c:\a\. One at c:\ab does not, since the appended
                    // backslash stops partial-name hits.
                    string shortcutDir = shortcutInfo.Directory.ToLower();
                    string workingDir = shortcutInfo.WorkingDirectory.ToLower();
                    if (workingDir.EndsWith("\\"))
                        workingDir = workingDir.Substring(0, workingDir.Length - 1);

                    // A SubDir directory must equal the shortcut folder. Any other directory
                    // counts when the folder is its path or lies below it. The deepest hit is
                    // taken.
                    List<DirectoryRecord> allExistingDically =
                        (from dir in DB.Directory.Values
                         where
                             (dir.SubDir && DB.Directory.GetPath(dir.DirectoryId).ToLower().CompareTo(shortcutDir) == 0) ||
                             (!dir.SubDir && (shortcutDir + "\\").StartsWith(DB.Directory.GetPath(dir.DirectoryId).ToLower().TrimEnd('\\') + "\\"))
                         orderby DB.Directory.GetPath(dir.DirectoryId).Length descending
                         select dir).ToList();

                    // When no directory path matches, any directory that lists the folder among
                    // its AllPaths is taken, compared case-insensitively.
                    if (allExistingDically == null || !allExistingDically.Any())
                    {
                        allExistingDically =
                            DB.Directory.Values.Where(dir =>
                                dir.AllPaths != null && dir.AllPaths.Any(item => item.Equals(shortcutDir, StringComparison.InvariantCultureIgnoreCase))).ToList();
                    }

                    if (allExistingDically != null && allExistingDically.Any())
                    {
                        // From the first query this is the deepest matching path; from the
                        // fallback it is the first hit in table order.
                        directoryId = allExistingDically.FirstOrDefault().DirectoryId;
                    }
                    else
                    {
                       
                        // With no matching directory a new one is added: from DirInfo when it
                        // carries a DirectoryId, else from the plain folder path. DirInfo must be
                        // non-null at this point.
                        directoryId = (!string.IsNullOrEmpty(shortcutInfo.DirInfo.DirectoryId))
                                          ? DB.Directory.AddDir(shortcutInfo.DirInfo)
                                          : DB.Directory.AddRecord(shortcutInfo.Directory);
                    }

                    // An empty working directory leaves workDirId NULL; it then falls back to the
                    // shortcut's own directory after the target is resolved.
                    if (!string.IsNullOrEmpty(shortcutInfo.WorkingDirectory))
                        workDirId = GetOrCreateWorkDirId(shortcutInfo.WorkingDirectory, shortcutInfo.Name);
                    // The record key comes from the shortcut name without its extension, passed
                    // through NewUniqueKey.
                    Identifier shortName = NewUniqueKey(FileSystemHelper.GetFileNameWithoutExtension(shortcutInfo.Name));
                    int iconIndex = shortcutInfo.IconIndex;
                    // Null or empty arguments both become an empty string.
                    string arg = shortcutInfo.Arguments != null && !String.IsNullOrEmpty(shortcutInfo.Arguments)
                                     ? (shortcutInfo.Arguments)
                                     : string.Empty;
                    Identifier iconId = Identifier.NULL;
                    // hasIcon turns false only when the captured Icon is empty, and then the
                    // record gets no icon even if a matching Icon record exists.
                    bool hasIcon = true;

                    // The expected extracted icon is SnapShotFolder\ico_files\<name>.ico; for
                    // App.lnk that is ico_files\App.ico. An Icon record with that path, compared
                    // in lowercase, is reused.
                    string iconDir = ZetaLongPaths.ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, "ico_files");
                    string iconFile = FileSystemHelper.GetFileNameWithoutExtension(shortcutInfo.Name) + ".ico";
                    string iconPath = ZetaLongPaths.ZlpPathHelper.Combine(iconDir, iconFile);
                    var icon = DB.Icon.Values.FirstOrDefault(ico => ico.IconPath.ToLower().CompareTo(iconPath.ToLower()) == 0);
                    if (!String.IsNullOrEmpty(shortcutInfo.Icon))
                    {
                        if (icon == null)
                        {
                            // An already extracted icon file is preferred when it exists on disk.
                            // Otherwise the icon is pulled from the .lnk itself into iconPath,
                            // creating ico_files first.
                            if (!String.IsNullOrEmpty(shortcutInfo.ExtraxtedIconPath) && System.IO.File.Exists(shortcutInfo.ExtraxtedIconPath))
                            {
                                iconId = DB.Icon.AddRecord(shortcutInfo.ExtraxtedIconPath);
                                // The index is reset because the record now points at the icon
                                // file that was just added.
                                iconIndex = 0;
                            }
                            else
                            {
                                if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(iconDir))
                                {
                                    ZetaLongPaths.ZlpIOHelper.CreateDirectory(iconDir);
                                }
                                bool success = Win32Api.ShortcutIconGet(ZetaLongPaths.ZlpPathHelper.Combine(shortcutInfo.Directory, shortcutInfo.Name), iconPath);
                                // If extraction fails, iconId stays Identifier.NULL while hasIcon
                                // stays true, so the record carries that NULL icon.
                                if (success)
                                {
                                    iconId = DB.Icon.AddRecord(iconPath);
                                    iconIndex = 0;
                                }
                            }
                        }
                        else
                        {
                            // A reused icon keeps the captured index unless its file is a .ico,
                            // whose index becomes 0.
                            iconId = icon.Name;
                            if (icon.IconPath.ToLower().EndsWith(".ico"))
                                iconIndex = 0;
                        }
                    }
                    else
                        hasIcon = false;
                    // The file name comes from the shortcut name without extension and the
                    // shortcut folder, through ShortNamesHelper.
                    Filename filename = ShortNamesHelper.GetComplexFileName(FileSystemHelper.GetFileNameWithoutExtension(shortcutInfo.Name), shortcutInfo.Directory);
                    Identifier componentId;
                    // This call must come before the record is built. It sets componentId, and for
                    // a Permanent target component it can switch shortcutInfo.IsAdv to false,
                    // which is then stored on the record.
                    string target = GetOrCreateShortcutTarget(shortcutInfo, out componentId);
                    // Falls back to the shortcut directory for the working directory, or null when
                    // that directory id equals an empty identifier.
                    if (workDirId == Identifier.NULL)
                        workDirId = directoryId == new Identifier(string.Empty, false) ? null : directoryId;
                    // The captured ExeName fills the Description column and Hotkey is always 0.
                    // ShowCmd and IsAdv come from the captured info.
                    ShortcutRecord sr = new ShortcutRecord(shortName,
                                                           directoryId,
                                                           filename, componentId, new MSILayer.ColumnDataTypes.Shortcut(target), new Formatted(arg),
                                                           shortcutInfo.ExeName, 0, hasIcon ? iconId : null, iconIndex, shortcutInfo.ShowCmd, workDirId, shortcutInfo.IsAdv);
                    DB.Shortcut.Add(shortName, sr);
                }
            }
        }

        public override string TableName
        {
            get { return "Shortcut"; }
        }

        #region IParseMsiStrategy Members

        /// <summary>
        /// Loads every row of the MSI Shortcut table, if the table exists; a missing table leaves
        /// this table untouched.
        /// </summary>
        public void Parse(MsiParser.MsiParsed msi)
        {
            MsiTable table = msi.Msi.GetTable("shortcut");
            if (table != null)
            {
                foreach (MsiRow row in table.Rows)
                {
                    //try catch needed for wise installer msi files
                    string Shortcut;
                    string Directory_;
                    string Name;
                    string Component_;
                    string Target;
                    string Arguments;
                    string Description;
                    int? Hotkey;
                    string Icon_;
                    int? IconIndex;
                    int? ShowCmd;
                    string WkDir;
                    try
                    {
                        Shortcut = row["Shortcut"] as string;
                        Directory_ = row["Directory_"] as string;
                        Name = row["Name"] as string;
                        Component_ = row["Component_"] as string;
                        Target = row["Target"] as string;
                        Arguments = row["Arguments"] as string;
                        Description = row["Description"] as string;
                        // Integer columns go through the helper with their column definitions, so
                        // an empty cell can stay null.
                        Hotkey = ParseMsiHelper.GetNullableInteger(row, table.Columns["Hotkey"]);
                        Icon_ = row["Icon_"] as string;
                        IconIndex = ParseMsiHelper.GetNullableInteger(row, table.Columns["IconIndex"]);
                        ShowCmd = ParseMsiHelper.GetNullableInteger(row, table.Columns["ShowCmd"]);

                        WkDir = row["WkDir"] as string;
                    }
                    catch (KeyNotFoundException ex)
                    {
                        throw new MsiColumnNotFoundException(msi.Msi.FileName, "Shortcut", string.Empty,
                                                             "Table Shortcut does not contains all necessary columns.",
                                                             ex);
                    }

                    Identifier Shortcut_ = new Identifier(Shortcut, true);
                    // A row counts as advertised when its Target names an existing Feature key; a
                    // null Target is looked up as an empty string.
                    bool isAdvShortcut = DB.Feature.ContainsKey((Identifier)(Target ?? string.Empty));
                    // Each loaded record gets PersistAction Not, so rows read from the MSI are
                    // left alone on save until an update or delete marks them.
                    ShortcutRecord ds = new ShortcutRecord(Shortcut_,
                                                           (Identifier)Directory_, new Filename((String)Name, persistent: true),
                                                           (Identifier)Component_, new MSILayer.ColumnDataTypes.Shortcut((String)Target),
                                                           new Formatted((String)Arguments), (String)Description,
                                                           (Int32?)Hotkey, (Identifier)Icon_, (Int32?)IconIndex,
                                                           !ShowCmd.HasValue
                                                               ? null as ShortCutShowCmd?
                                                               : (ShortCutShowCmd)ShowCmd.Value, (Identifier)WkDir,
                                                           isAdvShortcut) { PersistAction = RecordAction.Not };
                    this[Shortcut_] = ds;
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns false only when no record matches the folder and name. A match returns true, but
        /// is marked for deletion only under UpdateFiles. An empty name throws
        /// ArgumentNullException rather than ArgumentException.
        /// </summary>
        public bool TryDeleteShortcut(string directory, string name)
        {
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentException("Can't be null or empty", "directory");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            ShortcutRecord shortcut = FirstOrDefault(directory, name);
            if (shortcut == null) return false;
            if (!DB.IsOptionApplied(TransformUpdate.UpdateFiles)) return true;
            shortcut.PersistAction = RecordAction.Delete;
            return true;
        }


        /// <summary>
        /// Matches by the captured folder and name; see the overload below for the rules.
        /// </summary>
        public ShortcutRecord FirstOrDefault(ShortCutInfo shortcutInfo)
        {
            return FirstOrDefault(shortcutInfo.Directory, shortcutInfo.Name);
        }

        /// <summary>
        /// Only .lnk names or names without an extension can match: App.url gives null, while
        /// App.lnk and App both search for App. The folder must equal, case-insensitively, one of a
        /// directory's AllPaths, or its Path when AllPaths is null, and only the first such
        /// directory is searched. The name is compared case-sensitively with the record's long
        /// name, or its short name when the long one is empty.
        /// </summary>
        public ShortcutRecord FirstOrDefault(string directory, string name)
        {
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentException("Can't be null or empty", "directory");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            string extension = ZetaLongPaths.ZlpPathHelper.GetExtension(name);
            if (!string.IsNullOrEmpty(extension) && !extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                return null;
            name = FileSystemHelper.GetFileNameWithoutExtension(name);

            DirectoryRecord existedDirectory = DB.Directory.Values
                .FirstOrDefault(item => (item.AllPaths == null) ?
                    item.Path.Equals(directory, StringComparison.OrdinalIgnoreCase) :
                    item.AllPaths.Any(path => path.Equals(directory, StringComparison.OrdinalIgnoreCase)));
            if (existedDirectory == null) return null;
            ShortcutRecord result = this.Values.FirstOrDefault(item => item.Directory == existedDirectory.DirectoryId &&
                                                    (!string.IsNullOrEmpty(item.Name.Long) ? item.Name.Long.Equals(name) : item.Name.Short.Equals(name)));
            return result;
        }

        /// <summary>
        /// Applies each field update in turn; every step that changes something sets PersistAction
        /// to Update, and the target step may also swap the component.
        /// </summary>
        public void UpdateShortcut(ShortcutRecord existedShotcut, ShortCutInfo newInfo)
        {
            UpdateShortcutArgument(existedShotcut, newInfo.Arguments);
            UpdateShortcutDescription(existedShotcut, string.Empty);
            UpdateShortcutShowCmd(existedShotcut, newInfo.ShowCmd);
            UpdateShortcutWkDir(existedShotcut, newInfo.WorkingDirectory);
            UpdateShortcutTarget(existedShotcut, newInfo);
        }

        private void UpdateShortcutArgument(ShortcutRecord existedShotcut, string newArgs)
        {
            // Arguments are replaced only when the record already has non-empty arguments that
            // differ ignoring case. Empty existing arguments are never filled, and /a versus /A
            // counts as equal.
            if (!string.IsNullOrEmpty((existedShotcut.Arguments).ToString()) &&
                !(existedShotcut.Arguments).ToString()
                                 .Equals(newArgs, StringComparison.OrdinalIgnoreCase))
            {
                existedShotcut.Arguments = new Formatted(newArgs);
                existedShotcut.PersistAction = RecordAction.Update;
            }
        }

        private void UpdateShortcutShowCmd(ShortcutRecord existedShotcut, ShortCutShowCmd newShowCmd)
        {
            // A missing ShowCmd counts as Normal. A null value with a new value of Normal changes
            // nothing, while null with Minimized sets Minimized.
            if (!existedShotcut.ShowCmd.HasValue && newShowCmd == ShortCutShowCmd.Normal) return;
            if (existedShotcut.ShowCmd != newShowCmd || !existedShotcut.ShowCmd.HasValue)
            {
                existedShotcut.ShowCmd = newShowCmd;
                existedShotcut.PersistAction = RecordAction.Update;
            }
        }

        private void UpdateShortcutDescription(ShortcutRecord existedShotcut, string newDescription)
        {
        }

        private void UpdateShortcutWkDir(ShortcutRecord existedShotcut, string newWkDir)
        {
            // The current working directory id is resolved to every path it stands for. Nothing
            // changes when the new path is one of them; a null WkDir throws here.
            IEnumerable<string> allWorkDirPaths = ResolveShortcutWorkDir(existedShotcut.WkDir);
            if (allWorkDirPaths.Any(item => item.Equals(newWkDir, StringComparison.OrdinalIgnoreCase))) return;
            Identifier workDirId = GetOrCreateWorkDirId(newWkDir, existedShotcut.Name.PathName);
            existedShotcut.WkDir = workDirId;
            existedShotcut.PersistAction = RecordAction.Update;
        }

        private void UpdateShortcutTarget(ShortcutRecord existedShotcut, ShortCutInfo newInfo)
        {
            // The new target path is ExePath plus ExeName; c:\app and run.exe give c:\app\run.exe.
            string newTarget = newInfo.ExePath + "\\" + newInfo.ExeName;
            IEnumerable<string> allTargetPaths = ResolveShortcutTarget(existedShotcut);
            // When the current target cannot be resolved to paths, the target is left as it is.
            if (allTargetPaths == null) return;
            if (allTargetPaths.Any(item => item.Equals(newTarget, StringComparison.OrdinalIgnoreCase))) return;
            Identifier componentId;
            string newTargetProperty = GetOrCreateShortcutTarget(newInfo, out componentId);
            existedShotcut.Target = new MSILayer.ColumnDataTypes.Shortcut(newTargetProperty);
            existedShotcut.Component = componentId;
            existedShotcut.PersistAction = RecordAction.Update;
        }

        /// <summary>
        /// Builds the Target column value for a captured shortcut and returns the component the
        /// shortcut belongs to. The target exe is first looked up in the File table by SetPath,
        /// case-insensitively. The default pair returned when nothing matches has a null Value,
        /// which selects the branch for files that are not in the package.
        /// </summary>
        private string GetOrCreateShortcutTarget(ShortCutInfo shortcut, out Identifier componentId)
        {
            string targetPath = shortcut.ExePath + "\\" + shortcut.ExeName;
            var targetFile = DB.File.FirstOrDefault(file => targetPath.Equals(file.Value.SetPath, StringComparison.OrdinalIgnoreCase));
            FileRecord targetFileRecord = targetFile.Value;
            if (targetFileRecord != null)
            {
                componentId = targetFileRecord.Component_;
                // An advertised shortcut launches its component's key path. A target file inside a
                // non-Permanent _Files component whose key path is another file is therefore moved
                // into a new component of its own, keyed on that file and linked to the same
                // feature.
                if (shortcut.IsAdv)
                {
                    if (componentId.ToString().EndsWith("_Files") && DB.Component[componentId].Attributes != ComponentAttributes.Permanent && !DB.Component[componentId].KeyPath.Equals(targetFileRecord.File))
                    {
                        ComponentRecord oldComponentRecord = DB.Component[componentId];
                        FeatureComponentRecord oldFeatureComponentRecord = DB.FeatureComponent[componentId];
                        componentId = DB.Component.AddRecord(targetFileRecord.File.ToString(), oldComponentRecord.Directory, targetFileRecord.File);
                        targetFileRecord.Component_ = componentId;
                        DB.FeatureComponent.AddRecord(oldFeatureComponentRecord.Feature, componentId);
                    }

                    // Permanent components cannot stay advertised. The target path is rewritten
                    // with environment-based folders from the machine configuration in the diff
                    // file's first targetconfig element, IsAdv is cleared on the captured info,
                    // and a property reference is returned.
                    if (DB.Component[componentId].Attributes == ComponentAttributes.Permanent)
                    {
                        #region convert to not advertised
                        bool pathWasChanged = false;
                        
                            var doc = XDocument.Load(GeneralConfiguration.DiffFileLocation);
                            TSerializer<MachineConfiguration> ser = new TSerializer<MachineConfiguration>();
                            MachineConfiguration machineConf = ser.GetObjModel((XNode)doc.Descendants("targetconfig").First());

                            var path = PathParser.SetEnvToPath(targetPath, ref pathWasChanged, true, false, machineConf);
                            shortcut.IsAdv = false;
                            return GetOrCreateProperty(shortcut, path);
                        #endregion
                    }
                    // The advertised target is the feature that owns the component.
                    return DB.FeatureComponent[componentId].Feature.ToString();
                }
                // A non-advertised shortcut moves to the current-user component, passing whether
                // the original component has the Transitive attribute. The target is the formatted
                // file reference built from the long file name, or the short one when the long is
                // empty, and then passed through CorrectsKeys.
                componentId = DB.Component.GetCurentUserComponent(DB.Component[componentId].Attributes.IsAttributeSet(ComponentAttributes.Transitive));
                var key = "[#" + ((string.IsNullOrEmpty(targetFileRecord.FileName.Long)) ? targetFileRecord.FileName.Short : targetFileRecord.FileName.Long) + "]";
                return PathParser.CorrectsKeys(key, componentId);
            }
            // The target is not a packaged file. Under AddFiles the current-user component is
            // used, otherwise the first component key, which is null for an empty table.
            Log.DebugFormat("'{3}': {0}: '{1}\\{2}'", Messages.GetText("NON_SOURCE_FILE"), shortcut.ExePath, shortcut.ExeName, shortcut.Name);
            componentId = DB.IsOptionApplied(TransformUpdate.AddFiles)
                              ? DB.Component.GetCurentUserComponent(false)
                              : DB.Component.Keys.FirstOrDefault();
            // Under the Properties option the raw path is stored in a property and referenced as
            // [NAME]; otherwise the path goes in as is.
            return DB.IsOptionApplied(TransformUpdate.Properties) ? GetOrCreateProperty(shortcut, targetPath) : targetPath;
        }

        /// <summary>
        /// Reuses a property whose value equals the path exactly, case-sensitively, or adds one
        /// with suffix TRG. Either way the result is wrapped as [NAME]; a default pair with a null
        /// Key means no match.
        /// </summary>
        private string GetOrCreateProperty(ShortCutInfo shortcut, string targetPath)
        {
            var properties = DB.Property.ToList();
            var property = properties.Find(item => item.Value.Value.Equals(targetPath));
            Identifier propertyName;
            if (property.Key == null)
            {
                propertyName = AddPropertyWithPath(shortcut.Name, targetPath, "TRG");
            }
            else
            {
                propertyName = property.Key;
            }
            return String.Format("[{0}]", propertyName);
        }
        /// <summary>
        /// Builds prefix + ProductName + _ + unique key + _ + suffix in upper case: P, Tool, App
        /// and TRG give PTOOL_APP_TRG. The ProductName property must exist.
        /// </summary>
        private Identifier AddPropertyWithPath(string fileName,  string targetPath, string suffix)
        {
            string propertyName = string.Format("{0}{1}_{2}_{3}", ProfileConfiguration.CurrentProfile.AppSettingsPrefix,
                                                         DB.Property[(Identifier)"ProductName"].Value,
                                                         NewUniqueKey(FileSystemHelper.GetFileNameWithoutExtension(fileName)), suffix).ToUpper();
            // Names of 73 characters or more are cut to 70; names of 71 or 72 characters stay
            // whole. GetUniqueIdentifier then settles any clash.
            if (propertyName.Length > 72) propertyName = propertyName.Substring(0, 70);
            var propertyId = DB.Property.GetUniqueIdentifier(propertyName);
            DB.Property.AddRecord(propertyId, targetPath);
            return propertyId;
        }

        /// <summary>
        /// Picks the resolver by the record's IsAdv flag; both give null when the target cannot be
        /// traced.
        /// </summary>
        private IEnumerable<string> ResolveShortcutTarget(ShortcutRecord shortcut)
        {
            if (shortcut.IsAdv)
                return ResolveAdvertisedShortcutTarget(shortcut);
            return ResolveNonAdvertisedShortcutTarget(shortcut);
        }

        /// <summary>
        /// The [# test must come before the [ test, since both forms start with a bracket. A file
        /// reference walks file, then component, then directory, and yields each directory path
        /// joined with the file name. A property reference yields the property value. A plain path
        /// yields null, and records marked for deletion are skipped.
        /// </summary>
        private IEnumerable<string> ResolveNonAdvertisedShortcutTarget(ShortcutRecord shortcut)
        {
            string target = shortcut.Target.ToString();
            if (target.StartsWith("[#"))
            {
                // Trim strips any of the characters [, # and ] from both ends, turning [#run.exe]
                // into run.exe.
                var fileId = (Identifier)target.Trim("[#]".ToCharArray());
                var file = DB.File.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete &&
                                                                 item.File == fileId);
                if (file == null) return null;
                var component = DB.Component.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete &&
                                                                       item.Component == file.Component_);
                if (component == null) return null;
                var directory = DB.Directory.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete &&
                                                                           item.DirectoryId == component.Directory);
                if (directory == null) return null;
                string fileName = (string.IsNullOrEmpty(file.FileName.Long)) ? file.FileName.Short : file.FileName.Long;
                return directory.AllPaths.Select(dir => dir + "\\" + fileName).ToList();
            }
            if (target.StartsWith("["))
            {
                var propertyId = (Identifier)target.Trim("[]".ToCharArray());
                var property = DB.Property.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete &&
                                                                         item.Property == propertyId);
                if (property == null) return null;
                return new List<string> { property.Value };
            }
            return null;
        }

        /// <summary>
        /// Resolves through the component's key path file and directory. Permanent or
        /// ODBCDataSource components, and any record marked for deletion along the way, give null.
        /// </summary>
        private IEnumerable<string> ResolveAdvertisedShortcutTarget(ShortcutRecord shortcut)
        {
            var component = DB.Component.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete &&
                                                                       item.Component == shortcut.Component);
            if (component == null) return null;
            if ((component.Attributes & ComponentAttributes.Permanent) == ComponentAttributes.Permanent
                || (component.Attributes & ComponentAttributes.ODBCDataSource) == ComponentAttributes.ODBCDataSource) return null;
            var file = DB.File.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete &&
                                                                    item.File == component.KeyPath);
            if (file == null) return null;
            var directory = DB.Directory.Values.FirstOrDefault(item => item.PersistAction != RecordAction.Delete &&
                                                                       item.DirectoryId == component.Directory);
            if (directory == null) return null;
            string fileName = (string.IsNullOrEmpty(file.FileName.Long)) ? file.FileName.Short : file.FileName.Long;
            return directory.AllPaths.Select(dir => dir + "\\" + fileName).ToList();
        }

        /// <summary>
        /// Tries, in order: a live property whose value equals the path ignoring case, a new WKD
        /// property for UNC paths starting with \\, and the first directory that matches the path.
        /// A SubDir directory must list the path exactly; any other directory matches when the path
        /// equals or lies below one of its paths. When none of these hits, a virtual directory is
        /// added.
        /// </summary>
        private Identifier GetOrCreateWorkDirId(string newWkDir, string shortcutName)
        {
            var property = DB.Property.Values.FirstOrDefault(item => item.Value.Equals(newWkDir, StringComparison.OrdinalIgnoreCase) && item.PersistAction != RecordAction.Delete);
            if (property != null) return property.Property;
            if (newWkDir.StartsWith ("\\\\"))
            {
                return AddPropertyWithPath(shortcutName, newWkDir, "WKD");
            }
            var directory = DB.Directory.Values.FirstOrDefault(
                    dir => (dir.SubDir && dir.AllPaths.Any(item => item.Equals(newWkDir, StringComparison.OrdinalIgnoreCase)) ||
                           (!dir.SubDir && dir.AllPaths.Any(item => (newWkDir + "\\").StartsWith(item.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) && dir.PersistAction != RecordAction.Delete)));
            
            return (directory != null) ? directory.DirectoryId : DB.Directory.AddVirtDir(newWkDir);
            
        }

        /// <summary>
        /// The id is checked first as a live property, giving its single value, and then as a live
        /// directory, giving all its paths. Otherwise the list is empty, so the caller's match test
        /// fails and a new id is created.
        /// </summary>
        private IEnumerable<string> ResolveShortcutWorkDir(Identifier workDirId)
        {
            if (workDirId == null) throw new ArgumentNullException("workDirId");
            if (DB.Property.ContainsKey(workDirId) && DB.Property[workDirId].PersistAction != RecordAction.Delete)
                return new List<string> { DB.Property[workDirId].Value };
            if (DB.Directory.ContainsKey(workDirId) && DB.Directory[workDirId].PersistAction != RecordAction.Delete)
                return DB.Directory[workDirId].AllPaths;
            return new List<string>();
        }

        /// <summary>
        /// Each exclusion the profile switches on (desktop, quick launch, uninstall) requires
        /// CheckShortcutRegExp for that category to accept the .lnk path; the first refusal returns
        /// false.
        /// </summary>
        private static bool IsShortcutAllowed(string lnkPath, string exePath, bool isAdv)
        {
            if (ProfileConfiguration.CurrentProfile.IsExcludeDesktopShortcuts &&
                !ProfileConfiguration.CurrentProfile.CheckShortcutRegExp(AppliedToTypeForShotcuts.Desktop, lnkPath)) return false;
            if (ProfileConfiguration.CurrentProfile.IsExcludeQuickLaunchShortcuts &&
                !ProfileConfiguration.CurrentProfile.CheckShortcutRegExp(AppliedToTypeForShotcuts.QuickLaunch, lnkPath)) return false;
            if (ProfileConfiguration.CurrentProfile.IsExcludeUninstallShortcuts &&
                !ProfileConfiguration.CurrentProfile.CheckShortcutRegExp(AppliedToTypeForShotcuts.Uninstall, lnkPath)) return false;
            return true;
        }

        [Obsolete]
        private static string ReplaceSymbols(string value)
        {
            string result = value;
            return result;
        }
    }
}
