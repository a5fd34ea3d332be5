/*
 * Fills the installer's Directory table from a diff-file XML document for the MSI generator
 * project type. OnParse first hands the document to DirectoryParser and the custom-directory
 * parser factory. It then runs passes over the included "dir" elements: empty folders, folders
 * with subfolders, and folders with subfolders off. Next it adds missing parent folders from the
 * MSI template, and last it runs custom actions, per-user folder removal and permissions.
 * CheckIfFolderIsNeeded and HasMiddleNotEmptyDirs decide, per package type and profile, whether a
 * parsed folder gets a row.
 */
#region Using directives

using System;
using ZetaLongPaths;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;

using BusinessLayer.Tables.Core.Directory.CustomDirParsing.Factories;

using DataLayer;

using Identifier = MSILayer.ColumnDataTypes.Identifier;

#endregion

namespace BusinessLayer.Tables.Core.Directory.ParseStrategies
{
    // ReSharper disable once IdentifierTypo
    internal class MsiGeneratorDirectoryParseStrategy : DirectoryBase
    {
        #region Data

        /// <summary>
        /// Logger named after the declaring type; every pass in OnParse writes debug markers before
        /// and after itself.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Constructors

        /// <summary>
        /// Each strategy instance gets its own MSI generator factory for custom directory parsing.
        /// </summary>
        public MsiGeneratorDirectoryParseStrategy()
        {
            // OnParse passes this factory the same document right after DirectoryParser.Parsing,
            // so the two read the same diff file.
            _customDirParserFactory = new MsiGeneratorCustomDirParserFactory();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Parse diff file for MSI generator project type and write records to Directory table
        /// </summary>
        /// <param name="document"></param>
        protected override void OnParse(XDocument document)
        {
            // Every later query reads Descendants of the root, so a document without a root stops
            // here with a localized message.
            if (document.Root == null)
                throw new InvalidOperationException(Messages.GetText(
                    "EXCEPTION_DIFFFILE_ROOT"));

            //Parsing Diff file and writing records to internal structures in DirectoryParser
            DirectoryParser.Parsing(document);
            // The factory is given the document before any Directory rows are added by the passes
            // below.
            _customDirParserFactory.SetParseDocument(document);

            //Create select query 
            Log.DebugFormat("--->>> before initialize dirsToCreate variable ------->>>>>>");
            // Picks included folders (incl "1") whose si is "2" and that have no included file and
            // no included subfolder. A child with no incl attribute counts as incl "0". These
            // folders are added only as empty folders.
            var dirsToCreate = document.Root.Descendants("dir")
                .Where(element =>
                {
                    var atrrSi = element.Attribute("si");
                    var atrrInc = element.Attribute("incl");
                    var isCustom = element.Elements("file").Any(xElement =>

                        (xElement.Attribute("incl") ?? new XAttribute("incl", "0")).Value == "1");
                    var needRebuild = element.Elements("dir").Any(xElement =>

                        (xElement.Attribute("incl") ?? new XAttribute("incl", "0")).Value == "1");


                    return atrrInc != null && atrrInc.Value == "1" && atrrSi != null &&
                           atrrSi.Value == "2" && (!isCustom && !needRebuild);
                });
            Log.DebugFormat("--->>> after initialize dirsToCreate variable ------->>>>>>");
            Log.DebugFormat("--->>> before \"foreach (var dir in dirsToCreate)\" ------->>>>>>");
            // The query is deferred and is evaluated here; the AddFiles option is checked again
            // for every element.
            foreach (var dir in dirsToCreate)
            {
                if (DB.IsOptionApplied(TransformUpdate.AddFiles))
                {
                    // These four attributes are read with no null check, so a selected element
                    // without any of them throws out of OnParse.
                    var dirId = dir.Attribute("Directory_id").Value;
                    var dirParent = dir.Attribute("Directory_Parent").Value;
                    var defDir = dir.Attribute("DefaultDir").Value;
                    var dirPath = dir.Attribute("FullPath").Value;
                    // PerUser is true for any present value other than "0", and msi_dir only for
                    // exactly "1".
                    var perUser = (dir.Attribute("PerUser") != null &&
                                   dir.Attribute("PerUser").Value != "0");
                    var isMsiDir = dir.Attribute("msi_dir") != null && dir.Attribute("msi_dir").Value.CompareTo("1") == 0;

                    // ReSharper disable once InvertIf
                    if (!perUser || !(ProfileConfiguration.CurrentProfile.ExcludeEmptyUserFolder))
                    {
                        // A per-user folder is skipped only when the current profile excludes
                        // empty user folders; all other folders are added as empty folders.
                        AddEmptyFolder(dirId, dirParent, defDir, dirPath, perUser, isMsiDir);
                        Log.DebugFormat(
                            "------>>> inside \"foreach (var dir in dirsToCreate)\" => dirId = {0}; dirParent = {1}; defDir = {2}; dirPath = {3} ", dirId, dirParent, defDir, dirPath);
                    }
                }
            }
            Log.DebugFormat("--->>> after \"foreach (var dir in dirsToCreate)\" ------->>>>>>");

            Log.DebugFormat("--->>> before Create directories region ------->>>>>>");
            // Selects included folders whose SubDir attribute is missing or "1" and whose
            // CustomDir is not "2", and builds one DirInfo each. Missing optional attributes
            // become "" and CompAttr becomes 0. A CompAttr that is not numeric, or an si that is
            // not a State name, throws. That throw happens at ToArray, outside the per-folder try.
            var dirs = document.Root.Descendants("dir")
                .Where(dir =>
                {
                    var incl = dir.Attribute("incl");
                    var SubDir = dir.Attribute("SubDir");
                    var CustomDir = (dir.Attribute("CustomDir") != null && dir.Attribute("CustomDir").Value.CompareTo("2") == 0);
                    var c1 = incl != null && incl.Value.CompareTo("1") == 0;
                    var c2 = SubDir == null || SubDir.Value == "1";
                    return c1 && c2 && !CustomDir;
                })
                .Select(dir =>
                    new
                    {
                        dir = dir,
                        state = dir.Attribute("si")
                    })
                .Select(a => new DirInfo
                {
                    Path = a.dir.Attribute("FullPath").Value,
                    DirectoryId = a.dir.Attribute("Directory_id").Value,
                    DirectoryParent = a.dir.Attribute("Directory_Parent").Value,
                    DefDir = a.dir.Attribute("DefaultDir").Value,
                    PerUser = (a.dir.Attribute("PerUser") != null && a.dir.Attribute("PerUser").Value != "0"),
                    ShortDirName = (a.dir.Attribute("ShortDirName") == null ? "" : a.dir.Attribute("ShortDirName").Value),
                    PropertyName = (a.dir.Attribute("PropertyName") == null ? "" : a.dir.Attribute("PropertyName").Value),
                    PropertyValue = (a.dir.Attribute("PropertyValue") == null ? "" : a.dir.Attribute("PropertyValue").Value),
                    CompAttr = Convert.ToInt16((a.dir.Attribute("CompAttr") == null ? "0" : a.dir.Attribute("CompAttr").Value)),
                    DirCustomAction = new CustomActionStruct
                    {
                        Action = (a.dir.Attribute("CA_Action") == null ? "" : a.dir.Attribute("CA_Action").Value),
                        Type = (a.dir.Attribute("CA_Type") == null ? "" : a.dir.Attribute("CA_Type").Value),
                        Source = (a.dir.Attribute("CA_Source") == null ? "" : a.dir.Attribute("CA_Source").Value),
                        Target = (a.dir.Attribute("CA_Target") == null ? "" : a.dir.Attribute("CA_Target").Value),
                        Condition = (a.dir.Attribute("CA_Condition") == null ? "" : a.dir.Attribute("CA_Condition").Value),
                        Sequence = (a.dir.Attribute("CA_Sequence") == null ? "" : a.dir.Attribute("CA_Sequence").Value)
                    },
                    IsMsiDir = (a.dir.Attribute("msi_dir") != null && a.dir.Attribute("msi_dir").Value.CompareTo("1") == 0),
                    IsCustomDir = a.dir.Attribute("CustomDir") != null ? a.dir.Attribute("CustomDir").Value.CompareTo("1") == 0 : false,
                    DirState = (a.dir.Attribute("si") != null ? (State)Enum.Parse(typeof(State), a.dir.Attribute("si").Value) : State.NA),
                    HasIncludedFiles = a.dir.Elements("file").Any(el =>
                    {
                        // HasIncludedFiles is true when any direct child file has incl "1".
                        var atr = el.Attribute("incl");
                        return atr != null && atr.Value == "1";
                    }),
                    IsNeededForMST = DB.IsOptionApplied(TransformUpdate.AddFiles)
                        && (a.state != null && a.state.Value != "3" ||
                          a.dir.Elements("file").Any(el =>
                          {
                              // The && binds before ||, so IsNeededForMST is (AddFiles and (si
                              // present and not "3", or an included file)) or any child folder
                              // with incl "1" and si "1" or "2". The last clause counts even
                              // without AddFiles. Example: AddFiles off, one child with incl "1"
                              // and si "2" gives true.
                              var atr = el.Attribute("incl");
                              return atr != null && atr.Value == "1";
                          }))
                        || a.dir.Elements("dir").Any(el =>
                        {
                            var si = el.Attribute("si");
                            var incl = el.Attribute("incl");
                            return incl != null && si != null && (incl.Value == "1" && (si.Value == "1" || si.Value == "2"));
                        }),
                    Files =
                        a.dir.Elements("file")
                            .Where(el =>
                            {
                                // Keeps included files whose si is present and not "1" and whose
                                // id does not end in ".lnk".
                                var incl = el.Attribute("incl");
                                var si = el.Attribute("si");
                                var id = el.Attribute("id");
                                return incl != null && incl.Value.CompareTo("1") == 0 && si != null &&
                                       si.Value.CompareTo("1") != 0 && id != null && !id.Value.EndsWith(".lnk");
                            })
                            .Select(file => new FileInfo
                            {
                                Name = file.Attribute("name").Value,
                                ParsFail = !(file.Attribute("parsed") != null && file.Attribute("parsed").Value != "0"),
                                Cp =
                                    file.Attribute("cp").Value.IndexOf(".\\") == 0
                                        ? file.Attribute("cp")
                                            .Value.Remove(0, 1)
                                            .Insert(0,
                                                !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation)
                                                    ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(
                                                        GeneralConfiguration.DiffFileLocation)
                                                    : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages"))
                                        : file.Attribute("cp").Value
                            })
                });
            // The array is filled once, so the parent changes made below last for the loop. The
            // deferred dirs passed to CheckIfFolderIsNeeded builds fresh DirInfo objects from the
            // XML each time.
            var dirsInfo = dirs.ToArray();
            foreach (var dir in dirsInfo)
            {
                try
                {
                    // The first row already in the table for this path that is not a merge-module
                    // folder.
                    var dirInDb = DB.Directory.GetDirectoriesByPath(dir.Path).ToArray()
                        .FirstOrDefault(el => !el.IsMsmDir);
                    // ReSharper disable once InvertIf
                    if (dirInDb != null)
                    {
                        // When the folder already has a row, parsed folders whose parent is this
                        // element's id are moved under the existing row's id. Later AddDir calls
                        // in this loop then use that id as their parent.
                        foreach (var dirInfo in dirsInfo.Where(el => string.Equals(el.DirectoryParent, dir.DirectoryId)))
                        {
                            // The match is by path, and the first array entry with that path is
                            // the one changed.
                            var sameDir = dirsInfo.FirstOrDefault(el => string.Equals(el.Path, dirInfo.Path));
                            if (sameDir != null)
                                sameDir.DirectoryParent = dirInDb.DirectoryId.ToString();
                        }
                    }
                    // Rows marked Skip stop all further work for this folder.
                    if ((dirInDb != null) && (dirInDb.PersistAction ==  RecordAction.Skip))
                        continue;

                    // A row marked ToNewDirAdded keeps its id and only gets this folder's filtered
                    // files added.
                    if ((dirInDb != null) && (dirInDb.PersistAction == RecordAction.ToNewDirAdded) && 
                        (dir.Files != null && dir.Files.Any()))
                            DB.File.AddFiles(dir.Files, dirInDb.DirectoryId);

                    var result = CheckIfFolderIsNeeded(dir, dirs, DB.PackageType);

                    // A new row is written only when the folder is needed, has no row yet, and
                    // AddFiles is applied.
                    if (result && (dirInDb == null) && (DB.IsOptionApplied(TransformUpdate.AddFiles)))
                    {
                        DB.Directory.AddDir(dir);
                    }
                }
                catch (Exception e)
                {
                    // A failing folder is logged by message only, and the loop moves on to the
                    // next folder.
                    Log.Error(e.Message);
                }
            }
            Log.DebugFormat("--->>> after Create directories region ------->>>>>>");

            Log.DebugFormat("--->>> before Create directories where SubDirs is off region ------->>>>>>");
            // Same selection as above but for folders with SubDir set to exactly "0". Their rows
            // also carry the Set* and MsiAssemblyOn values, SubDirs false, and each file's
            // RealPath from the folder's FullPath.
            var dirNoSubs = document.Root.Descendants("dir")
                .Where(dir =>
                {
                    var incl = dir.Attribute("incl");
                    var SubDir = dir.Attribute("SubDir");
                    var CustomDir = (dir.Attribute("CustomDir") != null && dir.Attribute("CustomDir").Value.CompareTo("2") == 0);
                    var c1 = incl != null && incl.Value.CompareTo("1") == 0;
                    var c2 = SubDir != null && SubDir.Value == "0";
                    return c1 && c2 && !CustomDir;
                })
                .Select(dir =>
                    new DirInfo
                    {
                        Path = dir.Attribute("FullPath").Value,
                        DirectoryId = dir.Attribute("Directory_id").Value,
                        DirectoryParent = dir.Attribute("Directory_Parent").Value,
                        DefDir = dir.Attribute("DefaultDir").Value,
                        PerUser = (dir.Attribute("PerUser") != null && dir.Attribute("PerUser").Value != "0"),
                        ShortDirName = (dir.Attribute("ShortDirName") == null ? "" : dir.Attribute("ShortDirName").Value),
                        PropertyName = (dir.Attribute("PropertyName") == null ? "" : dir.Attribute("PropertyName").Value),
                        PropertyValue = (dir.Attribute("PropertyValue") == null ? "" : dir.Attribute("PropertyValue").Value),
                        CompAttr = Convert.ToInt16((dir.Attribute("CompAttr") == null ? "0" : dir.Attribute("CompAttr").Value)),
                        DirCustomAction = new CustomActionStruct
                        {
                            Action = (dir.Attribute("CA_Action") == null ? "" : dir.Attribute("CA_Action").Value),
                            Type = (dir.Attribute("CA_Type") == null ? "" : dir.Attribute("CA_Type").Value),
                            Source = (dir.Attribute("CA_Source") == null ? "" : dir.Attribute("CA_Source").Value),
                            Target = (dir.Attribute("CA_Target") == null ? "" : dir.Attribute("CA_Target").Value),
                            Condition = (dir.Attribute("CA_Condition") == null ? "" : dir.Attribute("CA_Condition").Value),
                            Sequence = (dir.Attribute("CA_Sequence") == null ? "" : dir.Attribute("CA_Sequence").Value)
                        },
                        SubDirs = false,
                        IsMsiDir = (dir.Attribute("msi_dir") != null && dir.Attribute("msi_dir").Value.CompareTo("1") == 0),
                        SetPath = (dir.Attribute("SetPath") == null ? "" : dir.Attribute("SetPath").Value),
                        SetId = (dir.Attribute("SetId") == null ? "" : dir.Attribute("SetId").Value),
                        SetParent = (dir.Attribute("SetParent") == null ? "" : dir.Attribute("SetParent").Value),
                        SetDefDir = (dir.Attribute("SetDefDir") == null ? "" : dir.Attribute("SetDefDir").Value),
                        MsiAssemblyOn = (dir.Attribute("MsiAssemblyOn") == null ? "" : dir.Attribute("MsiAssemblyOn").Value),
                        IsCustomDir =
                            dir.Attribute("CustomDir") != null
                                ? dir.Attribute("CustomDir").Value.CompareTo("1") == 0
                                : false,
                        Files =
                            dir.Elements("file")
                                .Where(el =>
                                {
                                    var incl = el.Attribute("incl");
                                    var si = el.Attribute("si");
                                    var id = el.Attribute("id");
                                    return incl != null && incl.Value.CompareTo("1") == 0 && si != null &&
                                           si.Value.CompareTo("1") != 0 && id != null && !id.Value.EndsWith(".lnk");
                                })
                                .Select(file => new FileInfo
                                {
                                    Name = file.Attribute("name").Value,
                                    ParsFail = !(file.Attribute("parsed") != null && file.Attribute("parsed").Value != "0"),
                                    RealPath = dir.Attribute("FullPath").Value,
                                    Cp =
                                        file.Attribute("cp").Value.IndexOf(".\\") == 0
                                            ? file.Attribute("cp")
                                                .Value.Remove(0, 1)
                                                .Insert(0,
                                                    !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation)
                                                        ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(
                                                            GeneralConfiguration.DiffFileLocation)
                                                        : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages"))
                                            : file.Attribute("cp").Value
                                })
                    });
            // The query is deferred, so without AddFiles its elements are never read and the
            // parsing in it never runs.
            if (DB.IsOptionApplied(TransformUpdate.AddFiles))
            {
                foreach (var dir in dirNoSubs)
                    DB.Directory.AddDirNoSubs(dir);
            }
            // Runs whether or not AddFiles was applied.
            IsUserPartNoSubs();

            Log.DebugFormat("--->>> after Create directories where SubDirs is off region ------->>>>>>");
            Log.DebugFormat("--->>> before second Create directories region ------->>>>>>");
            // Create other missing parent folders (which have no 'dir' element in the diff file)
            Identifier emptyDir = Identifier.NULL;
            // A row counts as orphaned when its parent is not NULL and no row in the table has
            // that parent as its id. The query is deferred, so each Any and Count reads the table
            // as it is at that moment.
            var badDirs = DB.Directory.Values
                .Where(dir =>
                        {
                            Identifier parentTemp = dir.Directory_Parent;
                            return parentTemp != emptyDir &&
                                   !DB.Directory.Values.Any(dirP => dirP.DirectoryId == parentTemp);
                        });
            // Counted once, before any template folder is added; this count sets how many passes
            // without a template match the loop allows.
            var badDirsCount = badDirs.Count();
            var iterations = 0;

            while (badDirs.Any())
            {
                // Orders orphaned rows so that those whose missing parent exists in the MSI
                // template come first, because false sorts before true.
                var dirParentTemp = DB.Directory.Values.Where(dir =>
                {
                    Identifier parentTemp = dir.Directory_Parent;
                    return parentTemp != emptyDir &&
                           !DB.Directory.Values.Any(dirP => dirP.DirectoryId == parentTemp);
                }).OrderBy(dir => !SystemData.MsiTemplate.Descendants("msi_dir").Any(dirT =>
                {
                    var id = dirT.Attribute("Directory_id");
                    return id != null && new Identifier(id.Value, false) == dir.Directory_Parent;
                })).FirstOrDefault();
                
                // Ends the loop once no orphaned row is left.
                if (dirParentTemp == null)
                    break;
                
                // Only the first template msi_dir with the missing parent's id is passed on, and a
                // match resets the pass counter.
                var templateDirs = SystemData.MsiTemplate.Descendants("msi_dir").Where(
                    dirT =>
                    {
                        var id = dirT.Attribute("Directory_id");

                        return id != null && new Identifier(id.Value, false) == dirParentTemp.Directory_Parent;
                    });
                if (templateDirs.Any())
                {
                    DirectoryParser.MsiTemplateDir(templateDirs.FirstOrDefault());
                    iterations = 0;
                }

                // Re-defined over the same table so the next while check sees rows added by
                // MsiTemplateDir.
                badDirs = DB.Directory.Values.Where(dir =>
                {
                    Identifier parentTemp = dir.Directory_Parent;
                    return parentTemp != emptyDir &&
                           !DB.Directory.Values.Any(dirP => dirP.DirectoryId == parentTemp);
                });

                iterations++;

                // A pass with no template match changes nothing, so the same row is picked again.
                // Example: with 2 orphans at the start and no match, passes 1 and 2 continue and
                // pass 3 warns and stops.
                if (iterations <= badDirsCount)
                    continue;
                
                Log.WarnFormat("No parent directory_id found for directory {0} ({1})", dirParentTemp.DirectoryId, dirParentTemp.Path);

                break;
            }
            Log.DebugFormat("--->>> after second Create directories region ------->>>>>>");
            Log.DebugFormat("--->>> before calling AddCustomActions(); method ------->>>>>>");
            // These three calls run after all Directory rows from the passes above are in the
            // table.
            AddCustomActions();
            Log.DebugFormat("--->>> after calling AddCustomActions(); method ------->>>>>>");

            Log.DebugFormat("--->>> before calling UserPartDirsToRemove(); method ------->>>>>>");
            UserPartDirsToRemove();
            Log.DebugFormat("--->>> after calling UserPartDirsToRemove(); method ------->>>>>>");

            Log.DebugFormat("--->>> before calling DB.Permissions.FillPermissions() method ------->>>>>>");
            DB.Permissions.FillPermissions();
            Log.DebugFormat("--->>> after calling DB.Permissions.FillPermissions() method ------->>>>>>");
        }

        /// <summary>
        /// Decides whether a parsed folder needs a Directory row. Non-MST packages start with true.
        /// MST packages need IsNeededForMST, IsMsiDir, or a needed descendant not under an MSI
        /// folder. A per-user folder under a profile that excludes empty user folders must also
        /// have included files, or a descendant with included files or a Removed state.
        /// </summary>
        private bool CheckIfFolderIsNeeded(DirInfo dir, IEnumerable<DirInfo> dirs,
            PackageType packageType)
        {
            var result = true;
            List<DirInfo> subdirs = null;

            if (packageType == PackageType.Mst)
            {
                result = false;

                if (dir.IsNeededForMST)
                    result = true;

                if (dir.IsMsiDir)
                    result = true;

                if (!result)
                {
                    // Descendants are matched by path prefix with one trailing backslash added.
                    // Example: for "C:\A" the prefix is "C:\A\", so "C:\A\B" matches and "C:\AB"
                    // does not. The same path itself is excluded case-insensitively.
                    subdirs =
                        dirs.Where(
                            item =>
                                !item.Path.Equals(dir.Path, StringComparison.InvariantCultureIgnoreCase) &&
                                item.Path.StartsWith(dir.Path.TrimEnd(new[] { '\\' }) + "\\"))
                            .ToList();

                    result = HasMiddleNotEmptyDirs(subdirs);
                }
            }

            // Also applies when the MST checks above already made the folder needed, and can turn
            // the result back to false.
            if (result && dir.PerUser && ProfileConfiguration.CurrentProfile.ExcludeEmptyUserFolder)
            {
                result = dir.HasIncludedFiles;

                if (!result)
                {
                    // The descendant list from the MST branch is reused when it was built;
                    // otherwise it is built here the same way.
                    if (subdirs == null)
                        subdirs =
                            dirs.Where(
                                item =>
                                    !item.Path.Equals(dir.Path, StringComparison.InvariantCultureIgnoreCase) &&
                                    item.Path.StartsWith(dir.Path.TrimEnd(new[] { '\\' }) + "\\"))
                                .ToList();

                    result = subdirs.Any(el => el.HasIncludedFiles || el.DirState == State.Removed);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true when at least one descendant is needed for the MST, is not an MSI folder,
        /// and lies outside every MSI folder among the descendants. Example: needed "C:\A\B" with
        /// MSI folder "C:\A\B\C" gives true. Needed "C:\A\M\X" under MSI folder "C:\A\M" gives
        /// false.
        /// </summary>
        private bool HasMiddleNotEmptyDirs(List<DirInfo> subdirs)
        {
            var neededDirs =
                subdirs.Where(
                    subdir => subdir.IsNeededForMST && !subdir.IsMsiDir)
                    .Select(subdir => subdir.Path).ToList();
            // A trailing backslash is added so that an MSI folder "C:\A\M" does not cover
            // "C:\A\MX".
            var msiDirs =
                subdirs.Where(
                    subdir => subdir.IsMsiDir)
                    .Select(subdir => subdir.Path.TrimEnd(new[] { '\\' }) + "\\").ToList();

            // With no needed descendants All is true, so the method returns false.
            return
                !neededDirs.All(neededDir => msiDirs.Any(neededDir.StartsWith));
        }

        #endregion
    }
}
