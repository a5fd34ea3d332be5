using System;
using System.Data.OleDb;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;
using Native = ZetaLongPaths.Native;
using BC = BusinessLayer.Common.Utils;
using SqlConstructor = DataLayer.DataHelper.SqlConstructor;
using FileAttributes = MSILayer.FileAttributes;
using Version = MSILayer.ColumnDataTypes.Version;

namespace BusinessLayer.Tables.FileSystem
{
	/// <summary>
	/// Represents File table.
	/// </summary>
	internal class FileRecord : RecordBase, IRecord
	{
		public FileRecord(Identifier fileId, Identifier componentId, string fileName, long size, string version,
		                  string language,
		                  short attribute, int sequence, string setupPath, RecordAction state, bool isX64 = false)
		{
			File = fileId;
			Component_ = componentId;
			// Deleted records get a Filename built with false as the second argument, so a name
			// from a delete row is treated differently from one being added or kept.
			FileName = new Filename(fileName, state != RecordAction.Delete);
			FileSize = size;
			Version = new Version(version);
			Language = language;
			// The raw short is cast straight to the flags enum, so any bits the caller passes,
			// known or not, are kept.
			Attributes = (FileAttributes) attribute;
			Sequence = sequence;
			IsExists = false;
			// Assigning PersistAction runs its setter, so an Add state recomputes the compressed
			// bits on the attributes set just above.
			PersistAction = state;
			SetPath = setupPath;
			IsX64 = isX64;

			// A setup path with no extension is never treated as binary, and the binary pattern
			// check is skipped.
			string extension = Path.GetExtension(setupPath);

			if (string.IsNullOrEmpty(extension))
				return;

			if (
				!SnapshotConfiguration.CheckFileRegExp("binary", FileSystemHelper.GetFileNameWithoutExtension(setupPath),
				                                       extension.ToLower()))
				return;

			IsBinary = true;
		}

		/// <summary>
		/// creates FileRecord with CP path
		/// </summary>
		/// <param name="file"></param>
		/// <param name="component"></param>
		/// <param name="directory"></param>
		/// <param name="path"></param>
		/// <param name="sequence"></param>
		/// <param name="cp"></param>
		public FileRecord(Identifier file, Identifier component, Identifier directory, string path, int sequence, string cp)
		{
			File = file;
			Component_ = component;
			Sequence = sequence;
			IsBinary = false;
			IsX64 = false;
			CpPath = cp;

            // When a cp path is given, size and existence are read from that copy; the setup path
            // is used only for the name and SetPath.
            ZlpFileInfo info = cp == null ? new ZlpFileInfo(path) : new ZlpFileInfo(cp);
            

		    string name = ZlpPathHelper.GetFileNameFromFilePath(path) ?? 
                    string.Empty;

		    string nameWithoutExtension = FileSystemHelper.GetFileNameWithoutExtension(path) ?? string.Empty;

			FileName = ShortNamesHelper.GetComplexFileName(name,directory);

			SetPath = path;

			IsExists = true;

			// A missing file leaves size, version, language and attributes at their defaults;
			// IsExists drops to false only when neither the info target nor cp exists.
			if (!info.Exists)
			{
				if (!ZetaLongPaths.ZlpIOHelper.FileExists(cp))
					IsExists = false;

				return;
			}

			FileSize = info.Length;

			// Same choice as the file info above: the copy when present, else the setup path, so
			// version, language, lock and machine type all come from one file.
			string actualPath = (cp) ?? path;

			Version = new Version(FileInfoWinAPI.GetFileVersion(actualPath));
			
			Language = FileInfoWinAPI.GetFileLanguageLCIDString(actualPath);

			Attributes = ConvertAttributes(info);

			// Transforms need the compressed bits adjusted against the target package's summary
			// info; for other package types the attributes stay as read from disk.
			if (GeneralConfiguration.PackageType == PackageType.Mst)
				UpdateCompressedAttributes();

			// Runs on every existing file, so each construction briefly tries an exclusive
			// read-write open.
			IsLocked = CheckIfFileIsBeingUsed(actualPath);
			string fileExt = ZlpPathHelper.GetExtension(actualPath).ToLower();

			if (!SnapshotConfiguration.CheckFileRegExp("binary", nameWithoutExtension, fileExt))
				return;

			IsBinary = true;

			// Machine type is read only for files matching the binary pattern; IA64 and AMD64 both
			// count as 64-bit.
			Win32Api.MachineType type = Win32Api.GetDllMachineType(actualPath);

			if (type == Win32Api.MachineType.IMAGE_FILE_MACHINE_IA64 ||
			    type == Win32Api.MachineType.IMAGE_FILE_MACHINE_AMD64)
				IsX64 = true;
		}

