/*
 * Models a directory node in a file tree that is built either by scanning the disk or by XML
 * deserialization. The tree can copy or move its selected files to a target folder. Each directory
 * owns its file and subdirectory lists and links back to its parent, and FullPath and ShortPath
 * are rebuilt by walking those links, so PostDeserialized must run from the root before paths are
 * read. Counting, searching and copying recurse depth-first through SubDirectories. AddFile and
 * AddDirectory merge by case-insensitive name, and one dialog answer settles name collisions; that
 * answer is cached in static state shared by all instances until OverwriteReset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Utils.Interfaces;
using ZetaLongPaths;

namespace BusinessLayer.TreeProcessing.ImportExport
{
	[XmlRoot("dir")]
	public class TDirectory : TNode, IPostDeserialize
	{
		/// <summary>
		/// The lists start empty rather than null, so the recursive members below can enumerate
		/// them without null checks.
		/// </summary>
		public TDirectory()
		{
			Files = new List<TFile>();
			SubDirectories = new List<TDirectory>();
			ParentDirectory = null;
			ItemType = NodeType.Directory;
		}

		public TDirectory(string name)
			: this()
		{
			Name = name;
			// The lower-cased name serves as the node ID, so names that differ only in case get
			// the same ID.
			ID = Name.ToLower();
		}

		/// <summary>
		/// Recursively scans the directory at path from the disk, building one TDirectory per
		/// subdirectory and one TFile per file.
		/// </summary>
		public TDirectory(string path, TDirectory parentdir = null)
			: this()
		{
			ParentDirectory = parentdir;

			var dirProp = new ZlpDirectoryInfo(path);
			Name = dirProp.Name;
			ID = dirProp.Name.ToLower();
			try
			{
				var subdirs = dirProp.GetDirectories();
				foreach (ZlpDirectoryInfo subdir in subdirs)
				{
					// A subdirectory whose path is too long or is refused by security is skipped,
					// and its siblings are still scanned.
					try
					{
						SubDirectories.Add(new TDirectory(subdir.FullName, this));
					}
					catch (System.IO.PathTooLongException)
					{
						continue;
					}
					catch (System.Security.SecurityException)
					{
						continue;
					}
				}
			}
			catch (System.Security.SecurityException)
			{
			}
			catch (System.IO.DirectoryNotFoundException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			// Enumeration errors in either block leave that list empty, or partly filled, instead
			// of failing the whole scan.
			try
			{
				var files = dirProp.GetFiles();
				foreach (ZlpFileInfo file in files)
				{
					try
					{
						// TFile throws FileLoadException when the file no longer exists, which
						// drops files that vanish during the scan.
						Files.Add(new TFile(file.FullName, this));
					}
					catch (System.IO.FileLoadException)
					{
						continue;
					}
					catch (System.IO.PathTooLongException)
					{
						continue;
					}
					catch (System.Security.SecurityException)
					{
						continue;
					}
				}
			}
			catch (System.IO.DirectoryNotFoundException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		/// <summary>
		/// Null means the user has not been asked yet; the value is static, so one answer covers
		/// every directory until OverwriteReset.
		/// </summary>
		private static bool? overwrite;

		public static bool Overwrite {
			get {
				// The first collision opens a modal Yes/No box, and only Yes counts as true.
				if (overwrite == null)
				{
					string msg = Messages.GetText("FILES_EXIST") + ".\n" + Messages.GetText("REPLACE_FILES") + "?";
					string capt = Messages.GetText("COLLISION");

					overwrite = System.Windows.Forms.DialogResult.Yes == System.Windows.Forms.MessageBox.Show(msg, capt, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation);
				}
				return (bool)overwrite;
			}
		}

		private bool isVisibleIncl = true;

		[XmlIgnore]
		[Obsolete]
		public bool IsVisibleIncl
		{
			get { return isVisibleIncl; }
			set {
				isVisibleIncl = value;
				// Making a node visible also makes its hidden ancestors visible; hiding it changes
				// nothing above it.
				if ( value ) SetVisibleForParent("Incl");
			}
		}

		private bool isVisibleExcl = true;

		[XmlIgnore]
		[Obsolete]
		public bool IsVisibleExcl
		{
			get { return isVisibleExcl; }
			set {
				isVisibleExcl = value;
				if ( value ) SetVisibleForParent("Excl");
			}
		}

		[XmlElement("file")]
		public List<TFile> Files { get; set; }

		[XmlElement("dir")]
		public List<TDirectory> SubDirectories { get; set; }

		[XmlAttribute("path")]
		public sealed override string Name { get; set; }

		[XmlAttribute("shortname")]
		public string ShortName { get; set; }

		[XmlIgnore]
		public TDirectory ParentDirectory { get; set; }

		/// <summary>
		/// Counts included, non-removed files in this directory and in every subdirectory below it.
		/// </summary>
		public uint IncludedFilesCount
		{
			get
			{
				uint includedFilesCount = 0;
				foreach (TFile file in this.Files)
					if (file.Included == IncExcl.Include && file.State != State.Removed)
						includedFilesCount++;
				foreach (TDirectory directory in this.SubDirectories)
					includedFilesCount += directory.IncludedFilesCount;
				return includedFilesCount;
			}
		}

		public override string FullPath
		{
			get {
				// The root returns its bare Name, and each level appends a backslash and its own
				// name, so a root "C:" with child "Windows" gives "C:\Windows".
				if ( ParentDirectory == null ) return Name;
				return ParentDirectory.FullPath + @"\" + Name;
			}
		}

		public string ShortPath
		{
			get {
				if ( ParentDirectory == null ) return ShortName;
				return ParentDirectory.ShortPath + @"\" + ShortName;
			}
		}

		public bool HasExcluded
		{
			get {
				if ( this.Files.Any(f => !f.IsIncluded) ) return true;
				foreach ( TDirectory dir in this.SubDirectories )
				{
					// folder is not included means something is inside folder that is not included
					if ( !dir.IsIncluded ) return true;
					// or check recursively
					if ( dir.HasExcluded ) return true;
				}
				// no excluded files
				return false;
			}
		}


		/// <summary>
		/// Clears the cached answer so that the next collision shows the dialog again.
		/// </summary>
		public static void OverwriteReset()
		{
			overwrite = null;
		}

		/// <summary>
		/// A pre-order list of all descendants that match condition, or of every descendant when
		/// condition is null; this directory is not included.
		/// </summary>
		public List<TDirectory> GetAllSubdirectories(Func<TDirectory, bool> condition = null)
		{
			var res = new List<TDirectory>();
			foreach ( TDirectory subdir in SubDirectories )
			{
				// A subdirectory that fails the condition is still descended into, so matching
				// grandchildren are still collected.
				if ( condition == null || condition(subdir) ) res.Add(subdir);
				res.AddRange(subdir.GetAllSubdirectories(condition));
			}
			return res;
		}

		public List<TFile> GetAllFiles(Func<TFile, bool> condition = null)
		{
			var res = new List<TFile>();
			foreach ( TFile file in Files )
			{
				if ( condition == null || condition(file) ) res.Add(file);
			}
			foreach ( TDirectory subdir in SubDirectories )
			{
				res.AddRange(subdir.GetAllFiles(condition));
			}
			return res;
		}

		/// <summary>
		/// filesInfo must already hold the keys All, Added, Removed and Changed, or the Dictionary
		/// indexer throws KeyNotFoundException.
		/// </summary>
		public void IncrementFilesInfo(ref Dictionary<State, uint> filesInfo, IncExcl type)
		{
			foreach ( TFile file in Files )
			{
				if ( file.Included == type )
				{
					// All counts every file of the given type, and the state counters below count
					// only some of them, so they need not add up to All.
					filesInfo[State.All] += 1;
					switch ( file.State )
					{
						case State.Added:
							filesInfo[State.Added] += 1;
							break;
						case State.Removed:
							filesInfo[State.Removed] += 1;
							break;
						case State.Changed:
						// Appended files are counted together with Changed.
						case State.Appended:
							filesInfo[State.Changed] += 1;
							break;
					}
				}
			}
			foreach ( TDirectory subdir in SubDirectories )
			{
				subdir.IncrementFilesInfo(ref filesInfo, type);
			}
		}

		/// <summary>
		/// Accumulates into filesList when one is given, so recursive calls pass the same
		/// collection down and get it back.
		/// </summary>
		public ObservableCollection<KeyValuePair<TFile, string>> GetLockedFiles(ObservableCollection<KeyValuePair<TFile, string>> filesList = null, IncExcl included = IncExcl.Include)
		{
			var files = filesList ?? new ObservableCollection<KeyValuePair<TFile, string>>();
			foreach ( TFile file in Files )
			{
				if ( file.Included == included && file.State != State.Removed )
				{
					// detect locked files
					if ( file.IsLocked(true) )
					{
						files.Add(new KeyValuePair<TFile, string>(file, file.FullPath));
					}
					// detect too long filepaths
					if ( TFile.PathIsTooLong(file.FullPath) )
					{
						files.Add(new KeyValuePair<TFile, string>(file, file.FullPath));
					}
				}
			}

			foreach ( TDirectory subdir in SubDirectories )
			{
				// pass through
				files = subdir.GetLockedFiles(files, included);
			}
			return files;
		}


		/// <summary>
		/// Marks this directory and every ancestor up to the root as included, so an added item is
		/// never under an excluded parent.
		/// </summary>
		public void IncludeDirectory()
		{
			TDirectory parent = this;
			while ( parent != null )
			{
				parent.Included = IncExcl.Include;
				parent = parent.ParentDirectory;
			}
		}


		public TFile AddFile(TFile file)
		{
			IncludeDirectory();
			// Names are compared case-insensitively. With Overwrite off, the existing file is
			// returned and the new one is discarded.
			foreach ( TFile subfile in Files )
			{
				if ( subfile.Name.ToLower() == file.Name.ToLower() )
				{
					if ( !Overwrite )
					{
						return subfile;
					}
					else
					{
						Files.Remove(subfile);
						// Leaving the loop right after Remove is required, because continuing to
						// enumerate a List that was changed would throw.
						break;
					}
				}
			}
			file.ParentDirectory = this;
			Files.Add(file);

			return file;
		}

		/// <summary>
		/// When a subdirectory with the same name exists, the incoming directory's contents are
		/// merged into it file by file and folder by folder, and the existing node is returned.
		/// </summary>
		public TDirectory AddDirectory(TDirectory directory)
		{
			IncludeDirectory();
			foreach ( TDirectory subdir in SubDirectories )
			{
				if ( subdir.Name.ToLower() == directory.Name.ToLower() )
				{
					foreach ( TFile file in directory.Files )
					{
						// Each merged file goes through the same collision rule and may trigger
						// the overwrite dialog.
						subdir.AddFile(file);
					}
					foreach ( TDirectory childdir in directory.SubDirectories )
					{
						subdir.AddDirectory(childdir);
					}
					return subdir;
				}
			}
			directory.ParentDirectory = this;
			SubDirectories.Add(directory);
			return directory;
		}

		/// <summary>
		/// Copies the matching files of this subtree into targetdir\Name and rebuilds the folder
		/// structure below it. The result is false if any file failed, but the copy goes on past
		/// failures.
		/// </summary>
		public bool CopyTo(string targetdir, bool overWrite,
			ObservableCollection<KeyValuePair<TFile, string>> errlist = null,
			IncExcl included = IncExcl.Include, bool checkAble = false)
		{
			// A drive name such as "C:" becomes the folder "C", so a drive root can be copied
			// under the target.
			string dirName = Name.Replace(":", String.Empty);
			// A name that starts with a slash or has a dot-only segment could leave targetdir, so
			// the whole subtree is refused.
			if ( !IsRelativeName(dirName) ) return false;
			string newPath = ZlpPathHelper.Combine(targetdir, dirName);
			bool result = true;
			foreach ( TFile file in Files )
			{
				if ( file.State != State.Removed && included == file.Included )
				{
					if ( checkAble && !file.IsChecked )
					{
						// With checkAble set, files the user did not tick are skipped, and they
						// count neither as failures nor as progress.
						continue;
					}
					if ( !IsRelativeName(file.Name) )
					{
						if ( errlist != null ) errlist.Add(new KeyValuePair<TFile, string>(file, file.FullPath));
						// Rejected files still advance the progress counter so totals stay in step
						// with the files processed.
						TLocalDrives.FilesProcessed_Rise();
						result = false;
						continue;
					}
					// The target folder is created only when a file is about to be copied into it,
					// so no empty folders are made for directories with nothing to copy.
					if ( !ZlpIOHelper.DirectoryExists(newPath) )
						ZlpIOHelper.CreateDirectory(newPath);
					result &= file.CopyTo(ZlpPathHelper.Combine(newPath, file.Name), overWrite, errlist);
				}
			}
			foreach ( TDirectory subdir in SubDirectories )
			{
				result &= subdir.CopyTo(newPath, overWrite, errlist, included, checkAble);
			}
			return result;
		}

		/// <summary>
		/// Does the same walk as CopyTo but through TFile.MoveTo, which creates target folders
		/// itself. With removesource set, it then removes source folders that the move has emptied.
		/// </summary>
		public bool MoveTo(string targetdir, bool overWrite,
			ObservableCollection<KeyValuePair<TFile, string>> errlist = null,
			IncExcl included = IncExcl.Include, bool removesource = false)
		{
			string dirName = Name.Replace(":", String.Empty);
			if ( !IsRelativeName(dirName) ) return false;
			string newPath = ZlpPathHelper.Combine(targetdir, dirName);
			bool result = true;
			foreach ( TFile file in Files )
			{
				if ( file.State != State.Removed && included == file.Included )
				{
					if ( !IsRelativeName(file.Name) )
					{
						if ( errlist != null ) errlist.Add(new KeyValuePair<TFile, string>(file, file.FullPath));
						TLocalDrives.FilesProcessed_Rise();
						result = false;
						continue;
					}
					result &= file.MoveTo(ZlpPathHelper.Combine(newPath, file.Name), overWrite, errlist, removesource);
				}
			}
			foreach ( TDirectory subdir in SubDirectories )
			{
				result &= subdir.MoveTo(newPath, overWrite, errlist, included, removesource);
			}
			// Children are moved first, so a folder is deleted only after its contents are gone,
			// and deletion is non-recursive. Errors here are ignored and do not affect the result.
			if (removesource && ZlpIOHelper.GetFiles(FullPath).Length + ZlpIOHelper.GetDirectories(FullPath).Length == 0)
			{
				try {
					ZlpIOHelper.DeleteDirectory(FullPath, false);
				}
				catch (System.IO.IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
			return result;
		}

		/// <summary>
		/// XmlSerializer does not fill the XmlIgnore'd parent links, so this restores them
		/// top-down. The recursion lets one call on the root fix the whole tree.
		/// </summary>
		public void PostDeserialized()
		{
			foreach ( var file in Files )
			{
				file.ParentDirectory = this;
				file.PostDeserialized();
			}
			foreach ( var sdir in SubDirectories )
			{
				sdir.ParentDirectory = this;
				sdir.PostDeserialized();
			}
		}

		/// <summary>
		/// Empty names pass. A segment is rejected when it contains ".." and is made only of dots
		/// and spaces, so "a\..\b" and "..." fail but "a..b" passes.
		/// </summary>
		private static bool IsRelativeName(string name)
		{
			if ( String.IsNullOrEmpty(name) ) return true;
			if ( name.StartsWith(@"\") || name.StartsWith("/") ) return false;
			return !name.Split('\\', '/').Any(s => s.Contains("..") && s.Trim(' ', '.').Length == 0);
		}

		/// <summary>
		/// Walks up the parents and stops at the first one that is already visible, since its
		/// ancestors were made visible along with it.
		/// </summary>
		private void SetVisibleForParent(string actionType)
		{
			TDirectory parent = ParentDirectory;
			while ( parent != null )
			{
				if ( actionType.Equals("Incl", StringComparison.OrdinalIgnoreCase) )
				{
					if ( parent.IsVisibleIncl ) break;
					parent.IsVisibleIncl = true;
				}
				else
				{
					if ( parent.IsVisibleExcl ) break;
					parent.IsVisibleExcl = true;
				}
				parent = parent.ParentDirectory;
			}
		}

	}
}
