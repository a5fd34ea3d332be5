/*
 * Builds a directory tree from an XML document: each Directory element, with its Name attribute
 * and File children, becomes a DirInfo that is added under the root. After all directories are
 * added, each root folder is traversed and debug output is written.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Core.Directory.ParseStrategies
{
	internal class AppDeployDirectoryParseStrategy : DirectoryBase, IDirectoryParseStrategy
	{
		protected override void OnParse(XDocument document)
		{
			AddDefaultDirectories();
			if (document.Root != null)
			{
                // A cp value starting with ".\" has its leading dot replaced by the diff file's
                // directory, or by the Packages folder under the application base when none is
                // set. For example, ".\a.dll" becomes "<Packages>\a.dll".
                var dirs = document.Root.Descendants("Directory").Select(dir => new { dir, dirPath = dir.Attribute("Name").Value })
                    .Select( a => new DirInfo
                    {
                        Path = a.dirPath,
                        Files = a.dir.Elements("File").Select(file => 
                                new FileInfo
                                {
                                    Name = file.Attribute("Name").Value,
                                    ParsFail = false,
                                    Cp = file.Attribute("cp").Value.IndexOf(@".\") == 0?
                                    file.Attribute("cp").Value.Remove(0,1)
                                    .Insert(0,!string.IsNullOrEmpty(Configurations.GeneralConfiguration.DiffFileLocation)?
                                    (ZlpPathHelper.GetDirectoryPathNameFromFilePath(Configurations.GeneralConfiguration.DiffFileLocation)):(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages")))
                                    : file.Attribute("cp").Value
                                }
                                )
                        }
                    );
				foreach (var info in dirs)
					AddRoot(info);
				// Traversal runs only after every directory is added, so it sees the complete
				// tree.
				foreach (var item in Root.Folders.Values)
					TraverseRootDirectories(item);
				AuxDebug();
			}
		}
	}
}
