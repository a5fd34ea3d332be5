/*
 * Reads a diff XML document and, for each Directory element under DeletedItems, builds a DirInfo
 * holding its path and its File entries. The result goes to the inherited AddDirs, which adds
 * Directory and RemoveFile records. Both the strategy and AddDirs are marked obsolete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Interfaces;
using ZetaLongPaths;
using FileInfo = BusinessLayer.Tables.Core.Directory.FileInfo;

namespace BusinessLayer.Tables.FileSystem.RemoveFile.ParseStrategies
{
    [Obsolete("This strategy is not used anymore.")]
    class AppDeployRemoveFileParseStrategy : RemoveFileBase, IRemoveFileParseStrategy, IParseStrategy
    {
        public void Parse(XDocument document)
        {
            // A document with no root element adds nothing.
            if (document.Root != null)
            {
                // Every Directory and File element must have the attributes read here; a missing
                // one throws a NullReferenceException.
                var dirs = from dir in document.Root.Descendants("DeletedItems").Descendants("Directory")
                           select new DirInfo
                           {
                               Path = dir.Attribute("Name").Value,
                               Files = from file in dir.Elements("File")
                                       select new FileInfo
                                           {
                                               Name = file.Attribute("Name").Value,
                                               ParsFail = false,
                                               Cp = file.Attribute("cp").Value.IndexOf(@".\") == 0 ? file.Attribute("cp").Value.Remove(0, 1).Insert(0, !String.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages")) : file.Attribute("cp").Value
                                           }
                           };

                AddDirs(dirs);
            }
        }
    }
}