		#region [ Properties ]

		/// <summary>
		/// Primary key, used to identify a particular file.
		/// </summary>
		[NotNullable]
		public Identifier File { get; set; }

		/// <summary>
		/// Foreign key into the Component table.
		/// </summary>
		[NotNullable]
		public Identifier Component_ { get; set; }

		[NotNullable]
		public Filename FileName { get; set; }

		[NotNullable]
		public long FileSize { get; set; }

		public Version Version { get; set; }

		public string Language { get; set; }

		public FileAttributes Attributes { get; set; }

		[NotNullable]
		public int Sequence { get; set; }

		public string SetPath { get; set; }

		public string CpPath { get; set; }

		public bool IsExists { get; set; }

		public bool IsLocked { get; set; }

		public bool IsBinary { get; set; }

		public bool IsX64 { get; set; }

		public bool IsNotInCab { get; set; }

		#endregion

		private RecordAction persistAction;

		/// <summary>
		/// Represents the persist action in msi database for a given record .
		/// </summary>
		public override RecordAction PersistAction
		{
			get { return persistAction; }
			set
			{
				persistAction = value;

				// Only a change to Add refreshes the compression bits; other actions leave the
				// current Attributes as they are.
				if (persistAction == RecordAction.Create)
					UpdateCompressedAttributes();
			}
		}


		/// <summary>
		/// Checks if the given record can be converted into a byte array 
		/// with a given codepage encoding.
		/// </summary>
		/// <remarks>
		/// Keep in mind that this method works with the columns
		/// of type nullable Formatted and normal RegString.
		/// </remarks>
		/// <param name="codePage"></param>
		/// <returns>True, if convertion is possible, otherwise - false</returns>
		public override bool IsCorrectConvert(int codePage)
		{
			string fileName = FileName.ToString();
			string version = Version != null ? Version.ToString() : string.Empty;
			string language = Language ?? string.Empty;

			// The three strings are joined and checked as one string, since the whole row has to
			// fit the code page.
			string overallString = fileName + version + language;

			return CodePageChecker.FitCodePage(overallString, codePage);
		}

		/// <summary>
		/// Writes the <c>FileRecord</c> to the opened msi database.
		/// </summary>
		/// <param name="hDatabase">Handle to the opened msi database</param>
		/// <returns>A value of type: <c>MSILayer.MSIERROR</c>
		/// <remarks>The method will trigger a critcal error if column names
		/// do not match the database column names.For additional information see
		/// <c>Remarks</c> for <c>MSILayer.DBType</c></remarks>
		public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
		{
			var sqlConstructors = new[]
			                      	{
										new SqlConstructor
			                      			{
			                      				Field = "File",IsKey = true,Type = "Str",
			                      				Value = File.ToString()
			                      			},
			                      		new SqlConstructor
			                      			{
			                      				Field = "Component_",IsKey = false,Type = "Str", 
			                      				Value = Component_.ToString()
			                      			},
			                      		new SqlConstructor
			                      			{
			                      				Field = "FileName",IsKey = false,Type = "Str",
			                      				Value = FileName.ToString()
			                      			},
			                      		new SqlConstructor
			                      			{
			                      				Field = "FileSize",IsKey = false,Type = "Num",
			                      				Value = FileSize.ToString()
			                      			},
			                      		new SqlConstructor
			                      			{
			                      				Field = "Version",IsKey = false,Type = "Str",
			                      				Value = Version != null ? Version.ToString() : string.Empty
			                      			},
			                      		new SqlConstructor
			                      			{
			                      				Field = "Language",IsKey = false,Type = "Str",
			                      				Value = Language ?? string.Empty
			                      			},
			                      		new SqlConstructor
			                      			{
			                      				Field = "Attributes",IsKey = false,Type = "Num",
			                      				Value = ((int)Attributes).ToString()
			                      			},
			                      		new SqlConstructor
			                      			{
			                      				Field = "Sequence",IsKey = false,Type="Str",
			                      				Value = Sequence.ToString()
			                      			}
			                      	};

			// Transforms pass the persist action through so the row can be added, changed or
			// deleted; other package types write with the default.
			if (DB.PackageType == PackageType.Mst)
				return DataHelper.SetData(hDatabase, "File", sqlConstructors, PersistAction);

			return DataHelper.SetData(hDatabase, "File", sqlConstructors);
		}

		public override string ToString()
		{
			return string.Format("{0}, {1}", File, Component_);
		}

