/*
 * Reads a generator XML document and passes its directory and file elements to the inherited
 * RemoveFileBase helpers, with the path chosen by DB.PackageType. For any package type other than
 * Mst, matching directories below the localdrives element become DirInfo records with lazily built
 * file lists for AddPersedDirs, and matching directories with no included file go to AddEmptyDir.
 * For Mst packages the same directories are scanned file by file through
 * CheckRemovedFilesInDirectory instead. In both cases a final pass sends directories whose own si
 * value is not "1", but which hold files with si and incl set to "1", through that same per-file
 * scan.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core.Directory;
using log4net;
using ZetaLongPaths;
using FileInfo = BusinessLayer.Tables.Core.Directory.FileInfo;

#endregion

namespace BusinessLayer.Tables.FileSystem.RemoveFile.ParseStrategies
{
    /// <summary>
    /// Keeps no fields of its own, so every result leaves through the inherited AddPersedDirs,
    /// AddEmptyDir, DeleteFile and AddFile calls.
    /// </summary>
    internal class MsiGeneratorRemoveFileParseStrategy : RemoveFileBase, IRemoveFileParseStrategy
    {
        #region Public methods

        /// <summary>
        /// The root must contain a localdrives element, because both branches call Descendants on
        /// it directly.
        /// </summary>
        public void Parse(XDocument document)
        {
            // A document with no root gives no helper calls at all.
            if (document.Root == null)
            {
                return;
            }
            //Дисеренция
            if (DB.PackageType != PackageType.Mst)
            {
                // Keeps dir elements anywhere below localdrives whose si and incl are both "1" and
                // whose SubDir is absent or "1"; a missing si or incl excludes the directory. The
                // chained into clauses only carry these attributes along, which is why later
                // fields are reached through a.a.a.dir. The query is lazy, so no attribute is read
                // until AddPersedDirs enumerates it.
                IEnumerable<DirInfo> dirsPersed =
                    from dir in document.Root.Element("localdrives").Descendants("dir")
                    select new {dir, siAttr = dir.Attribute("si")}
                    into a
                    select new {a, inclAttr = a.dir.Attribute("incl")}
                    into a
                    select new {a, subDir = a.a.dir.Attribute("SubDir")}
                    into a
                    where a.a.a.siAttr != null && a.a.a.siAttr.Value == "1" &&
                          a.a.inclAttr != null && a.a.inclAttr.Value == "1" && (a.subDir == null || a.subDir.Value == "1")
                    select new DirInfo
                         {
                             // FullPath, Directory_id, Directory_Parent and DefaultDir are
                             // required, since reading Value on a missing one throws
                             // NullReferenceException while this record is built. PerUser is false
                             // when absent or "0" and true for any other value, such as "1". The
                             // other optional attributes, the custom action ones included, default
                             // to an empty string.
                             Path = a.a.a.dir.Attribute("FullPath").Value,
                             DirectoryId = a.a.a.dir.Attribute("Directory_id").Value,
                             DirectoryParent = a.a.a.dir.Attribute("Directory_Parent").Value,
                             DefDir = a.a.a.dir.Attribute("DefaultDir").Value,
                             PerUser = ((a.a.a.dir.Attribute("PerUser") == null ||
                                        a.a.a.dir.Attribute("PerUser").Value == "0")
                                           ? 0
                                           : 1) != 0,
                             ShortDirName = a.a.a.dir.Attribute("ShortDirName") == null
                                                ? ""
                                                : a.a.a.dir.Attribute("ShortDirName").Value,
                             PropertyName = a.a.a.dir.Attribute("PropertyName") == null
                                                ? ""
                                                : a.a.a.dir.Attribute("PropertyName").Value,
                             PropertyValue = a.a.a.dir.Attribute("PropertyValue") == null
                                                 ? ""
                                                 : a.a.a.dir.Attribute("PropertyValue").Value,
                             DirCustomAction = new CustomActionStruct
                                                   {
                                                       Action =
                                                           a.a.a.dir.Attribute("CA_Action") == null
                                                               ? ""
                                                               : a.a.a.dir.Attribute("CA_Action").Value,
                                                       Type =
                                                           a.a.a.dir.Attribute("CA_Type") == null
                                                               ? ""
                                                               : a.a.a.dir.Attribute("CA_Type").Value,
                                                       Source =
                                                           a.a.a.dir.Attribute("CA_Source") == null
                                                               ? ""
                                                               : a.a.a.dir.Attribute("CA_Source").Value,
                                                       Target =
                                                           a.a.a.dir.Attribute("CA_Target") == null
                                                               ? ""
                                                               : a.a.a.dir.Attribute("CA_Target").Value,
                                                       Condition =
                                                           a.a.a.dir.Attribute("CA_Condition") == null
                                                               ? ""
                                                               : a.a.a.dir.Attribute("CA_Condition").Value,
                                                       Sequence =
                                                           a.a.a.dir.Attribute("CA_Sequence") == null
                                                               ? ""
                                                               : a.a.a.dir.Attribute("CA_Sequence").Value
                                                   },
                             Files = from file in a.a.a.dir.Elements("file")
                                     let inclAttr = file.Attribute("incl")
                                     where inclAttr != null && inclAttr.Value == "1"
                                     select new FileInfo
                                                {
                                                    // Only file elements with incl "1" are kept, and
                                                    // each needs name and cp attributes. A cp that
                                                    // starts with ".\" at index 0 is rebased: Remove(0,
                                                    // 1) drops only the dot and keeps the backslash, and
                                                    // a base directory is inserted in front. That base
                                                    // is the directory part of DiffFileLocation when it
                                                    // is set, otherwise BaseDirectory combined with
                                                    // Packages. For example, ".\data\a.txt" becomes that
                                                    // base followed by "\data\a.txt". Any other cp is
                                                    // used unchanged.
                                                    Name = file.Attribute("name").Value,
                                                    ParsFail = false,
                                                    //Если путь к файлу относительный, то нужно его добавить к пути локации дифференция
                                                    // или пути где лежит дифференция по умолчанию, если дифференция не задана
                                                    Cp = file.Attribute("cp").Value.IndexOf(@".\") == 0
                                                             ? file.Attribute("cp").Value.Remove(0, 1).Insert(0,
                                                                                                              !string.
                                                                                                                   IsNullOrEmpty
                                                                                                                   (
                                                                                                                       GeneralConfiguration
                                                                                                                           .
                                                                                                                           DiffFileLocation)
                                                                                                                   ?
                                                                                                                       ZlpPathHelper
                                                                                                                       .
                                                                                                                       GetDirectoryPathNameFromFilePath
                                                                                                                       (
                                                                                                                           GeneralConfiguration
                                                                                                                               .
                                                                                                                               DiffFileLocation)
                                                                                                                   :
                                                                                                                       ZlpPathHelper
                                                                                                                       .
                                                                                                                       Combine
                                                                                                                       (
                                                                                                                           AppDomain
                                                                                                                               .
                                                                                                                               CurrentDomain
                                                                                                                               .
                                                                                                                               BaseDirectory,
                                                                                                                           @"Packages"))
                                                             : file.Attribute("cp").Value
                                                }
                         };
                // Receives the still unevaluated query, so the DirInfo objects and their Files
                // sequences are built when they are enumerated, and DiffFileLocation is read at
                // that time.
                AddPersedDirs(dirsPersed);
                // Unlike the query above, this one searches dir elements anywhere under the root.
                // It applies the same si, incl and SubDir rules and keeps directories with no
                // included file, meaning no child elements at all or no file child with incl "1".
                // Such a directory below localdrives also matches the previous query and appears
                // there with an empty Files list.
                IEnumerable<XElement> emptyDirs =
                    from element in document.Root.Descendants("dir")
                    let a = element.Attribute("si")
                    let ca = element.Attribute("incl")
                    let ch = element.Attribute("SubDir")
                    let cp = from el in element.Elements("file") let cv = el.Attribute("incl") where cv != null && cv.Value.CompareTo("1") == 0 select el
                    where
                    ca != null && ca.Value.CompareTo("1") == 0 && a != null &&
                    a.Value.CompareTo("1") == 0 && (ch == null || ch.Value == "1")&&( !element.HasElements || element.HasElements && !cp.Any())
                    select element;
                foreach (XElement dir in emptyDirs)
                {
                    // The raw element is passed here, not a DirInfo record.
                    AddEmptyDir(dir);
                }
            }
                //Мутирование
            else
            {
                // Uses the same directory selection as the non-Mst branch but keeps the XElement
                // itself, so its file elements can be checked one by one.
                IEnumerable<XElement> changedDirs =
                    from dir in document.Root.Element("localdrives").Descendants("dir")
                    select new {dir, siAttr = dir.Attribute("si")}
                    into a
                    select new {a, inclAttr = a.dir.Attribute("incl")}
                    into a
                    select new {a, subDir = a.a.dir.Attribute("SubDir")}
                    into a
                    where a.a.a.siAttr != null && a.a.a.siAttr.Value == "1" &&
                          a.a.inclAttr != null && a.a.inclAttr.Value == "1" && (a.subDir == null || a.subDir.Value == "1")
                    select a.a.a.dir;
                foreach (XElement dir in changedDirs)
                {
                    // For Mst packages this only leads to DeleteFile calls, because
                    // CheckRemovedFilesInDirectory never reaches AddFile when the package type is
                    // Mst.
                    CheckRemovedFilesInDirectory(dir);
                }
            }
            // Runs after either branch. It keeps dir elements anywhere under the root with incl
            // "1", an si attribute that is present but not "1", SubDir absent or "1", and at least
            // one file child whose incl and si are both "1". A directory with no si attribute at
            // all is skipped.
            IEnumerable<XElement> mixedDirs =
                from element in document.Root.Descendants("dir")
                let a = element.Attribute("si")
                let ca = element.Attribute("incl")
                let ch = element.Attribute("SubDir")
                let cp =
                    from el in element.Elements("file")
                    let cv = el.Attribute("incl")
                    let id = el.Attribute("si")
                    where cv != null && cv.Value.CompareTo("1") == 0 && id != null && id.Value.CompareTo("1") == 0
                    select el
                where
                ca != null && ca.Value.CompareTo("1") == 0 && a != null &&
                a.Value.CompareTo("1") != 0 &&
                (ch == null || ch.Value == "1") && (element.HasElements && cp.Any())
                select element;
            foreach (XElement dir in mixedDirs)
            {
                // Directories matched here never reach AddPersedDirs or AddEmptyDir, because those
                // queries require si "1" while this one excludes it.
                CheckRemovedFilesInDirectory(dir);
            }
        }

        /// <summary>
        /// For each file element with si and incl both "1", DeleteFile is called first. When it
        /// returns false and the package is not Mst, the file is passed to AddFile. Files missing
        /// either attribute are skipped before any Value is read.
        /// </summary>
        private void CheckRemovedFilesInDirectory(XElement dir)
        {
            var directoryFiles = dir.Elements("file");
            // The where clauses run in order. The null checks come first, so the Value reads after
            // them cannot throw. DeleteFile is tested before the package type, so && evaluates it
            // for every marked file even in Mst packages. Being lazy, the query calls DeleteFile
            // during the foreach below, interleaved with the AddFile calls.
            var zah = from file in directoryFiles select new {file, siAttr = file.Attribute("si")} into x select new {x, actIncl = x.file.Attribute("incl")}
            into a
                      where a.x.siAttr != null && a.actIncl != null
                      where a.actIncl.Value == "1" && a.x.siAttr.Value == "1"
                      where !DeleteFile(dir, a.x.file) && !(DB.PackageType == PackageType.Mst)
                      select a.x.file;

            foreach (XElement file in zah)
            {
                // Reached only for a marked file in a non-Mst package where DeleteFile returned
                // false; a file where it returns true is never added.
                AddFile(dir, file);
            }
        }

        #endregion
    }
}
