/*
 * Models a file node in the tree, with its source location, size and timestamp, and for INI files
 * the key/value pairs parsed from the file. Its full path is built through its parent TDirectory
 * chain, while copying works on SourcePath after TLocalDrives expands it. Every outcome of CopyTo
 * advances the shared TLocalDrives progress counter exactly once. MoveTo reuses CopyTo and then
 * deletes the source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Mime;
using System.Xml.Linq;
using System.Xml.Serialization;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Utils;
using BusinessLayer.Utils.Interfaces;
using Microsoft.Win32.SafeHandles;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using FileAccess = ZetaLongPaths.Native.FileAccess;

namespace BusinessLayer.TreeProcessing.ImportExport
{
	[XmlRoot("file", IsNullable = false, Namespace = "")]
	public class TFile : TNode, IPostDeserialize
	{
		public TFile()
		{
			Type = FileType.File;
			ItemType = NodeType.File;
		}

		/// <summary>
		/// The file must exist on disk. A new file starts as included and Added, with size and
		/// last-write time taken from the disk.
		/// </summary>
		public TFile(string path, TDirectory parentdir)
			: this()
		{
			var fileInfo = new ZlpFileInfo(path);

			if ( !fileInfo.Exists )
				throw new FileLoadException();

			Included = IncExcl.Include;
			Name = fileInfo.Name;
			ID = fileInfo.Name.ToLower();
			State = State.Added;
			SourcePath = fileInfo.FullName;
			Size = fileInfo.Length;
			// The parent is set before parsing, because TryParseIniFile reads FullPath, which is
			// built from the parent chain.
			ParentDirectory = parentdir;

			// The timestamp is stored as a fixed-width string ordered seconds, minutes, hour, day,
			// month, year.
			ModifyDate = fileInfo.LastWriteTime.ToString("ssmmHHddMMyyyy");

			TryParseIniFile(this);
		}

		[XmlAttribute("cp")]
		public string SourcePath { get; set; }

		[XmlAttribute("cp1")]
		public string OldSourcePath { get; set; }

		/// <summary>
		/// Every disk operation uses this expanded form, while SourcePath keeps the stored,
		/// unexpanded text.
		/// </summary>
		public string SourcePathExpanded { get {  return TLocalDrives.ExpandPath(SourcePath); } }

		[XmlAttribute("name")]
		public sealed override string Name { get; set; }

		[XmlAttribute("shortname")]
		public string ShortName { get; set; }

		[XmlAttribute("size")]
		public long Size { get; set; }

		[XmlAttribute("size1")]
		public long OldSize { get; set; }

		[XmlAttribute("md")]
		public string ModifyDate { get; set; }

		[XmlAttribute("md1")]
		public string OldModifyDate { get; set; }

		[XmlAttribute("type")]
		public FileType Type { get; set; }

		[XmlAttribute("parsed")]
		public int Parsed { get; set; }

		[XmlElement("values")]
		public List<TIniValue> IniValues { get; set; }

		private TShortcut shortcut = null;

		[XmlElement("shortcut")]
		public TShortcut Shortcut
		{
			get { return shortcut; }
			set {
				shortcut = value;
				shortcut.LnkFile = this;
			}
		}
		
#region not serialized

		[XmlIgnore]
		public TDirectory ParentDirectory { get; set; }

		public override string FullPath
		{
			get {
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

		private bool isVisibleIncl = true;

		[XmlIgnore]
		[Obsolete]
		public bool IsVisibleIncl
		{
			get { return isVisibleIncl; }
			set {
				isVisibleIncl = value;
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
#endregion not serialized

		public static bool PathIsTooLong(string path)
		{
			string pathExpanded = TLocalDrives.ExpandPath(path);
			string pathOnly = pathExpanded.Substring(0, pathExpanded.LastIndexOf('\\'));
			return false;
		}

		public bool FileExists()
		{
			return ZlpIOHelper.FileExists(SourcePathExpanded);
		}

		/// <summary>
		/// Opens the file for reading while letting others only read it, so a file that another
		/// process holds open for writing fails to open and counts as locked.
		/// </summary>
		public bool IsLocked(bool riseCounter = false)
		{
			try
			{
				using ( var stream = new FileStream(ZlpIOHelper.CreateFileHandle(
					SourcePathExpanded, CreationDisposition.OpenExisting, FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read),
					System.IO.FileAccess.Read))
				{
					return !stream.CanRead || !stream.CanSeek;
				}
			}
			catch ( System.IO.IOException )
			{
				return true;
			}
			catch ( System.Security.SecurityException )
			{
				return true;
			}
			catch ( UnauthorizedAccessException )
			{
				return true;
			}
			catch ( Exception )
			{
				// Any failure, not only I/O or permission errors, is reported as locked.
				return true;
			}
			finally
			{
				// Because this runs in finally, the counter advances once on every exit path when
				// requested.
				if ( riseCounter ) TLocalDrives.FilesProcessed_Rise();
			}
		}

		/// <summary>
		/// Copies the source file to targetFile, and on failure records the file with its target
		/// path in errlist. Each exit advances the progress counter exactly once.
		/// </summary>
		public bool CopyTo(string targetFile, bool overwrite, ObservableCollection<KeyValuePair<TFile, string>> errlist = null)
		{
			string targetFileExpanded = TLocalDrives.ExpandPath(targetFile); 
			if ( !this.FileExists() )
			{
				if ( errlist != null ) errlist.Add(new KeyValuePair<TFile, string>(this, targetFile));
				TLocalDrives.FilesProcessed_Rise();
				return false;
			}
			// Source and target are compared case-insensitively, so copying a file onto itself
			// succeeds without touching the disk.
			if (SourcePathExpanded.ToLower() == targetFileExpanded.ToLower())
			{
				TLocalDrives.FilesProcessed_Rise();
				return true;
			}
			if ( PathIsTooLong(targetFileExpanded) )
			{
				if ( errlist != null ) errlist.Add(new KeyValuePair<TFile, string>(this, targetFile));
				TLocalDrives.FilesProcessed_Rise();
				return false;
			}
			string sourceDir;
			try
			{
				 // Despite the variable name, this is the folder of the target file, which is
				 // created below when it is missing.
				 sourceDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(targetFileExpanded);

			}
			catch (System.IO.PathTooLongException)
			{
				if ( errlist != null ) errlist.Add(new KeyValuePair<TFile, string>(this, targetFile));
				TLocalDrives.FilesProcessed_Rise();
				return false;
			}
			try
			{
				if ( !ZlpIOHelper.DirectoryExists(sourceDir) )
				{
					ZlpIOHelper.CreateDirectory(sourceDir);
				}

				// The target's attributes are reset before deletion, so a read-only target can
				// still be replaced.
				if ( overwrite && ZlpIOHelper.FileExists(targetFileExpanded) )
				{
					ZlpIOHelper.SetFileAttributes(targetFileExpanded, ZetaLongPaths.Native.FileAttributes.Normal);
					ZlpIOHelper.DeleteFile(targetFileExpanded);
				}

				ZlpIOHelper.CopyFile(SourcePathExpanded, targetFileExpanded, overwrite);
				TLocalDrives.FilesProcessed_Rise();
				return true;
			}
			catch ( Exception )
			{
				if ( errlist != null ) errlist.Add(new KeyValuePair<TFile, string>(this, targetFile));
				TLocalDrives.FilesProcessed_Rise();
				return false;
			}
		}

		/// <summary>
		/// Copies first and deletes the source only after a successful copy, and only when it
		/// differs from the target. SourcePath then points at the new location.
		/// </summary>
		public bool MoveTo(string targetFile, bool overwrite, ObservableCollection<KeyValuePair<TFile, string>> errlist = null, bool removesource = false)
		{
			string targetFileExpanded = TLocalDrives.ExpandPath(targetFile);

			if ( CopyTo(targetFile, overwrite, errlist) )
			{
				if (removesource && SourcePathExpanded.ToLower() != targetFileExpanded.ToLower()) ZlpIOHelper.DeleteFile(SourcePathExpanded);
				SourcePath = targetFile;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only files that the snapshot configuration matches as INI are typed Ini and parsed. Each
		/// comparison record becomes a TIniValue marked Added.
		/// </summary>
		public static void TryParseIniFile(TFile newFile)
		{
			if ( newFile.FullPath == null ) return;
			var fileInfo = new ZlpFileInfo(newFile.FullPath);
			if(SnapshotConfiguration.CheckFileRegExp("ini", fileInfo.Name, fileInfo.Extension))
			{
				newFile.Type = FileType.Ini;				
				var res = new List<XElement>();
				IniFileParser.CompareIniFiles(String.Empty, newFile.SourcePathExpanded, null, "iniFile", null, res);
				newFile.IniValues = new List<TIniValue>();
				bool valueAdded = false;
				foreach ( var record in res )
				{
					var iniValue = new TIniValue();
					iniValue.File = newFile;
					var sectAttrib = record.Attribute("section");
					// A record missing any of section, key, value or action is skipped. The action
					// is required, but its value is not copied.
					if ( sectAttrib == null ) continue;
					var keyAttrib = record.Attribute("key");
					if ( keyAttrib == null ) continue;
					var valAttrib = record.Attribute("value");
					if ( valAttrib == null ) continue;
					var actAttrib = record.Attribute("action");
					if ( actAttrib == null ) continue; 
					
					iniValue.Section = sectAttrib.Value;
					iniValue.Key = keyAttrib.Value;
					iniValue.Value = valAttrib.Value;
					iniValue.State = IniValueState.Added;
					valueAdded = true;
					newFile.IniValues.Add(iniValue);
				}
				// IniValues is replaced even when nothing was parsed, but Parsed is set to 1 only
				// when at least one value was added.
				if ( valueAdded ) newFile.Parsed = 1;
			}
		}

		private void SetVisibleForParent(string actionType)
		{
			TDirectory parent = this.ParentDirectory;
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

		/// <summary>
		/// Restores the back-links from each INI value and from the shortcut to this file, since
		/// XmlSerializer leaves them unset.
		/// </summary>
		public void PostDeserialized()
		{
			if ( IniValues != null )
			{
				foreach ( var ini in IniValues )
				{
					ini.File = this;
				}
				if (Shortcut != null)
				{
					Shortcut.LnkFile = this;
					Shortcut.PostDeserialized();
				}
			}
		}
	}
}