		#region [ Private Methods ]
        public bool CheckIfFileIsBeingUsed(string path)
        {
            try
            {
            
                // Share mode None makes the open fail while any other handle is open, which is how
                // a lock is found.
                var fileHandle = ZlpIOHelper.CreateFileHandle(path,
                                                         Native.CreationDisposition.OpenExisting, Native.FileAccess.GenericRead | Native.FileAccess.GenericWrite,
                                                            Native.FileShare.None);

                using (var fs = new FileStream(fileHandle, FileAccess.ReadWrite))
                {

                    fs.Flush();

                }
            }
            catch (IOException)
            {
               
                // Any failure, including a missing file or access denied, is reported as locked.
                return true;

            }
            catch (Exception)
            {
                return true;
            
            }
            return false;

        }



		private void UpdateCompressedAttributes()
		{
			// A file too large for a cab keeps its noncompressed bit.
			if ((ulong)FileSize > GeneralConfiguration.CabMaxSize &&
			    Attributes.HasFlag(FileAttributes.msidbFileAttributesNoncompressed))
				return;

			var attr = Attributes;

			// Both compression override bits are cleared first so at most one is set afterwards,
			// whatever the earlier state.
			if (attr.HasFlag(FileAttributes.msidbFileAttributesCompressed))
				attr ^= FileAttributes.msidbFileAttributesCompressed;

			if (attr.HasFlag(FileAttributes.msidbFileAttributesNoncompressed))
				attr ^= FileAttributes.msidbFileAttributesNoncompressed;

			// True when either cab profile option is on, internal or external.
			bool inExternalCab = ProfileConfiguration.CurrentProfile.IsCompress2InternalCab ||
			                     ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab;

			// Critical deletes and non-transform packages end up with both override bits cleared.
			if (GeneralConfiguration.PackageType == PackageType.Mst &&
				PersistAction != RecordAction.CriticalDelete &&
			    GeneralConfiguration.ActualSummaryInfo != null)
			{
				// Only a mismatch between package compression and the profile gets an override
				// bit: a compressed package without cab output marks the file noncompressed, and
				// the reverse marks it compressed.
				if (GeneralConfiguration.ActualSummaryInfo.Compressed && !inExternalCab)
				{
					attr |= FileAttributes.msidbFileAttributesNoncompressed;
				}
				else if (!GeneralConfiguration.ActualSummaryInfo.Compressed && inExternalCab)
				{
					attr |= FileAttributes.msidbFileAttributesCompressed;
				}
			}

			Attributes = attr;

		}

		/// <summary>
		/// Attributes are stored in FILE table as a bit representation of the folowing enum :
		/// 
		/// *************************************
		/// *************************************
		/// 
		/// typedef enum MSIFILEATTRIBUTES
		/// {
		/// msidbFileAttributesReadOnly     = 0x1,
		/// msidbFileAttributesHidden       = 0x2,
		/// msidbFileAttributesSystem       = 0x4,
		/// msidbFileAttributesVital        = 0x200,       // file is required for the product to run after install
		/// msidbFileAttributesChecksum     = 0x400,       // file has checksum
		/// msidbFileAttributesPatchAdded   = 0x1000,      // file is a patch added file
		/// msidbFileAttributesNoncompressed = 0x2000,     // file is not compressed (overrides package bits)
		/// msidbFileAttributesCompressed    = 0x4000,     // file is compressed (overrides package bits)
		/// msidbFileAttributesTrueType      = 0x8000      // file is a TrueType font
		/// } MSIFILEATTRIBUTES;
		/// 
		/// *************************************
		/// *************************************
		/// 
		/// This method takes the read-only, hidden and system attributes of the file
		/// and converts them to their bit representation, returned as an <c>FileAttributes</c> object.
		/// A file larger than the maximum cab size gets only the attribute msidbFileAttributesNoncompressed = 0x2000.
		/// </summary>
		/// <param name="info">File atrribute</param>
		/// <returns></returns>
		private FileAttributes ConvertAttributes(ZlpFileInfo info)
		{
			var attributes = info.Attributes;

			var msiAttributes = new FileAttributes();

			// An oversized file skips the read-only, hidden and system mapping, so those bits are
			// lost for it.
			if ((ulong)info.Length > GeneralConfiguration.CabMaxSize)
			{
				msiAttributes = FileAttributes.msidbFileAttributesNoncompressed;

				return msiAttributes;
			}

			msiAttributes |= (attributes & Native.FileAttributes.ReadOnly) != 0
			                 	? FileAttributes.msidbFileAttributesReadOnly
			                 	: FileAttributes.Empty;

			msiAttributes |= (attributes & Native.FileAttributes.Hidden) != 0
			                 	? FileAttributes.msidbFileAttributesHidden
			                 	: FileAttributes.Empty;

			msiAttributes |= (attributes & Native.FileAttributes.System) != 0
			                 	? FileAttributes.msidbFileAttributesSystem
			                 	: FileAttributes.Empty;

			return msiAttributes;
		}
		#endregion
	}
}
