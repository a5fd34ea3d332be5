/*
 * Turns one directory of a scanned tree, described by "dir" and "file" elements in an XML
 * document, into directory records for the installer database, and gives each side-by-side
 * assembly found there a directory of its own. Parse finds the matching "dir" element and works on
 * a copy of it. It collects the manifest and policy files that sit beside a catalog file and parse
 * as Win32 assemblies. It then records the root, one child directory per accepted assembly with
 * that assembly's files, and last every remaining included subdirectory with the files not yet
 * taken. The steps share the copied element: ProcessAssemblies marks the files it takes with
 * proceed="1" and ProcessRestFiles skips files so marked, so the order of calls in Parse matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using ZetaLongPaths;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.NET;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using BusinessLayer.Tables.FileSystem;

namespace BusinessLayer.Tables.Core.Directory.CustomDirParsing.WinSxS
{
    /// <summary>
    /// One instance reads the XML document given to its constructor, and each Parse call handles
    /// one directory id from it.
    /// </summary>
    class MsiGeneratorWinSxSDirParser: ICustomDirParser
    {
        /// <summary>
        /// Description of the scanned tree; Parse only reads it and applies its proceed marks to a
        /// copy, so these marks are not written back into it.
        /// </summary>
        private XDocument _document;

        public static readonly string WINSXS_DIR_ID = "WinSxS";

        /// <summary>
        /// Parse needs "dir" elements with Directory_id attributes in this document to find
        /// anything; a null document makes Parse throw on its first Descendants call.
        /// </summary>
        public MsiGeneratorWinSxSDirParser(XDocument document)
        {
            _document = document;
        }

        /// <summary>
        /// Does nothing when no "dir" element matches the given id or the match has no child
        /// elements; otherwise adds the root, then the accepted assemblies, then the remaining
        /// directories, in that order.
        /// </summary>
        public void Parse(DirInfo directory)
        {
            // Only the first match in document order is used, and ids compare case-insensitively
            // by lowercasing both sides, so an id of "WINSXS" matches Directory_id="WinSxS".
            var winSxSDirElement = _document.Descendants("dir").FirstOrDefault
                (dir =>
                {
                    // Dir elements without a Directory_id attribute are skipped here instead of
                    // throwing.
                    var dirIdAttr = dir.Attribute("Directory_id");
                    return dirIdAttr != null &&
                           dirIdAttr.Value.ToLower().CompareTo(directory.DirectoryId.ToString().ToLower()) == 0;
                }
                );
            // A match with no child elements has neither files nor subdirectories, so nothing is
            // recorded, not even the root itself.
            if (winSxSDirElement == null || !winSxSDirElement.HasElements)
                return;

            // Deep copy of the matched element: the proceed attributes set later land only on this
            // copy, and every file.Parent read below stays inside the copied subtree.
            var winSxSDir = new XElement(winSxSDirElement);

            // Lazy query over files at any depth under the root: nothing here runs until
            // ProcessAssemblies enumerates it, and then each candidate's full path goes to
            // Win32AssemblyInfo.Parse in turn.
            var assembliesInfo = winSxSDir.Descendants("file").Where
                (file =>
                 {
                     // The file's name and its parent dir's FullPath are both needed to build the
                     // path; a file missing either is skipped rather than throwing.
                     var nameAttr = file.Attribute("name");
                     var fullNameAttr = file.Parent.Attribute("FullPath");

                     if (nameAttr == null || fullNameAttr == null)
                         return false;

                     // Built only to read the extension of the combined path, e.g. FullPath "C:\W"
                     // and name "a.manifest" give ".manifest".
                     var fileInfo = new ZlpFileInfo(ZlpPathHelper.Combine(fullNameAttr.Value, nameAttr.Value));

                     // Keeps .manifest and .policy files, ignoring case, whose parent dir holds,
                     // at any depth, a file named FileSystemHelper.GetFileNameWithoutExtension of
                     // this name plus ".cat". If that helper yields "foo" for "foo.manifest", the
                     // dir must also contain "foo.cat" or the manifest is dropped.
                     return (fileInfo.Extension.ToLower().CompareTo(".manifest") == 0 || fileInfo.Extension.ToLower().CompareTo(".policy") == 0) && file.Parent.Descendants("file").Count(catFile => catFile.Attribute("name") != null && catFile.Attribute("name").Value.ToLower().CompareTo((FileSystemHelper.GetFileNameWithoutExtension(fileInfo.Name) + ".cat").ToLower()) == 0) > 0;
                 }
                 ).Select
                 (manFile =>
                  {
                      // Both attributes read here are guaranteed by the Where above, so this
                      // lookup does not hit a null.
                      return Win32AssemblyInfo.Parse(ZlpPathHelper.Combine(manFile.Parent.Attribute("FullPath").Value,
                                                                                  manFile.Attribute("name").Value)
                          );
                  }
                 ).Where< Win32AssemblyInfo >
                 (
                 selected =>
                     {
                         // Drops files that Win32AssemblyInfo.Parse could not turn into an object
                         // and objects whose IsWin32Assembly is false, so only these reach
                         // ProcessAssemblies.
                         return selected != null && selected.IsWin32Assembly;
                     }
                 );

            // The root record goes in first, before any assembly directory that names the root's
            // Directory_id as its parent.
            AddDir(winSxSDir);

            // Must run before ProcessRestFiles: the proceed="1" marks it sets on winSxSDir are the
            // only thing that keeps assembly files out of the later directory records.
            ProcessAssemblies(assembliesInfo, winSxSDir);

            // Records only subdirectories; the root's own direct files are not listed there,
            // because Descendants excludes the element it is called on.
            ProcessRestFiles(winSxSDir);
        }

        /// <summary>
        /// Maps the root dir element to a DirInfo without Files and adds it with
        /// DB.Directory.AddDir.
        /// </summary>
        private void AddDir(XElement dirNode)
        {
            // FullPath, Directory_id, Directory_Parent and DefaultDir must be present or a
            // NullReferenceException is thrown; every other attribute is optional and falls back
            // to an empty string, false or 0. PerUser is true for any present value other than
            // "0", so "2" counts; IsMsiDir only for exactly "1". CompAttr goes through
            // Convert.ToInt16, which throws FormatException on non-numbers and OverflowException
            // past 32767, e.g. "40000".
            DB.Directory.AddDir(new DirInfo
            {
                Path = dirNode.Attribute("FullPath").Value,
                DirectoryId = dirNode.Attribute("Directory_id").Value,
                DirectoryParent = dirNode.Attribute("Directory_Parent").Value,
                DefDir = dirNode.Attribute("DefaultDir").Value,
                PerUser =
                    dirNode.Attribute("PerUser") != null && dirNode.Attribute("PerUser").Value != "0" ? true : false,
                ShortDirName =
                    dirNode.Attribute("ShortDirName") == null ? "" : dirNode.Attribute("ShortDirName").Value,
                PropertyName =
                    dirNode.Attribute("PropertyName") == null ? "" : dirNode.Attribute("PropertyName").Value,
                PropertyValue =
                    dirNode.Attribute("PropertyValue") == null ? "" : dirNode.Attribute("PropertyValue").Value,
                CompAttr =
                    Convert.ToInt16(dirNode.Attribute("CompAttr") == null ? "0" : dirNode.Attribute("CompAttr").Value),
                DirCustomAction = new CustomActionStruct
                {
                    Action = dirNode.Attribute("CA_Action") == null ? "" : dirNode.Attribute("CA_Action").Value,
                    Type = dirNode.Attribute("CA_Type") == null ? "" : dirNode.Attribute("CA_Type").Value,
                    Source = dirNode.Attribute("CA_Source") == null ? "" : dirNode.Attribute("CA_Source").Value,
                    Target = dirNode.Attribute("CA_Target") == null ? "" : dirNode.Attribute("CA_Target").Value,
                    Condition =
                        dirNode.Attribute("CA_Condition") == null ? "" : dirNode.Attribute("CA_Condition").Value,
                    Sequence = dirNode.Attribute("CA_Sequence") == null ? "" : dirNode.Attribute("CA_Sequence").Value,
                },

                IsMsiDir =
                    dirNode.Attribute("msi_dir") != null && dirNode.Attribute("msi_dir").Value.CompareTo("1") == 0
            });
        }

        /// <summary>
        /// For each accepted assembly, gathers its files from the copied tree, creates a child
        /// directory of the root named after the assembly, adds it with DB.Directory.AddDirNoSubs
        /// and marks the gathered file elements proceed="1".
        /// </summary>
        private void ProcessAssemblies(IEnumerable< Win32AssemblyInfo > assembliesInfo, XElement dirNode)
        {
            // assembliesInfo is lazy, so each manifest or policy file is parsed only as this loop
            // reaches it; a continue below moves on without recording or marking anything.
            foreach (Win32AssemblyInfo assembyInfo in assembliesInfo)
            {
                string assemblyName = string.Format("{0}_{1}_{2}", assembyInfo.Name, assembyInfo.Version, assembyInfo.ProcessorArchitecture);

                // A policy keeps ManifestName.policy and ManifestName.cat; any other type keeps
                // ManifestName.manifest and ManifestName.cat, matched case-insensitively anywhere
                // under the root. Both branches require incl="1" and an si attribute that is
                // present and not "1". The query is lazy and is enumerated again each time it is
                // used below.
                var foundFiles = assembyInfo.Type == "win32-policy" ? dirNode.Descendants("file").Where
                                                                (
                                                                    file =>
                                                                    {
                                                                        // A missing si rejects the file even when incl is
                                                                        // "1".
                                                                        var si = file.Attribute("si");
                                                                        var includeFile = file.Attribute("incl");
                                                                        var fileName = file.Attribute("name") != null
                                                                                           ? file.Attribute("name").Value.
                                                                                                 ToLower()
                                                                                           : null;

                                                                        // Prefix that a policy file's parent path must start
                                                                        // with, e.g. x86, Policy.1.0.Foo and token abc123
                                                                        // give "x86_policy.1.0.foo_abc123".
                                                                        var dirName = string.Format("{0}_{1}_{2}",
                                                                            assembyInfo.ProcessorArchitecture,
                                                                            assembyInfo.Name,
                                                                            assembyInfo.PublicKeyToken).ToLower();

                                                                        // Uses the parent's "path" attribute, not FullPath;
                                                                        // a parent without it makes the policy file fail the
                                                                        // test.
                                                                        var pathOfTheFile = file.Parent.Attribute("path") !=
                                                                                            null
                                                                                                ?
                                                                                            file.Parent.Attribute("path").
                                                                                                Value.ToLower()
                                                                                                : null;

                                                                        if (fileName != null && pathOfTheFile != null)
                                                                        {
                                                                            // For ManifestName "x86_foo" only x86_foo.policy or
                                                                            // x86_foo.cat qualify, in any letter case.
                                                                            if (fileName.
                                                                                 CompareTo(
                                                                                     (assembyInfo.ManifestName + ".policy").
                                                                                         ToLower()) ==
                                                                                0 ||
                                                                                fileName.CompareTo(
                                                                                    (assembyInfo.ManifestName + ".cat").ToLower()) == 0)
                                                                            {
                                                                                if (
                                                                                    pathOfTheFile.StartsWith(dirName) &&
                                                                                    includeFile != null &&
                                                                                    includeFile.Value.CompareTo("1") ==
                                                                                    0 && si != null)
                                                                                {
                                                                                    // An included file is taken only when si holds
                                                                                    // anything other than "1".
                                                                                    return !(si.Value.CompareTo("1") ==
                                                                                             0);
                                                                                }
                                                                            }
                                                                        }

                                                                        // Any other name, path or flag combination leaves
                                                                        // the file to ProcessRestFiles.
                                                                        return false;
                                                                    }
                                                                ) : dirNode.Descendants("file").Where
                                                                (
                                                                    file =>
                                                                    {
                                                                        var si = file.Attribute("si");
                                                                        var includeFile = file.Attribute("incl");
                                                                        var fileName = file.Attribute("name") != null
                                                                                           ? file.Attribute("name").Value.
                                                                                                 ToLower()
                                                                                           : null;

                                                                        // No parent-path check in this branch, so every file
                                                                        // under the root named like the manifest or its
                                                                        // catalog is taken, whichever subdirectory holds it.
                                                                        if (fileName != null)
                                                                        {
                                                                            if (fileName.
                                                                                 CompareTo(
                                                                                     (assembyInfo.ManifestName +
                                                                                     ".manifest").ToLower()) ==
                                                                                0 ||
                                                                                fileName.CompareTo(
                                                                                    (assembyInfo.ManifestName + ".cat").
                                                                                        ToLower()) == 0)
                                                                            {
                                                                                // Same flags as for policies: incl="1" and si
                                                                                // present and not "1".
                                                                                if (
                                                                                    includeFile != null &&
                                                                                    includeFile.Value.CompareTo("1") ==
                                                                                    0 && si != null)
                                                                                {
                                                                                    return !(si.Value.CompareTo("1") ==
                                                                                             0);
                                                                                }
                                                                            }
                                                                        }

                                                                        return false;
                                                                    }
                                                                );


                // Stays null for policies and any Type other than "win32", so those assemblies get
                // no extra files and the Concat and marking below are skipped.
                IEnumerable<XElement> fusionDll = null;

                // An exact, case-sensitive comparison; only Type "win32" looks for the files its
                // manifest lists.
                if (assembyInfo.Type.CompareTo("win32") == 0)
                {
                    // Subdirectories whose "path" attribute equals ManifestName, ignoring case;
                    // there may be none or several.
                    var serchDir = dirNode.Descendants("dir").Where
                        (
                            dir =>
                            dir.Attribute("path") != null &&
                            dir.Attribute("path").Value.ToLower().CompareTo(assembyInfo.ManifestName.ToLower()) == 0
                        );
                    // Direct child files of those subdirectories whose lowercased name appears in
                    // FileNamesLowercase; files without a name are ignored.
                    fusionDll = serchDir.Elements("file").Where(file =>
                                                                {
                                                                    var nameAttr = file.Attribute("name");

                                                                    return nameAttr != null &&
                                                                           assembyInfo.FileNamesLowercase.Contains(
                                                                               nameAttr.Value.ToLower());
                                                                });

                    // The assembly is skipped unless the count found equals the count listed: with
                    // a.dll and b.dll listed and only a.dll present, 1 ≠ 2; two matching
                    // subdirectories holding both give 4 ≠ 2. A skipped assembly adds no directory
                    // and marks nothing, so its manifest, catalog and DLLs fall to
                    // ProcessRestFiles.
                    if (fusionDll.Count() != assembyInfo.FileNamesLowercase.Count)
                        continue;
                }
                // DirectoryParser.UniqueName turns the assembly name into the id used as both
                // DirectoryId and SetId.
                var assmDir = DirectoryParser.UniqueName(assemblyName);
                // Assembly directories hang directly under the root: the root's Directory_id
                // becomes their parent and SetParent.
                var firstAssmDir = dirNode.Attribute("Directory_id").Value;
                // Its result supplies the short name through Dir.Short and the DefDir and
                // SetDefDir text through ToString.
                var complexDir = ShortNamesHelper.GetComplexDirectoryName(assemblyName, firstAssmDir);

                var setPath = Path.Combine(dirNode.Attribute("FullPath").Value, assemblyName);
                // PerUser, CompAttr and MsiAssemblyOn come from the root dir element; PerUser here
                // is true only for exactly "1", whereas AddDir counts any value but "0". SubDirs
                // and IsMsiDir are always false, and the Set fields repeat the id, parent, DefDir
                // and path.
                var DirAssembl = new DirInfo
                {
                    Path = setPath,
                    DirectoryId = assmDir,
                    DirectoryParent = firstAssmDir,
                    ShortDirName = complexDir.Dir.Short,
                    DefDir = complexDir.ToString(),
                    PerUser = dirNode.Attribute("PerUser") != null && dirNode.Attribute("PerUser").Value.CompareTo("1") == 0 ? true : false,
                    CompAttr = Convert.ToInt16(dirNode.Attribute("CompAttr") == null ? "0" : dirNode.Attribute("CompAttr").Value),
                    SubDirs = false,
                    IsMsiDir = false,
                    MsiAssemblyOn = dirNode.Attribute("MsiAssemblyOn") == null ? "" : dirNode.Attribute("MsiAssemblyOn").Value,
                    SetDefDir = complexDir.ToString(),
                    SetId = assmDir,
                    SetParent = firstAssmDir,
                    SetPath = setPath
                };
                // RealPath is the file's parent FullPath, where it sits in the scanned tree, while
                // the record's Path is the new assembly directory. A cp starting with ".\" has its
                // dot replaced by a base directory: the folder of
                // GeneralConfiguration.DiffFileLocation when that is set, else Packages under the
                // application base, so ".\x\a.dll" becomes "<base>\x\a.dll"; other cp values pass
                // through. ParsFail is always true here, and a missing cp throws only when Files
                // is enumerated, because the Select is lazy.
                DirAssembl.Files = foundFiles.Select
                    (
                        file =>
                        new FileInfo
                        {
                            Name = file.Attribute("name").Value,
                            ParsFail = true,
                            RealPath = file.Parent.Attribute("FullPath").Value,
                            Cp = file.Attribute("cp").Value.IndexOf(@".\") == 0 ? file.Attribute("cp").Value.Remove(0, 1).Insert(0, !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Packages")) : file.Attribute("cp").Value
                        }
                    );

                // Only win32 assemblies that passed the count check reach this with a non-null
                // fusionDll.
                if (fusionDll != null)
                {
                    // Concat keeps both sequences lazy; the manifest and catalog come first, then
                    // the listed files, mapped the same way.
                    DirAssembl.Files = DirAssembl.Files.Concat(fusionDll.Select
                                                                   (
                                                                       file =>
                                                                       new FileInfo
                                                                       {
                                                                           Name = file.Attribute("name").Value,
                                                                           ParsFail = true,
                                                                           RealPath = file.Parent.Attribute("FullPath").Value,
                                                                           Cp =
                                                                              file.Attribute("cp").Value.IndexOf(@".\") == 0
                                                                               ?
                                                                              file.Attribute("cp").Value.
                                                                                  Remove(
                                                                                      0, 1).
                                                                                  Insert(
                                                                                      0,
                                                                                      !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation)
                                                                                      ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation)
                                                                                      : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Packages"))
                                                                               :
                                                                              file.Attribute("cp").Value
                                                                       }));
                }

                // Added without subdirectories; Files still refers to the lazy queries built
                // above.
                DB.Directory.AddDirNoSubs(DirAssembl);

                // foundFiles is materialized and each element gets proceed="1" so ProcessRestFiles
                // leaves it out. The foundFiles and fusionDll filters ignore proceed, so marking
                // after AddDirNoSubs does not change what a later enumeration of Files returns.
                foreach (var file in foundFiles.ToList())
                {
                    file.SetAttributeValue("proceed", 1);
                }

                // The listed files of win32 assemblies are marked too, so they appear only in the
                // assembly directory.
                if (fusionDll != null)
                {
                    foreach (var file in fusionDll)
                    {
                        file.SetAttributeValue("proceed", 1);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a record for each subdirectory below the root that is included and still holds
        /// unmarked entries, carrying its included, unmarked, non-link files as Files.
        /// </summary>
        private void ProcessRestFiles(XElement dirNode)
        {
            // Descendants visits subdirectories at every depth but not the root itself; each
            // accepted dir is mapped the same way AddDir maps the root.
            var dirWithFiles = dirNode.Descendants("dir").Where
                                    (
                                        dir =>
                                            {
                                                // Directories use the same flag rule as files: incl
                                                // must be "1" and si must be present and not "1".
                                                var si = dir.Attribute("si");
                                                var includeDir = dir.Attribute("incl");

                                                // A dir with no child elements is never added here.
                                                if (dir.HasElements)
                                            {
                                                    // At least one child without proceed="1" is needed;
                                                    // child dir elements count too and this class never
                                                    // marks them, so any dir with a subdirectory passes.
                                                    // A dir whose files were all taken by assemblies and
                                                    // that has no subdirectories is skipped.
                                                    if (
                                                        dir.Elements().Count(
                                                            el =>
                                                            el.Attribute("proceed") == null ||
                                                            el.Attribute("proceed").Value.CompareTo("1") != 0) > 0)
                                                {

                                                        if (includeDir != null &&
                                                            includeDir.Value.CompareTo("1") == 0 && si != null)
                                                        {
                                                            return !(si.Value.CompareTo("1") == 0);
                                                        }
                                                    }
                                                }
                                                // A rejected dir is dropped, but its subdirectories
                                                // are still visited and judged on their own, since
                                                // Descendants returns them in the same flat
                                                // sequence.
                                                return false;
                                            }
                                    ).Select
                                    (
                                        directory =>
                                        new DirInfo
                                            {
                                                Path = directory.Attribute("FullPath").Value,
                                                DirectoryId = directory.Attribute("Directory_id").Value,
                                                DirectoryParent =
                                                    directory.Attribute("Directory_Parent").Value,
                                                DefDir = directory.Attribute("DefaultDir").Value,

                                                PerUser =
                                                    directory.Attribute("PerUser") != null &&
                                                    directory.Attribute("PerUser").Value != "0"
                                                        ? true
                                                        : false,

                                                ShortDirName =
                                                    directory.Attribute("ShortDirName") == null
                                                        ? ""
                                                        : directory.Attribute("ShortDirName").Value,

                                                PropertyName =
                                                    directory.Attribute("PropertyName") == null
                                                        ? ""
                                                        : directory.Attribute("PropertyName").Value,

                                                PropertyValue =
                                                    directory.Attribute("PropertyValue") == null
                                                        ? ""
                                                        : directory.Attribute("PropertyValue").Value,

                                                CompAttr =
                                                    Convert.ToInt16(directory.Attribute("CompAttr") == null
                                                                        ? "0"
                                                                        : directory.Attribute("CompAttr").Value),

                                                DirCustomAction = new CustomActionStruct
                                                    {
                                                        Action =
                                                            directory.Attribute("CA_Action") == null
                                                                ? ""
                                                                : directory.Attribute("CA_Action").Value,

                                                        Type =
                                                            directory.Attribute("CA_Type") == null
                                                                ? ""
                                                                : directory.Attribute("CA_Type").Value,

                                                        Source =
                                                            directory.Attribute("CA_Source") == null
                                                                ? ""
                                                                : directory.Attribute("CA_Source").Value,

                                                        Target =
                                                            directory.Attribute("CA_Target") == null
                                                                ? ""
                                                                : directory.Attribute("CA_Target").Value,

                                                        Condition =
                                                            directory.Attribute("CA_Condition") == null
                                                                ? ""
                                                                : directory.Attribute("CA_Condition").Value,

                                                        Sequence =
                                                            directory.Attribute("CA_Sequence") == null
                                                                ? ""
                                                                : directory.Attribute("CA_Sequence").Value,
                                                    },

                                                IsMsiDir =
                                                    directory.Attribute("msi_dir") != null &&
                                                    directory.Attribute("msi_dir").Value.CompareTo("1") == 0,

                                                Files =
                                                directory.Elements("file").Where
                                                (
                                                    el =>
                                                        {
                                                            // A file is kept only with incl="1", si present and
                                                            // not "1", a type other than "lnk", no proceed="1"
                                                            // and a name; failing any step returns false.
                                                            var si = el.Attribute("si");
                                                            var includeFile =
                                                                el.Attribute("incl");
                                                            var linkattr = el.Attribute("type");
                                                            // The proceed mark from ProcessAssemblies keeps
                                                            // assembly files out of these lists.
                                                            var proceed = el.Attribute("proceed");

                                                            if (includeFile != null &&
                                                                includeFile.Value.CompareTo("1") == 0 && si != null)
                                                            {
                                                                if (si.Value.CompareTo("1") != 0)
                                                                {
                                                                    if (linkattr == null ||
                                                                        linkattr.Value.CompareTo("lnk") != 0)
                                                                    {
                                                                        if (proceed == null ||
                                                                            proceed.Value.CompareTo("1") !=
                                                                            0)
                                                                        {
                                                                            // A file with no name is dropped, which also keeps
                                                                            // the Name mapping below from throwing.
                                                                            return !(el.Attribute("name") ==
                                                                                     null);
                                                                        }
                                                                    }
                                                                }
                                                            }

                                                            // A dir can still be added with an empty Files list,
                                                            // e.g. when its only unmarked child is a .lnk file.
                                                            // Kept files get ParsFail false only when parsed="1"
                                                            // and the same cp rewrite as assembly files, but no
                                                            // RealPath.
                                                            return false;
                                                        }
                                                ).Select
                                                                    (
                                                                        file =>
                                                                        new FileInfo
                                                                            {
                                                                                Name =
                                                                                    file.Attribute("name").
                                                                                    Value,

                                                                                ParsFail =
                                                                                    file.Attribute("parsed") ==
                                                                                    null ||
                                                                                    file.Attribute(
                                                                                        "parsed").
                                                                                        Value.
                                                                                        CompareTo("1") !=
                                                                                    0,

                                                                                Cp =
                                                                                    file.Attribute("cp").Value.
                                                                                        IndexOf(@".\") ==
                                                                                    0
                                                                                        ?
                                                                                    file.Attribute("cp").
                                                                                        Value.
                                                                                        Remove(0, 1).
                                                                                        Insert(
                                                                                            0,
                                                                                             !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation)
                                                                                             ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation)
                                                                                             : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Packages"))
                                                                                        :
                                                                                    file.Attribute("cp").
                                                                                        Value
                                                                            }
                                                                        )
                                            }
                                    );

            // Enumerating dirWithFiles runs the filter and mapping above, so each DirInfo is built
            // just before it is added, and its Files query stays lazy.
            foreach (var directoryInfo in dirWithFiles)
            {
                // Uses AddDir, as for the root, rather than the AddDirNoSubs used for assembly
                // directories.
                DB.Directory.AddDir(directoryInfo);
            }
        }
    }
}
