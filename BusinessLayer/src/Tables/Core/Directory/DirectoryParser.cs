/*
 * Assigns Windows Installer Directory-table data to the dir tree under the localdrives element of
 * an XML document, and builds Directory records from single dir elements. Parsing first strips
 * attributes left by an earlier run. It then matches included dirs against the OS-specific paths
 * in SystemData.MsiTemplate and, for MST packages, against existing DB.Directory records. Next it
 * gives unassigned top-level drives stub entries, and finally derives identifiers for the
 * remaining children from their already assigned parents, top-down. The static uniqueIDs set is
 * cleared when Parsing starts and filled by each assignment and by UniqueName, so generated
 * identifiers do not collide within one run. PathParser resolves environment-variable and registry
 * paths for the template matching, for SetPath and for MsiTemplateDir, which stores one dir
 * element as a record in DB.Directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using DataLayer;
using log4net;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Core.Directory
{
    /// <summary>
    /// Holds no per-call state apart from uniqueIDs, which Parsing resets and UniqueName extends.
    /// </summary>
    internal static class DirectoryParser
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Matches plus, comma, semicolon, equals, square brackets, space and dot; UniqueShortName
        /// cuts a short-name stem at the first such character and strips all of them.
        /// </summary>
        private static readonly Regex ShortNameInvalidCharsRe = new Regex(@"[+,;=\[\] .]");
        /// <summary>
        /// Hash of identifiers, which belongs to <i>directory.xml</i>, 
        /// <b>AND</b> to <i>msi_template.xml</i>
        /// </summary>
        private static readonly HashSet<string> uniqueIDs = new HashSet<string>();

        /// <summary>
        ///  Parse MSI_Template.xml &amp; directory.xml
        /// </summary>
        public static void Parsing(XDocument document)
        {
            // Resetting the set first keeps identifiers taken in an earlier run from pushing this
            // run's names to numbered variants; every entry is stored lower-cased.
            uniqueIDs.Clear();
            // Without a localdrives element nothing is changed, not even the cleanup below.
            var localdrives = document.Root.Element(@"localdrives");
            if (localdrives == null)
                return;

            // Only dirs marked incl="1" take part; the list is built once, so later queries over
            // it see the same elements while their attributes change.
            var directoriesIncl = localdrives.Descendants("dir").Where(dir => dir.Attribute("incl") != null && dir.Attribute("incl").Value.Equals("1")).ToList();
            foreach (var dir in directoriesIncl)
            {
                // Removes the attributes this method adds, so re-parsing the same document starts
                // from the raw tree and the Directory_id == null tests below find all included
                // dirs again.
                dir.RemoveAttribute("Directory_id");
                dir.RemoveAttribute("Directory_Parent");
                dir.RemoveAttribute("DefaultDir");
                dir.RemoveAttribute("FullPath");
                dir.RemoveAttribute("ShortDirName");
                dir.RemoveAttribute("CompAttr");
                dir.RemoveAttribute("CompAttrSubdir");
                dir.RemoveAttribute("MsiAssemblyOn");
                dir.RemoveAttribute("CustomDir");
                dir.RemoveAttribute("custom_action");
                dir.RemoveAttribute("subdir");
                dir.RemoveAttribute("msi_dir");
                dir.RemoveAttribute("per_user");

                dir.RemoveAttribute("SubDir");
                dir.RemoveAttribute("SetPath");
                dir.RemoveAttribute("SetId");
                dir.RemoveAttribute("SetParent");
                dir.RemoveAttribute("SetDefDir");
                dir.RemoveAttribute("PerUser");
                dir.RemoveAttribute("CA_Action");
                dir.RemoveAttribute("CA_Type");
                dir.RemoveAttribute("CA_Source");
                dir.RemoveAttribute("CA_Target");
                dir.RemoveAttribute("CA_Condition");
                dir.RemoveAttribute("CA_Sequence");
                dir.RemoveAttribute("PropertyName");
                dir.RemoveAttribute("PropertyValue");
            }

            #region Ф-я разбора MSI_Template.xml

            Log.Debug(@"Parse standard MSI directories - msi_template.xml");
            // Each path element of the template is one candidate location for its parent dir;
            // several paths of one dir can match, and each match claims at most one user dir.
            foreach (var path in SystemData.MsiTemplate.Descendants("path"))
            {
                // Built only when a custom-directory lookup is needed; the lambda reads dirId from
                // this iteration.
                Predicate<MachineDirectory> defDirectoryP = null;
                if (path.Attribute("path") == null)
                    continue;

                #region path attributes
                var osMinVer = path.Attribute("os_min_ver");
                // When os_min_ver or os_max_ver is missing, the range defaults to 0 and 10, and
                // OsVersionCalc receives the same fallback for a value it is given.
                var osMin = osMinVer == null ? 0 : SystemData.OsVersionCalc(osMinVer.Value, 0);
                var osMaxVer = path.Attribute("os_max_ver");
                var osMax = osMaxVer == null ? 10 : SystemData.OsVersionCalc(osMaxVer.Value, 10);
                var systemTypeAtr = path.Attribute("SystemType");
                // A missing SystemType counts as x86; the test below picks x64 or x86 from
                // GeneralConfiguration.IsDiff64Bit, so a path matches at most one bitness.
                var systemType = systemTypeAtr != null ? systemTypeAtr.Value.ToLower() : "x86";
                #endregion
                // путь относится к этой ОС
                if (osMin <= SystemData.OsVersion && osMax >= SystemData.OsVersion && systemType == (GeneralConfiguration.IsDiff64Bit ? "x64" : "x86")) 
                {
                    #region path attributes
                    var setPathAtr = path.Attribute("SetPath");
                    // SetPath="1" makes the SubDir set attributes below use this path's resolved
                    // pathId instead of the result of SetPath over the dir's paths.
                    var setPath = setPathAtr != null && setPathAtr.Value.Equals("1", StringComparison.Ordinal);
                    var pathIdAtr = path.Attribute("path_id");
                    #endregion
                    #region dir attributes
                    // The template dir holding this path supplies the Directory-table columns; a
                    // dir lacking any of the three attributes is skipped.
                    var dir = path.Parent;
                    if (dir == null) continue;
                    var dirId = dir.Attribute("Directory_id");
                    if (dirId == null) continue;
                    var parentAttr = dir.Attribute("Directory_Parent");
                    if (parentAttr == null) continue;
                    var defaultDir = dir.Attribute("DefaultDir");
                    if (defaultDir == null) continue;
                    #endregion

                    // pathId is the resolved absolute path compared with the user dir paths below.
                    var pathId = string.Empty;
                    if (pathIdAtr != null)
                    {
                        // A path_id cached on an earlier run skips resolution.
                        pathId = pathIdAtr.Value;
                    }
                    else
                    {
                        // With a loaded target configuration, its custom directories replace
                        // environment and registry resolution: the first unused entry whose DirId
                        // equals the template id, ignoring case, supplies the path and is marked
                        // used, so a second path of the same dir takes the next entry.
                        if (TargetConfig.IsLoaded && TargetConfig.MachineConfig.CustomDirectories != null)
                        {
                            var findList = TargetConfig.MachineConfig.CustomDirectories;
                            if (defDirectoryP == null)
                                defDirectoryP = defdir => defdir.DirId.ToLower() == dirId.Value.ToLower() && !defdir.AlreadyUsed;
                            var defDirectory = findList.Find(defDirectoryP);
                            if (defDirectory != null)
                            {
                                pathId = defDirectory.FullPath;
                                defDirectory.AlreadyUsed = true;
                            }
                        }
                        else
                        {
                            // PathParser returns the input unchanged when a registry path cannot
                            // be read or there is nothing to expand, which the check below treats
                            // as a failure.
                            pathId = PathParser(path.Attribute("path").Value);
                        }
                        // An unchanged path could not be resolved on this machine, so it is logged
                        // and skipped without caching.
                        if (path.Attribute("path").Value.Equals(pathId, StringComparison.InvariantCulture))
                        {
                            Log.DebugFormat("Path parsing fail: dir = '{0}'; OS Min={1}; OS Max={2}; Sys={3}; path='{4}'", path.Parent.Attribute("Directory_id").Value, osMin, osMax, systemType, path.Attribute("path").Value);
                            continue;
                        }
                        // Caching the resolved value on the template element lets later runs and
                        // SetPath reuse it; the template document itself is modified.
                        path.Add(new XAttribute("path_id", pathId));
                    }

                    #region defaultDir attributes

                    // The text after the first colon is kept (IndexOf gives -1 without a colon, so
                    // the whole value stays), and with a bar only the part before it, upper-cased;
                    // for example "PROGRA~1|Program Files" yields PROGRA~1.
                    var defaultDirValue = defaultDir.Value;
                    var isShort = defaultDirValue.Contains("|");
                    var fullDir = defaultDirValue.Substring(defaultDirValue.IndexOf(":") + 1);
                    if (isShort)
                        fullDir = fullDir.Substring(0, fullDir.IndexOf("|")).ToUpper();

                    var subdirAtr = dir.Attribute("subdir");
                    // subdir is true unless the template dir says subdir="0"; false triggers the
                    // SubDir and Set attributes below.
                    var subdir = (subdirAtr == null || !subdirAtr.Value.Equals("0", StringComparison.Ordinal));

                    var msiAssamblyAtr = dir.Attribute("MsiAssemblyOn");
                    var msiAssId = msiAssamblyAtr == null ? string.Empty : dir.Attribute("MsiAssemblyOn").Value;

                    var customDirAtr = dir.Attribute("CustomDir");
                    var customDir = customDirAtr != null && customDirAtr.Value == "1";

                    // Only the first custom_action child is used.
                    var custom_action = dir.Elements("custom_action");
                    var haveCA = custom_action.Count() > 0;

                    var CAElem = haveCA ? custom_action.FirstOrDefault() : null;
                    #endregion

                    #region Comp
                    // Template dirs whose msi_dir attribute names this Directory_id carry the
                    // component attributes; the query is lazy and runs again each time it is read
                    // below.
                    var compsAttr =
                        SystemData.MsiTemplate.Descendants("dir")
                            .Where(
                                dir1 =>
                                {
                                    var dirAtr = dir1.Attribute("msi_dir");
                                    return dirAtr != null && dirAtr.Value.Equals(dirId.Value, StringComparison.InvariantCulture);
                                });
                    
                    var comp = compsAttr.Any();
                    #endregion

                    Log.DebugFormat("MSI directory parsed: {0}, path: {1}", dirId, pathId);

                    #region Не добавленные директории
                    // Lazy over the fixed list, so dirs assigned by an earlier template path drop
                    // out each time it is evaluated.
                    var directoriesExceptAdded = directoriesIncl.Where(dir1 => dir1.Attribute("Directory_id") == null);
                    if (directoriesExceptAdded.Any())
                    {
                        foreach (var atr in directoriesExceptAdded)
                        {
                            // Rebuilds the dir's absolute path by joining the path attributes of
                            // it and its dir ancestors from the root down, each without trailing
                            // backslashes, lower-cased; paths "C:\", "Program Files", "App" give
                            // "c:\program files\app", and a drive alone gives "c:", which the next
                            // step turns into "c:\".
                            var fullDir1 = String.Join(@"\", ((from e in atr.AncestorsAndSelf(@"dir")
                                                               select e.Attribute(@"path").Value.TrimEnd('\\')).Reverse()).ToArray()).ToLower();
                            if (!fullDir1.Contains(@"\"))
                                fullDir1 += @"\";

                            // CompareTo is a culture-aware comparison of the two lower-cased
                            // strings; zero means the user dir is the folder this template path
                            // resolves to.
                            if (pathId.ToLower().CompareTo(fullDir1) == 0)
                            {
                                // The template's id, parent and DefaultDir are copied unchanged,
                                // so the user dir becomes that standard directory rather than a
                                // new one.
                                atr.Add(new XAttribute(@"Directory_id", dirId.Value),
                                        new XAttribute(@"Directory_Parent", parentAttr.Value),
                                        new XAttribute(@"DefaultDir", defaultDir.Value),
                                        new XAttribute(@"FullPath", fullDir1));
                                // Recording the id stops UniqueName from handing the same name to
                                // a generated dir later in the run.
                                uniqueIDs.Add(dirId.Value.ToLowerInvariant());

                                if (isShort)
                                {
                                    atr.Add(new XAttribute(@"ShortDirName", fullDir));
                                }
                                // CompAttr and CompAttrSubdir come from the first template dir
                                // referring to this id, empty when absent; children inherit them
                                // only when both are non-empty and CompAttrSubdir is 1.
                                if (comp)
                                    atr.Add(new XAttribute(@"CompAttr",
                                                           compsAttr.FirstOrDefault().Attribute("component_attr") != null
                                                            ? compsAttr.FirstOrDefault().Attribute("component_attr").Value
                                                            : string.Empty),
                                            new XAttribute(@"CompAttrSubdir",
                                                           compsAttr.FirstOrDefault().Attribute("subdir") != null
                                                            ? compsAttr.FirstOrDefault().Attribute("subdir").Value
                                                            : string.Empty));
                                if (dir.Attribute("per_user") != null && dir.Attribute("per_user").Value == @"1")
                                    atr.Add(new XAttribute(@"PerUser", @"1"));
                                // The custom action is flattened onto the dir, with empty strings
                                // for missing attributes.
                                if (haveCA)
                                {
                                    atr.Add(new XAttribute("CA_Action", CAElem.Attribute("Action") != null ? CAElem.Attribute("Action").Value : string.Empty),
                                            new XAttribute("CA_Type", CAElem.Attribute("Type") != null ? CAElem.Attribute("Type").Value : string.Empty),
                                            new XAttribute("CA_Source", CAElem.Attribute("Source") != null ? CAElem.Attribute("Source").Value : string.Empty),
                                            new XAttribute("CA_Target", CAElem.Attribute("Target") != null ? CAElem.Attribute("Target").Value : string.Empty),
                                            new XAttribute("CA_Condition", CAElem.Attribute("Condition") != null ? CAElem.Attribute("Condition").Value : string.Empty),
                                            new XAttribute("CA_Sequence", CAElem.Attribute("Sequence") != null ? CAElem.Attribute("Sequence").Value : string.Empty));
                                }
                                // With subdir="0" the dir records the path, id, parent and
                                // DefaultDir of the standard directory, so its generated children
                                // copy them; the path is this pathId when the matched path has
                                // SetPath="1", otherwise SetPath's result over the template dir.
                                if (!subdir) //subdir == 0
                                    atr.Add(new XAttribute("SubDir", "0"),
                                            new XAttribute("SetPath", setPath ? pathId : SetPath(dir)),
                                            new XAttribute("SetId", dirId.Value),
                                            new XAttribute("SetParent", parentAttr.Value),
                                            new XAttribute("SetDefDir", defaultDir.Value));
                                if (msiAssamblyAtr != null)
                                    atr.Add(new XAttribute("MsiAssemblyOn", msiAssId));

                                // CustomDir 1 marks a dir matched directly to a template
                                // directory; its generated descendants get 2 below.
                                if (customDir)
                                    atr.SetAttributeValue("CustomDir", 1);

                                // msi_dir="1" flags the dir as mapped to a template directory.
                                atr.Add(new XAttribute("msi_dir", 1));

                                // Stop after the first match, so one template path assigns at most
                                // one user dir.
                                break;
                            }
                        }
                    }
                    #endregion
                }
            }
            Log.Debug(@"Standard MSI directories were parsed successfully - msi_template.xml");
            #endregion

            #region Внешняя MSI-таблица
            // Импорт таблицы Directory из внешнего источника
            if (DB.PackageType == PackageType.Mst)
            {
                // MST packages already hold a Directory table; included dirs still unassigned are
                // looked up there by full path, ignoring case, only among records with
                // PersistAction Not that are not merge-module directories.
                var directoriesExceptAdded = directoriesIncl.Where(dir => dir.Attribute("Directory_id") == null);
                foreach (var dirElem in directoriesExceptAdded)
                {
                    var fullDir = String.Join(@"\", ((from e in dirElem.AncestorsAndSelf(@"dir")
                                                       select e.Attribute(@"path").Value.TrimEnd('\\')).Reverse()).ToArray()).ToLower();
                    if (!fullDir.Contains(@"\"))
                        fullDir += @"\";
                    var record = DB.Directory.Values.FirstOrDefault(item => item.PersistAction == RecordAction.Not
                                                                            && item.Path.Equals(fullDir, StringComparison.InvariantCultureIgnoreCase)
                                                                            && item.IsMsmDir == false);
                    if (record != null)
                    {
                        // The dir is marked per-user when an included dir already flagged PerUser
                        // has a full path that is a prefix of this one, so per-user flags set in
                        // the template pass extend to MST matches below them.
                        if (directoriesIncl.Any(x => x.Attribute("PerUser") != null && x.Attribute("PerUser").Value == "1" && fullDir.StartsWith(string.Join(@"\", (from e in x.AncestorsAndSelf(@"dir") select e.Attribute(@"path").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower())))
                        {
                            dirElem.Add(new XAttribute("PerUser", "1"));
                        }
                        // The record supplies the identifier, parent and DefaultDir directly, with
                        // no renaming through UniqueName.
                        dirElem.Add(new XAttribute(@"Directory_id", record.DirectoryId.ToString()),
                                    new XAttribute(@"Directory_Parent", record.Directory_Parent.ToString() ?? string.Empty),
                                    new XAttribute(@"DefaultDir", record.DefaultDir.Dir),
                                    new XAttribute(@"FullPath", fullDir));

                        uniqueIDs.Add(record.DirectoryId.ToString().ToLowerInvariant());
                    }
                }
            }
            Log.Debug(@"Created Directory entries for localdrives");
            #endregion

            #region "Корневые" директории, в local drives
            // Top-level dirs of localdrives still unassigned are drives and get a stub entry built
            // from the drive letter.
            var localDrives = localdrives.Elements("dir").Where(dir => dir.Attribute("Directory_id") == null && dir.Attribute("incl") != null && dir.Attribute("incl").Value.Equals("1"));
            foreach (var row in localDrives)
            {
                // For path "d:\" the Directory_id and DefaultDir become DDRIVE and the property
                // D_DRIVE; the id is recorded in uniqueIDs without a collision check.
                var d = row.Attribute("path").Value.Substring(0, 1).ToUpper() + "DRIVE";
                var d_DRIVE = row.Attribute("path").Value.Substring(0, 1).ToUpper() + "_DRIVE";
                row.Add(
                    new XAttribute("Directory_id", d),
                    new XAttribute("Directory_Parent", string.Empty),
                    new XAttribute("DefaultDir", d),
                    new XAttribute("FullPath", row.Attribute("id").Value.Contains(@"\") ? row.Attribute("id").Value : row.Attribute("id").Value + @"\"),
                    new XAttribute("PropertyName", d_DRIVE),
                    new XAttribute("PropertyValue", (row.Attribute("path").Value.Contains(@"\") ? row.Attribute("path").Value : row.Attribute("path").Value + @"\")));
                uniqueIDs.Add(d.ToLowerInvariant());

                Log.DebugFormat("Drive stub-directory created: {0}", d);
            }
            Log.Debug(@"Created Directory entries for localdrives - end");
            #endregion

            #region Ф-я работы с директориями
            Log.Debug(@"Create directory entries for non-MSI directories");
            // Baseline for the progress check inside the loop below.
            var oldCounter = uniqueIDs.Count;
            // Selects parents that already have an id and still have children without one; the
            // query is lazy and walks descendants in document order, so a child assigned in this
            // loop is tested again when reached and its own children are handled in the same pass.
            var dirDescendants = localdrives.Descendants("dir").Where(dir => dir.Attribute("Directory_id") != null && dir.HasElements && dir.Elements("dir").Any(row => row.Attribute("Directory_id") == null));
            
            foreach (var parentDir in dirDescendants)
            {
                #region parentDir
                var compAttributes = parentDir.Attribute("CompAttr");
                var compAttributesSubDir = parentDir.Attribute("CompAttrSubdir");
                // Component attributes pass down only when both are set and CompAttrSubdir is "1";
                // the child then carries them too, so they continue down the tree.
                var hasStaticNameParentDir = (compAttributes != null &&
                                                      compAttributesSubDir != null &&
                                                      !string.IsNullOrEmpty(compAttributes.Value) &&
                                                      !string.IsNullOrEmpty(compAttributesSubDir.Value) &&
                                                      compAttributesSubDir.Value.Equals("1", StringComparison.Ordinal));
                // Only included children without an id; excluded children are never given one.
                var directoriesList = parentDir.Elements("dir").Where(row => row.Attribute("Directory_id") == null && row.Attribute("incl") != null && row.Attribute("incl").Value.Equals("1", StringComparison.Ordinal));
                #endregion

                foreach (var dir in directoriesList)
                {
                    #region свойства директории
                    // SubDir, SetPath and MsiAssemblyOn are read from the parent, which got them
                    // from a template match or from its own parent, so these settings flow down
                    // every generated level.
                    var subDirAttr = parentDir.Attribute("SubDir");
                    var subdirProperty = subDirAttr == null || !subDirAttr.Value.Equals("0", StringComparison.Ordinal);
                    var setPathAttr = parentDir.Attribute("SetPath");
                    var msiAssemblyAtr = parentDir.Attribute("MsiAssemblyOn");
                    var msiAssId = msiAssemblyAtr == null ? string.Empty : parentDir.Attribute("MsiAssemblyOn").Value;

                    // FullPath joins the parent's FullPath with the child's id attribute, while
                    // the identifier and short name use its path attribute.
                    var dirPath = ZlpPathHelper.Combine(parentDir.Attribute("FullPath").Value, dir.Attribute("id").Value);
                    // UniqueName also reserves the returned id in uniqueIDs.
                    var dirId = UniqueName(dir.Attribute("path").Value);
                    // The returned value supplies the DefaultDir text through ToString and the
                    // short-name flag and value through Dir.
                    var isShortName = ShortNamesHelper.GetComplexDirectoryName(dir.Attribute("path").Value, parentDir.Attribute("path").Value);
                    var isShort = isShortName.Dir.IsShort;
                    var shortName = isShortName.Dir.Short;
                    #endregion
                    dir.Add(new XAttribute("Directory_id", dirId),
                            new XAttribute("Directory_Parent", parentDir.Attribute("Directory_id").Value),
                            new XAttribute("DefaultDir", isShortName.ToString()),
                            new XAttribute("FullPath", dirPath));

                    if (isShort)
                    {
                        dir.Add(new XAttribute(@"ShortDirName", shortName));
                    }

                    if (hasStaticNameParentDir)
                    {
                        dir.Add(new XAttribute("CompAttr", compAttributes.Value), new XAttribute("CompAttrSubdir", compAttributesSubDir.Value));
                    }

                    if (parentDir.Attribute("PerUser") != null && parentDir.Attribute("PerUser").Value == "1")
                    {
                        dir.Add(new XAttribute("PerUser", "1"));
                    }

                    // The four Set attributes are copied as they stand; both places that write
                    // SubDir="0" write them in the same call.
                    if (!subdirProperty) //subdir == 0
                    {
                        dir.Add(new XAttribute("SubDir", "0"),
                                new XAttribute("SetPath", setPathAttr.Value),
                                new XAttribute("SetId", parentDir.Attribute("SetId").Value),
                                new XAttribute("SetParent", parentDir.Attribute("SetParent").Value),
                                new XAttribute("SetDefDir", parentDir.Attribute("SetDefDir").Value));
                    }
                    if (msiAssemblyAtr != null)
                    {
                        dir.Add(new XAttribute("MsiAssemblyOn", msiAssId));
                    }

                    var customDirAtr = parentDir.Attribute("CustomDir");
                    if (customDirAtr != null)
                    {
                        // A directly matched dir (1) and a generated one (2) both pass 2 to their
                        // children, so only template matches carry 1.
                        if (customDirAtr.Value.Equals("1", StringComparison.Ordinal) || customDirAtr.Value.Equals("2", StringComparison.Ordinal))
                        {
                            dir.SetAttributeValue("CustomDir", 2);
                        }
                    }

                    Log.DebugFormat("Directory parsed: {0}, path: {1}", dirId, dirPath);

                    // Checks every dir under localdrives, included or not, for a missing id.
                    var nextIteration = localdrives.Descendants("dir").Any(dirE => dirE.Attribute("Directory_id") == null);
                    // если мы следующий цикл директории не обработы
                    if (nextIteration && uniqueIDs.Count == oldCounter)
                    {
                        // When unassigned dirs remain and the count equals the one saved at the
                        // last change, every unassigned path is logged and only the loop over this
                        // parent's children is left; the outer loop carries on.
                        Log.DebugFormat("Stuck in parsing. Unparsed dirs = {0}", localdrives.Descendants("dir").Count(dirE => dirE.Attribute("Directory_id") == null));
                        foreach (var dirW in localdrives.Descendants("dir").Where(dirW => dirW.Attribute("Directory_id") == null))
                        {
                            Log.DebugFormat("Stuck in parsing. Unparsed dir: {0}", dirW.Attribute("path").Value);
                        }
                        break;
                    }
                    if (nextIteration && uniqueIDs.Count != oldCounter)
                    {
                        // Saves the new count as the next baseline.
                        oldCounter = uniqueIDs.Count;
                    }
                }
            }
            Log.Debug(@"Create directory entries for non-MSI directories - end");
            #endregion
        }

        /// <summary>
        /// Builds a DirectoryRecord from one dir element and stores it in DB.Directory under its
        /// Directory_id; the element needs Directory_id, Directory_Parent and DefaultDir, or
        /// nothing happens.
        /// </summary>
        public static void MsiTemplateDir(XElement msiDir)
        {
            Log.DebugFormat(@"Parse directory by MsiTemplate. DirPath: {0}", msiDir.Attribute(@"path"));
            var dirId = msiDir.Attribute("Directory_id");
            if (dirId == null) return;
            var parentAttr = msiDir.Attribute("Directory_Parent");
            if (parentAttr == null) return;
            var defaultDir = msiDir.Attribute("DefaultDir");
            if (defaultDir == null) return;

            var defaultDirValue = defaultDir.Value;
            var isShort = defaultDirValue.Contains("|");
            var fullDir = defaultDirValue.Substring(defaultDirValue.IndexOf(":") + 1);
            fullDir = isShort ? fullDir.Substring(0, fullDir.IndexOf("|")).ToUpper() : string.Empty;
            // Only per_user="1" marks a per-user directory.
            var perUser = msiDir.Attribute("per_user") != null && msiDir.Attribute("per_user").Value == "1";

            var custom_action = msiDir.Elements("custom_action");
            var haveCA = custom_action.Count() > 0;
            var CAElem = haveCA ? custom_action.FirstOrDefault() : null;
            // The fields keep their defaults when there is no custom_action child; otherwise
            // missing attributes become empty strings.
            var CustomAction = new CustomActionStruct();
            if (haveCA)
            {
                CustomAction.Action = CAElem.Attribute("Action") != null ? CAElem.Attribute("Action").Value : string.Empty;
                CustomAction.Condition = CAElem.Attribute("Condition") != null ? CAElem.Attribute("Condition").Value : string.Empty;
                CustomAction.Sequence = CAElem.Attribute("Sequence") != null ? CAElem.Attribute("Sequence").Value : string.Empty;
                CustomAction.Source = CAElem.Attribute("Source") != null ? CAElem.Attribute("Source").Value : string.Empty;
                CustomAction.Target = CAElem.Attribute("Target") != null ? CAElem.Attribute("Target").Value : string.Empty;
                CustomAction.Type = CAElem.Attribute("Type") != null ? CAElem.Attribute("Type").Value : string.Empty;
            }
            // Only msi_dir="1" sets the flag passed on to the record.
            var msi_dir = msiDir.Attribute("msi_dir") != null && msiDir.Attribute("msi_dir").Value.Equals("1", StringComparison.Ordinal);

       
            #region Comp
            var compsAttr =
                SystemData.MsiTemplate.Descendants("dir")
                    .Where(
                        dir =>
                        {
                            var dirAtr = dir.Attribute("msi_dir");
                            return dirAtr != null && dirAtr.Value.Equals(dirId.Value, StringComparison.InvariantCulture);
                        });
            var comp = compsAttr.Count() > 0;
            // Takes component_attr of the first template dir whose msi_dir names this id, as a
            // 16-bit integer, or 0 when no template dir refers to it.
            var attrs = Convert.ToInt16(comp ? compsAttr.FirstOrDefault().Attribute("component_attr").Value : "0"); // component_attr
            #endregion

            var pathId = string.Empty;
            // The first path child matching the current OS version and bitness decides pathId, and
            // later matches are ignored; pathId stays empty if none matches, and unlike Parsing an
            // unresolved path is used as PathParser returns it.
            foreach (var path in msiDir.Elements("path"))
            {
                #region path attributes
                var osMinVer = path.Attribute("os_min_ver");
                var osMin = osMinVer == null ? 0 : SystemData.OsVersionCalc(osMinVer.Value, 0);
                var osMaxVer = path.Attribute("os_max_ver");
                var osMax = osMaxVer == null ? 10 : SystemData.OsVersionCalc(osMaxVer.Value, 10);
                var systemTypeAtr = path.Attribute("SystemType");
                var systemType = systemTypeAtr != null ? systemTypeAtr.Value.ToLower() : "x86";
                #endregion
                // путь относится к этой ОС
                if (!(osMin <= SystemData.OsVersion &&
                      osMax >= SystemData.OsVersion &&
                      systemType == (GeneralConfiguration.IsDiff64Bit ? "x64" : "x86")))
                    continue;
                #region path attributes
                var pathIdAtr = path.Attribute("path_id");
                #endregion
                
                // Formatting the path
                pathId = pathIdAtr != null ? pathIdAtr.Value : PathParser(path.Attribute("path").Value);
                break;
            }

            // An empty Directory_Parent becomes the NULL identifier, which makes the record a root
            // of the Directory table.
            var dirIdentifier = String.IsNullOrEmpty(parentAttr.Value) ? MSILayer.ColumnDataTypes.Identifier.NULL : new MSILayer.ColumnDataTypes.Identifier(parentAttr.Value);
            var dirIndentifier = new MSILayer.ColumnDataTypes.Identifier(dirId.Value);

            var dirStruct = new DirectoryRecord(dirIndentifier, 
                dirIdentifier,
                new MSILayer.ColumnDataTypes.DefaultDir(defaultDir.Value), 
                pathId, 
                perUser, 
                dirId.Value, 
                CustomAction, 
                attrs, 
                msi_dir);

            // Indexer assignment, so a second call for the same id replaces the earlier record.
            DB.Directory[dirIndentifier] = dirStruct;

            Core.Directory.ParseStrategies.DirectoryBase.IsUserPart(dirId.Value, perUser);
            Log.DebugFormat("MsiTemplate directory parsed. Asigned key: {0}, parent: {1}", dirIndentifier, dirIdentifier);
        }

        /// <summary>
        /// Derives an identifier from a folder name and makes it unique against names the template
        /// reserves, template Directory ids, template property names and ids already given out in
        /// this run, adding a counter on a clash; the lower-cased result is stored in uniqueIDs
        /// before returning.
        /// </summary>
        public static string UniqueName(string dirName)
        {
            #region переименовываем директории которые так или иначе совпадают с зарезервированными именами внутри msi_template.xml

            //убираем русские символы
            var tempDirId = new MSILayer.ColumnDataTypes.Identifier(dirName, "dir").ToString();
            // tempDirName keeps the untruncated base, to which each new counter is appended.
            var tempDirName = tempDirId;
            var counter = 0;
            var isUnique = false;
            // Truncated ids keep 71 characters plus the counter; the allowance shrinks by one on
            // each pass where the counter exceeds 9 and by another where it exceeds 99, so a two-
            // or three-digit counter still fits the 72-character check below.
            var countMaxLegth = 71;

            do
            {
                // An 80-character name at counter 0 becomes its first 71 characters followed by 0.
                if (tempDirId.Length > 72)
                {
                    if (counter > 9)
                    {
                        countMaxLegth--;
                        if (counter > 99) { countMaxLegth--; }
                    }
                    tempDirId = tempDirName.Substring(0, countMaxLegth) + counter;
                }

                // A name ContainsSpec reports bumps the counter and rebuilds the candidate from
                // the base, truncating long bases the same way.
                if (GeneralConfiguration.MSITemplate.ContainsSpec(tempDirId))
                {
                    Log.DebugFormat("{0}: '{1}'", Messages.GetText("DIR_FOUND"), tempDirId);
                    counter++;
                    if (tempDirName.Length > 71)
                    {
                        if (counter > 9)
                        {
                            countMaxLegth--;
                            if (counter > 99) { countMaxLegth--; }
                        }
                        tempDirId = tempDirName.Substring(0, countMaxLegth) + counter;
                    }
                    else
                    {
                        tempDirId = tempDirName + counter;
                    }
                }
                
                // Matching ignores case: the lower-cased candidate is compared without case with
                // template msi_dir ids and property names, and looked up in uniqueIDs, whose
                // entries are lower-case.
                var dirCheck = tempDirId.ToLowerInvariant();
                var unique1 = SystemData.MsiTemplate.Descendants("msi_dir").Any(row => { var dirAtr = row.Attribute("Directory_id"); return dirAtr != null && dirAtr.Value.Equals(dirCheck, StringComparison.OrdinalIgnoreCase); });
                var unique2 = SystemData.MsiTemplate.Descendants("property").Any(row => { var dirAtr = row.Attribute("name"); return dirAtr != null && dirAtr.Value.Equals(dirCheck, StringComparison.OrdinalIgnoreCase); });

                if (unique1 || unique2 || uniqueIDs.Contains(dirCheck))
                {
                    // The candidate becomes base plus counter, so Data turns into Data1, then
                    // Data2; an over-long result is truncated at the top of the next pass.
                    counter++;
                    tempDirId = tempDirName + counter;
                }
                else
                {
                    isUnique = true;
                }

            } while (!isUnique);

            //уникальные не встречаются больше одного раза
            uniqueIDs.Add(tempDirId.ToLowerInvariant());
            return tempDirId;
            #endregion
        }

        /// <summary>
        /// Builds an 8.3-style short name. A name of up to eight characters without any matched
        /// character returns unchanged with isShort false. Otherwise the stem is the first six
        /// characters, or fewer when such a character comes earlier, with those characters removed
        /// and upper-cased, and GetShortNamesCounter adds the ~n suffix; "My Documents" has a space
        /// at index 2, giving stem MY and MY~1 when no ShortDirName starts with MY.
        /// </summary>
        [Obsolete("Use ShotNameHelper instead")]
        public static string UniqueShortName(string dirName, XDocument document, ref bool isShort)
        {
            var tempDirId = dirName;
            isShort = false;

            int stopIndex;
            string dirMod;
            if (!ShortNameInvalidCharsRe.Match(dirName).Success)
            {
                if (dirName.Length > 8)
                {
                    isShort = true;
                    // No character matches in this branch, so the loop leaves the stem length at
                    // 6.
                    stopIndex = 6;
                    foreach (Match match in ShortNameInvalidCharsRe.Matches(dirName))
                    {
                        if (match.Index >= 6)
                        {
                            break;
                        }
                        stopIndex = match.Index;
                        break;
                    }

                    dirMod = ShortNameInvalidCharsRe.Replace(dirName, string.Empty);
                    tempDirId = GetShortNamesCounter(dirMod.Substring(0, stopIndex).ToUpper(), document);
                }
            }
            else
            {
                isShort = true;
                stopIndex = 6;
                // The first disallowed character sets the stem length when it lies before index 6;
                // otherwise 6 is kept.
                foreach (Match match in ShortNameInvalidCharsRe.Matches(dirName))
                {
                    if (match.Index >= 6)
                    {
                        break;
                    }
                    stopIndex = match.Index;
                    break;
                }

                dirMod = ShortNameInvalidCharsRe.Replace(dirName, string.Empty);
                tempDirId = GetShortNamesCounter(dirMod.Substring(0, stopIndex).ToUpper(), document);
            }

            return tempDirId;
        }

        //Заменяет в path все встречающиеся переменные среды.
        public static string PathParser(string path)
        {
            // Expands the first %NAME% environment variable in the path, or for a path starting
            // with HK reads a registry string value; when a registry path cannot be read, the
            // input comes back unchanged.
            Log.DebugFormat("Inside PathParse procedure(begin): path = '{0}'; ", path);

            var result = path;
            // The pattern takes word characters and parentheses, so names such as
            // ProgramFiles(x86) match; only the first occurrence is replaced.
            var rgxPath = new Regex(@"%([\(\)\w]+)%");
            var pathMatch = rgxPath.Match(path);
            if (pathMatch.Success && pathMatch.Value != null)
            {
                var pathVal = System.Environment.GetEnvironmentVariable(pathMatch.Groups[1].Value);
                if (!string.IsNullOrEmpty(pathVal))
                {
                    // A bare drive such as "C:" gets a backslash so GetFullPath yields the drive
                    // root rather than the current folder on that drive, then the trailing
                    // backslash is trimmed; "%SystemDrive%\Data" with SystemDrive "C:" gives
                    // "C:\Data".
                    if (pathVal.EndsWith(":"))
                        pathVal = pathVal + @"\";
                    result = path.Replace(pathMatch.Value,
                                          ZlpPathHelper.GetFullPath(pathVal).TrimEnd('\\'));
                }
                else
                {
                    // An unset or empty variable turns the whole result into an empty string.
                    result = string.Empty;
                }
            }

            #region Реестр
            // The path is read as hive\subkey\value name, so HKLM\SOFTWARE\X\InstallDir reads
            // value InstallDir of key SOFTWARE\X under HKEY_LOCAL_MACHINE; the test uses the
            // original path, not the expanded result.
            if (path.StartsWith("HK"))
            {
                try
                {
                    var key = path.Substring(0, path.IndexOf(@"\", System.StringComparison.Ordinal)).ToUpper();
                    var subKey = path.Substring(path.IndexOf(@"\", System.StringComparison.Ordinal) + 1);
                    // With a single backslash nothing is left to cut here, Substring throws and
                    // the catch returns the result as it stands.
                    subKey = subKey.Substring(0, subKey.LastIndexOf(@"\", System.StringComparison.Ordinal));
                    var value = path.Substring(path.LastIndexOf(@"\", System.StringComparison.Ordinal) + 1);
                    Microsoft.Win32.RegistryKey reg_key;
                    switch (key)
                    {
                        case "HKEY_LOCAL_MACHINE":
                        case "HKLM":
                            reg_key = Microsoft.Win32.Registry.LocalMachine;
                            break;
                        case "HKEY_CURRENT_USER":
                        case "HKCU":
                            reg_key = Microsoft.Win32.Registry.CurrentUser;
                            break;
                        case "HKEY_CLASSES_ROOT":
                        case "HKCR":
                            reg_key = Microsoft.Win32.Registry.ClassesRoot;
                            break;
                        case "HKEY_USERS":
                            reg_key = Microsoft.Win32.Registry.Users;
                            break;
                        // Only the full HKEY_USERS name is accepted for that hive; any other text
                        // leaves the path unresolved.
                        default:
                            reg_key = null;
                            break;
                    }
                    if (reg_key == null) return result;
                    var sub_key = reg_key.OpenSubKey(subKey);
                    // A missing key or value returns the path unchanged, which callers detect as a
                    // failure by comparing with their input.
                    if (sub_key == null || !sub_key.GetValueNames().Contains(value)) return result;
                    // The cast needs a string value; another type throws and the catch returns the
                    // earlier result.
                    result = (string)sub_key.GetValue(value);

                    pathMatch = rgxPath.Match(result);
                    if (pathMatch.Success && pathMatch.Value != null)
                    {
                        // A variable in the registry text is expanded once, and an unset one is
                        // replaced by nothing.
                        result = result.Replace(pathMatch.Value, System.Environment.GetEnvironmentVariable(pathMatch.Groups[1].Value) ?? string.Empty);
                    }
                    Log.DebugFormat("Inside PathParse procedure(end): pathId = '{0}'; ", result);
                }
                catch (Exception)
                {
                    // Any failure while reading the registry returns the result as it stood before
                    // the read.
                    return result;
                }
            }
            #endregion
            
            return result;
        }

        /// <summary>
        /// Adds a ~n suffix to a short-name stem. n is one more than the number of dirs whose
        /// ShortDirName starts with the stem; at exactly 9 or 99 the stem loses its last character
        /// to make room for a two- or three-digit counter. PROGRA with three matches gives PROGRA~4
        /// and with nine PROGR~10; the loop repeats while the candidate already exists as a
        /// ShortDirName.
        /// </summary>
        [Obsolete("Not used anymore")]
        static string GetShortNamesCounter(string shortThumb, XDocument document)
        {
            #region Получает название на переопределение имен

            int i = 1;
            var dirName = shortThumb;
            var isLang = false;
            var newName = dirName + "~" + i;

            do
            {
                var f = document.Root.Descendants("dir").Where(row => { var dirAtr = row.Attribute("ShortDirName"); return dirAtr != null && dirAtr.Value.StartsWith(dirName); });

                if (f.Any())
                {
                    var mod = f.Count();
                    if (mod == 9)
                    {
                        i = 10;
                        if (dirName.Length > 1)
                            dirName = dirName.Substring(0, dirName.Length - 1);
                        newName = dirName + "~" + i;
                    }
                    else
                        if (mod == 99)
                        {
                            i = 100;
                            if (dirName.Length > 1)
                                dirName = dirName.Substring(0, dirName.Length - 1);
                            newName = dirName + "~" + i;
                        }
                    else
                    {
                        i = (mod + 1);
                        newName = dirName + "~" + i;
                    }

                    var c = document.Root.Descendants("dir").Where(row => { var dirAtr = row.Attribute("ShortDirName"); return dirAtr != null && dirAtr.Value.Equals(newName, StringComparison.InvariantCulture); });

                    if (!c.Any())
                        isLang = true;

                }
                else
                    isLang = true;

            } while (!isLang);



            return newName;

            #endregion
        }

        /// <summary>
        /// Поиск пути установки (если приложение добавлено в Apps &amp; Features (Programms&amp;Features для XP))
        /// </summary>
        public static string SetPath(XContainer msiDir)
        {
            // Resolves the install path of a template dir from its path children marked
            // SetPath="1" that match the current OS version and bitness. Every matching path is
            // evaluated and the last one wins, using its cached path_id or PathParser. An
            // unresolved path is logged but still returned as its raw text, and the result is
            // empty when nothing matches.
            Log.DebugFormat("Inside SetPath procedure(begin)");
            var pathId = string.Empty;
            var paths = msiDir.Elements("path").Where(path =>
            {
                var pathAtr = path.Attribute("SetPath");
                return pathAtr != null && pathAtr.Value == "1";
            });
            foreach (var path in paths)
            {
                var osMinVer = path.Attribute("os_min_ver");
                var osMin = osMinVer == null ? 0 : SystemData.OsVersionCalc(osMinVer.Value, 0);
                var osMaxVer = path.Attribute("os_max_ver");
                var osMax = osMaxVer == null ? 10 : SystemData.OsVersionCalc(osMaxVer.Value, 10);
                var systemTypeAtr = path.Attribute("SystemType");
                var systemType = systemTypeAtr != null ? systemTypeAtr.Value.ToLower() : "x86";
                if (osMin <= SystemData.OsVersion &&
                    osMax >= SystemData.OsVersion &&
                    systemType == (GeneralConfiguration.IsDiff64Bit ? "x64" : "x86"))
                {
                    var pathIdAtr = path.Attribute("path_id");
                    if (pathIdAtr != null)
                    {
                        pathId = pathIdAtr.Value;
                    }
                    else
                    {
                        pathId = PathParser(path.Attribute("path").Value);
                        if (path.Attribute("path").Value.Equals(pathId, StringComparison.InvariantCulture))
                        {
                            Log.DebugFormat(
                                "Path parsing fail: dir = '{0}'; OS Min={1}; OS Max={2}; Sys={3}; path='{4}'",
                                path.Parent.Attribute("Directory_id").Value, osMin, osMax, systemType,
                                path.Attribute("path").Value);
                        }
                    }
                }
            }
            Log.DebugFormat("Inside SetPath procedure(end) PathId = {0}", pathId);

            return pathId;
        }
    }
}
