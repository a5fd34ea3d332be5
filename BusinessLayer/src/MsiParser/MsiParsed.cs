/*
 * Loads an MSI package and works out, without running it, where its directories, files, registry
 * values and INI entries would end up on a target machine. The constructor reads the package code,
 * loads the database into the editor model, and then calls Resolve. Resolve seeds the shared
 * FormattedResolveHelper with property values from an install log or from the Property table. It
 * then replays the InstallExecuteSequence in order so that property- and directory-setting custom
 * actions take effect before the standard actions that read them. Each Resolve* step fills one of
 * the public lists, and the Update* steps copy resolved values back into them. Two static helpers
 * read and write the database code page through the Windows Installer COM automation object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.MsiParser.Formatted;
using BusinessLayer.Utils;
using System.Runtime.InteropServices;
using Tordadex.MsiEditor;
using MSILayer;
using WindowsInstaller;
using ZetaLongPaths;
using Native = ZetaLongPaths.Native;
using MachineConfiguration = BusinessLayer.Utils.MachineConfiguration;

namespace BusinessLayer.MsiParser
{
	/// <summary>
	/// Class which loads MSI into editor and process it.
	/// </summary>
    public class MsiParsed : IMsiParsed
    {
		#region Constructor
		/// <summary>
		/// Building the object runs the whole resolution, so every public list is filled when the
		/// constructor returns. Parsing log properties first matters because their presence decides
		/// which resolution path Resolve takes.
		/// </summary>
		public MsiParsed(string filePath, MachineConfiguration.MachineConfiguration machineConfig, string logFilePath = null)
		{
			Dictionary<string, string> propsFromLog = null;
			if (!string.IsNullOrEmpty(logFilePath))
			{
				propsFromLog = MsiLogParser.GetMsiProperties(logFilePath);
			}

			// Formatter must exist before GetPackageCode, which stores the package code as a
			// property through it. The directory and INI lists start empty so later steps can add
			// to or replace them.
			Formatter = new FormattedResolveHelper(machineConfig, this);
			ParsedDirectories = new List<MsiDirectory>();
			ParsedIniFiles = new List<MsiIniFileItem>();

			GetPackageCode(filePath);

			Msi = new Msi();
			Msi.Load(filePath);

		    // TARGETDIR must have a target path, because directory resolution stops unless the
		    // configuration contains it. When no configuration is given, or the given one lacks
		    // TARGETDIR, it is mapped to C:\. In the second case the caller's own configuration
		    // object gains that entry.
		    var config = machineConfig;
		    if (config == null)
		    {
		        config = new MachineConfiguration.MachineConfiguration();
                config.CustomDirectories.Add(new MachineConfiguration.MachineDirectory("TARGETDIR", @"C:\"));
		    }
		    else
		    {
		        if (!machineConfig.IsCustomDir("TARGETDIR"))
		        {
                    config.CustomDirectories.Add(new MachineConfiguration.MachineDirectory("TARGETDIR", @"C:\"));
		        }
		    }
			// Runs only after Msi.Load, because every resolve step reads tables from Msi.
			Resolve(config, propsFromLog);
		}
		#endregion

		#region IMsiParsed

		/// <summary>
		/// Holds the property values that all resolve steps read and write. Its state at each
		/// moment decides what later Resolve calls return.
		/// </summary>
		public FormattedResolveHelper Formatter { get; private set; }

        public Guid PackageCode { get; private set; }

        public Msi Msi { get; private set; }
        
        /// <summary>
        /// Filled by ResolveDirectoriesViaFormattedResolve in parent-before-child order, starting
        /// with TARGETDIR. Files, type libraries and UpdateDirectories look entries up here by Id.
        /// </summary>
        public List<MsiDirectory> ParsedDirectories { get; private set; }

        /// <summary>
        /// Stays empty when the package has no IniFile table; otherwise ResolveIniFiles replaces
        /// it.
        /// </summary>
        public List<MsiIniFileItem> ParsedIniFiles { get; private set; }

        /// <summary>
        /// Rebuilt by ResolveFiles on each call. It holds only files whose component and directory
        /// could both be found.
        /// </summary>
        public List<IMsiFileItem> Files { get; private set; }
        
        /// <summary>
        /// Holds Registry table rows followed by keys derived from the AppId, Class, ProgId,
        /// TypeLib, Extension, MIME and Verb tables, in that order.
        /// </summary>
        public List<IMsiRegistryItem> RegKeys { get; private set; }

        /// <summary>
        /// Rebuilt from the Component table by ResolveComponents. ResolveFiles,
        /// ResolveRegistryTypeLib and ResolveRegistryVerb look components up here by Name.
        /// </summary>
        public List<MsiComponentItem> Components { get; private set; }   
        #endregion

        #region Statics

        #region CodepageHandling
        /// <summary>
        /// Returns the database code page, or -1 if the installer object cannot be created or any
        /// step throws. It exports the _ForceCodepage pseudo-table to a temporary file and takes
        /// the number from its last non-empty line.
        /// </summary>
        public static int GetDataBaseCodePage(string pathToMSI)
        {
            try
            {
                string tempFile = Path.GetTempFileName();
                string result = String.Empty;

                Type type = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                Installer installer = Activator.CreateInstance(type) as Installer;

                if (installer == null)
                    return -1;

                // Paths over 250 characters are replaced by their short form before being passed
                // to OpenDatabase.
                if (pathToMSI.Length > 250)
                {
                    pathToMSI = FileSystemHelper.GetShortPathName(pathToMSI);
                }

                Database database = installer.OpenDatabase(pathToMSI, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);
                // Export takes a folder and a file name separately, so the temp file path is
                // split. The export overwrites the empty file that GetTempFileName created.
                database.Export("_ForceCodepage", ZlpPathHelper.GetDirectoryPathNameFromFilePath(tempFile), ZlpPathHelper.GetFileNameFromFilePath(tempFile));

                string fullPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(tempFile) + "\\" + ZlpPathHelper.GetFileNameFromFilePath(tempFile);
                var fileHandle = ZlpIOHelper.CreateFileHandle(fullPath, Native.CreationDisposition.OpenExisting, Native.FileAccess.GenericRead, Native.FileShare.Read);
                using (var fs = new FileStream(fileHandle, FileAccess.Read))
                using (var file = new StreamReader(fs, Encoding.ASCII))
                {
                    // Each non-empty line overwrites result, so the value kept comes from the last
                    // non-empty line. For a line such as "1252\t_ForceCodepage", splitting on tab
                    // or space gives "1252".
                    while (file.Peek() != -1)
                    {
                        string line = file.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            string[] strings = line.Split('\t', ' ');
                            result = strings[0];
                        }
                    }
                }
                Marshal.ReleaseComObject(database);
                Marshal.ReleaseComObject(installer);

                // If no non-empty line was read, result is still empty, int.Parse throws, and the
                // catch returns -1.
                var retVal = int.Parse(result);

                if (ZlpIOHelper.FileExists(tempFile))
                {
                    ZlpIOHelper.DeleteFile(tempFile);
                }

                return retVal;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Forces the database code page by importing a _ForceCodepage IDT file into a transacted
        /// database and committing it. Returns true only when both import and commit succeed. The
        /// fixed temp file is removed in every case by the finally block.
        /// </summary>
        public static bool SetDataBaseCodePage(string pathToMSI, int codePage)
        {
            // A fixed name under the temp folder is used, so any file left there from an earlier
            // call is deleted before writing.
            string codePageTempFile = Path.GetTempPath() + "codepage.idt";
            try
            {
                Type type = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                Installer installer = Activator.CreateInstance(type) as Installer;

                if (installer == null)
                    return false;

                if (pathToMSI.Length > 250)
                {
                    pathToMSI = FileSystemHelper.GetShortPathName(pathToMSI);
                }

                // Transact mode is needed because the import is saved only by the Commit call
                // below.
                Database database = installer.OpenDatabase(pathToMSI, MsiOpenDatabaseMode.msiOpenDatabaseModeTransact);

                if (ZlpIOHelper.FileExists(codePageTempFile))
                {
                    ZlpIOHelper.DeleteFile(codePageTempFile);
                }

                var fileHandle = ZlpIOHelper.CreateFileHandle(codePageTempFile, Native.CreationDisposition.OpenAlways, Native.FileAccess.GenericAll,
                                           Native.FileShare.Read);
                using (var fs = new FileStream(fileHandle, FileAccess.Write))
                using (var file = new StreamWriter(fs, Encoding.ASCII))
                {
                    // The file has two empty lines followed by "<codepage>\t_ForceCodepage", the
                    // same layout GetDataBaseCodePage reads back from its last line. For example,
                    // 65001 is written as "65001\t_ForceCodepage".
                    file.WriteLine(string.Empty);
                    file.WriteLine(string.Empty);
                    file.Write(codePage + "\t_ForceCodepage");
                }
                try
                {
                    database.Import(ZlpPathHelper.GetDirectoryPathNameFromFilePath(codePageTempFile),
                                    ZlpPathHelper.GetFileNameFromFilePath(codePageTempFile));
                    // If Import or Commit fails, both COM objects are released and false is
                    // returned without saving changes.
                    database.Commit();
                }
                catch
                {
                    Marshal.ReleaseComObject(database);
                    Marshal.ReleaseComObject(installer);
                    return false;
                }

                Marshal.ReleaseComObject(database);
                Marshal.ReleaseComObject(installer);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (ZlpIOHelper.FileExists(codePageTempFile))
                {
                    ZlpIOHelper.DeleteFile(codePageTempFile);
                }
            }
        }
        #endregion
        #endregion

        #region Internal

        /// <summary>
		/// Resolves MSI properties. Permits to show files that will be installed on CostFinalize or InstallFiles.
		/// </summary>
		/// <remarks>
		/// All custom actions in MSI execute in context of the client, so everything that we can't resolve through string formatting won't be resolved.
		/// </remarks>
		/// <param name="machineConfig"></param>
		/// <param name="propsFromLog">Properties from log file. It used if MSI contain any conditions (in directory, properties etc)</param>
		private void Resolve(MachineConfiguration.MachineConfiguration machineConfig, Dictionary<string, string> propsFromLog = null)
        {
			// Log properties replace reading the Property table. A non-null but empty log
			// dictionary therefore seeds no properties at all, and it still leads into the
			// sequence replay below.
			if (propsFromLog != null)
			{
				foreach (var prop in propsFromLog)
				{
					Formatter.SetProp(prop.Key, prop.Value);
				}
			}
			else
			{
				ResolveProperties();
			}
            
			#region Custom actions resolving

			int tempSeq = 0;
			MsiTable installExecuteSequenceTable = Msi.GetTable("installexecutesequence");
			MsiTable customActionTable = Msi.GetTable("customaction");

			// If there is no InstallExecuteSequence table, or the log gave at least one property,
			// all steps run once in a fixed order. Directories, components and files come first so
			// the registry and INI steps can use them. This is the only path that always ends with
			// both UpdateDirectories and UpdateRegistry.
			if (installExecuteSequenceTable == null || (propsFromLog != null && propsFromLog.Any()))
			{
				ResolveDirectoriesViaFormattedResolve(machineConfig);
				ResolveComponents();
				ResolveFiles();
				ResolveRegistry();
				ResolveIniFiles();

				UpdateDirectories();
				UpdateRegistry();

				return;
			}

			// Keeps only rows whose Sequence parses as an integer of 0 or more, then sorts them
			// ascending and keeps the action names. tempSeq is read in the next select right after
			// TryParse sets it for the same row, because LINQ to Objects passes each row through
			// these steps one at a time before the orderby.
			IEnumerable<string> resultActions =
			(
					from row in installExecuteSequenceTable.Rows
					select new { row, isNum = int.TryParse(((object)row["Sequence"]).ToString(), out tempSeq) }
			into a
					where a.isNum
					select new { a, sequence = tempSeq }
			into a
					where a.sequence >= 0
					orderby a.sequence
					select new { a, actionName = ((object)a.a.row["Action"]).ToString() }
			into a
					select a.actionName).ToList<string>();

			// Maps sequenced actions to work items. Four standard actions become markers, and any
			// other name is looked up in the CustomAction table by Action. Names with no row
			// there, or a non-numeric Type, are dropped.
			var resultActionsList = new List<ResolvedCustomAction>();
			foreach (string action in resultActions)
			{
				if (action == "CostFinalize")
				{
					resultActionsList.Add(new ResolvedCustomAction { Name = "CostFinalize", Source = string.Empty, Target = string.Empty, Type = CustomActionType.CostFinalize });
					continue;
				}
				if (action == "InstallFiles")
				{
					resultActionsList.Add(new ResolvedCustomAction { Name = "InstallFiles", Source = string.Empty, Target = string.Empty, Type = CustomActionType.InstallFiles });
					continue;
				}
				if (action == "WriteIniValues")
				{
					resultActionsList.Add(new ResolvedCustomAction { Name = "WriteIniValues", Source = string.Empty, Target = string.Empty, Type = CustomActionType.WriteIniValues });
					continue;
				}
				if (action == "WriteRegistryValues")
				{
					resultActionsList.Add(new ResolvedCustomAction { Name = "WriteRegistryValues", Source = string.Empty, Target = string.Empty, Type = CustomActionType.WriteRegistryValues });
					continue;
				}

				// Without a CustomAction table only the four marker actions are kept.
				if (customActionTable == null)
				{
					continue;
				}

				MsiRow row = customActionTable.Rows.FirstOrDefault(msiRow => ((object)msiRow["Action"]).ToString() == action);
				if (row == null)
				{
					continue;
				}

				string itemType = ((object)row["Type"]).ToString();
				int type;

				if (!int.TryParse(itemType, out type))
				{
					continue;
				}

				// type 51 = 0x33  51 & 51 = 51
				if ((type & 51) == 51)
				{
					// Reached when Type contains every bit of 51. Both 51 and 307 (51 + 256)
					// match, since 307 & 51 = 51. Type 35 fails this test because 35 & 51 = 35,
					// and falls to the SetDirectory test below.
					resultActionsList.Add(new ResolvedCustomAction { Name = action, Source = ((object)row["Source"]).ToString(), Target = ((object)row["Target"]).ToString(), Type = CustomActionType.SetProperty });
					continue;
				}

				// type 35 = 0x23  35 & 51 = 35
				if ((type & 35) == 35)
				{
					// Reached when the type contains the bits of 35 but not all of 51; 35 and 291
					// (35 + 256) are examples. Types matching neither test are ignored.
					resultActionsList.Add(new ResolvedCustomAction { Name = action, Source = ((object)row["Source"]).ToString(), Target = ((object)row["Target"]).ToString(), Type = CustomActionType.SetDirectory });
				}
			}

			// These flags record which standard actions appeared in the sequence, so that the
			// steps they would have run can still run afterwards.
			var isHavingCostFinalize = false;
			var isHavingInstallFiles = false;
			var isHavingIniFileWrite = false;
			var isHavingRegistryWrite = false;

			// Actions run in sequence order against the shared Formatter. A SetProperty placed
			// before CostFinalize therefore changes directory paths, and one placed after it does
			// not.
			foreach (ResolvedCustomAction item in resultActionsList)
			{
				RunCustomAction(item, machineConfig);
				switch (item.Type)
				{
					case CustomActionType.CostFinalize:
						isHavingCostFinalize = true;
						break;
					case CustomActionType.InstallFiles:
						isHavingInstallFiles = true;
						break;
					case CustomActionType.WriteIniValues:
						isHavingIniFileWrite = true;
						break;
					case CustomActionType.WriteRegistryValues:
						isHavingRegistryWrite = true;
						break;
				}
			}
			#endregion

			// These fallbacks make sure the lists are filled even without the standard action.
			// Here UpdateRegistry is called only through a WriteRegistryValues entry, and
			// UpdateDirectories only through InstallFiles or the fallback below.
			if (!isHavingCostFinalize)
			{
				ResolveDirectoriesViaFormattedResolve(machineConfig);
				ResolveComponents();
				ResolveFiles();
			}
			if (!isHavingInstallFiles)
			{
				UpdateDirectories();
			}
			if (isHavingRegistryWrite == false)
			{
				ResolveRegistry();
			}
			if (isHavingIniFileWrite == false)
			{
				ResolveIniFiles();
			}
		}

		/// <summary>
		/// One sequenced step. For custom actions Source is the property to set and Target is the
		/// formatted value; for the standard-action markers both are empty.
		/// </summary>
		private struct ResolvedCustomAction
		{
			public string Name { get; set; }
			public string Source { get; set; }
			public string Target { get; set; }
			public CustomActionType Type { get; set; }
		}

		/// <summary>
		/// Applies a single work item to the Formatter state or runs the resolve steps that belong
		/// to a standard action.
		/// </summary>
		private void RunCustomAction(ResolvedCustomAction action, MachineConfiguration.MachineConfiguration machineConfig)
		{
			#region Custom Actions handling

			switch (action.Type)
			{
				// define the source property with the target directory
				case CustomActionType.SetDirectory:
					{
						// An empty resolved Target removes the property instead of setting it to
						// an empty string.
						string resolve = Formatter.Resolve(action.Target);
						if (string.IsNullOrEmpty(resolve))
						{
							Formatter.DeleteProp(action.Source);
							break;
						}
						// Leaves exactly one trailing backslash, so "C:\App" and "C:\App\\" both
						// become "C:\App\".
						Formatter.SetProp(action.Source, resolve.TrimEnd('\\') + @"\");
						break;
					}

				// define the source property with a value
				case CustomActionType.SetProperty:
					{
						// Same as SetDirectory except that the value is stored as resolved, with
						// no backslash added.
						string resolve = Formatter.Resolve(action.Target);
						if (string.IsNullOrEmpty(resolve))
						{
							Formatter.DeleteProp(action.Source);
							break;
						}

						Formatter.SetProp(action.Source, resolve);
						break;
					}

				case CustomActionType.CostFinalize:
					{
						// Directories, then components, then files, since files are placed by
						// looking up their component's directory.
						ResolveDirectoriesViaFormattedResolve(machineConfig);
						ResolveComponents();
						ResolveFiles();
						break;
					}

				case CustomActionType.InstallFiles:
					{
						// Copies the property values current at this point in the sequence into
						// the directories' resolved paths.
						UpdateDirectories();
						break;
					}

				case CustomActionType.WriteIniValues:
					{
						ResolveIniFiles();
						break;
					}

				case CustomActionType.WriteRegistryValues:
					{
						ResolveRegistry();
						UpdateRegistry();
						break;
					}
			}
			#endregion
		}

		/// <summary>
		/// 35 and 51 are the custom action type values matched in Resolve. 52 to 55 are values used
		/// only inside this class to mark the standard actions.
		/// </summary>
		private enum CustomActionType
		{
			SetDirectory = 35, // Target = directory name, Source macros
			SetProperty = 51, // Target = string value, Source macros

			CostFinalize = 52,
			InstallFiles = 53,

			WriteIniValues = 54,
			WriteRegistryValues = 55
		}

		/// <summary>
		/// Loads every Property table row into Formatter. Nothing is set if the table is missing.
		/// </summary>
		private void ResolveProperties()
		{
			MsiTable propertyTable = Msi.GetTable("property");
			if (propertyTable == null)
			{
				return;
			}

			foreach (MsiRow row in propertyTable.Rows)
			{
				Formatter.SetProp(((object)row["Property"]).ToString(), ((object)row["Value"]).ToString());
			}
		}

		/// <summary>
		/// Builds ParsedDirectories from the Directory table and stores each directory's path as a
		/// property named after its Id. TARGETDIR is handled first, and the remaining rows are
		/// placed once their parent has been placed.
		/// </summary>
		private void ResolveDirectoriesViaFormattedResolve(MachineConfiguration.MachineConfiguration machineConfig)
		{
			MsiTable directoryTable = Msi.GetTable("directory");
			if (directoryTable == null)
			{
				return;
			}

			// A linked list lets rows be removed during a pass while the walk continues from the
			// next node.
			var rows = new LinkedList<MsiRow>(directoryTable.Rows);
			if (rows.Count == 0)
			{
				return;
			}

			// Uses First, so a Directory table without a TARGETDIR row throws here instead of
			// reaching the null check.
			MsiRow targetRow = rows.First(row => ((object)row["Directory"]).ToString() == "TARGETDIR");
			if (targetRow == null)
			{
				return;
			}
			// Without a TARGETDIR entry in the configuration no directory is placed, and every
			// file is later skipped because no directory is found.
			if (!machineConfig.CustomDirectories.Any(directory => directory.DirId == "TARGETDIR"))
			{
				return;
			}

			// A ROOTDRIVE value from the log or Property table wins over the configured path. The
			// TARGETDIR entry's ResolvedPath is ROOTDRIVE without its trailing backslash.
			if (!Formatter.PropIsResolved("ROOTDRIVE"))
			{
				Formatter.SetProp("ROOTDRIVE", machineConfig.GetTargetPath("TARGETDIR"));
			}
			ParsedDirectories.Add(new MsiDirectory("TARGETDIR", null, machineConfig.GetTargetPath("TARGETDIR"), this, machineConfig) { ResolvedPath = Formatter.GetProp("ROOTDRIVE").TrimEnd('\\') });

			if (!Formatter.PropIsResolved("TARGETDIR"))
			{
				Formatter.SetProp("TARGETDIR", Formatter.GetProp("ROOTDRIVE"));
			}

			// TARGETDIR is removed so the passes below only handle its descendants.
			rows.Remove(targetRow);

			int count;

			// Each pass places every row whose parent is already in ParsedDirectories and removes
			// it. Passes repeat until no rows are left or a pass places none. For example, rows
			// listed as B (parent A) then A (parent TARGETDIR) take two passes: the first places A
			// and the second places B. Rows whose parent never appears stay unplaced.
			do
			{
				count = rows.Count;
				LinkedListNode<MsiRow> node = rows.First;
				while (node != null)
				{
					string directoryName = ((object)node.Value["Directory"]).ToString();
					string parentDirId = ((object)node.Value["Directory_Parent"]).ToString();

					// The parent lookup is by Id. If the parent is not placed yet, the row is left
					// for a later pass.
					MsiDirectory parentDir = ParsedDirectories.FirstOrDefault(dir => dir.Id == parentDirId);
					if (parentDir == null)
					{
						node = node.Next;
						continue;
					}
					var newDir = new MsiDirectory(directoryName, parentDir, ((object)node.Value["DefaultDir"]).ToString(), this, machineConfig);
					ParsedDirectories.Add(newDir);

					// static directories presented with csidls
					if (Formatter.PropIsResolved(directoryName))
					{
						// A directory whose property is already set, such as from the log,
						// Property table or a custom action, keeps that value. It is still added
						// to ParsedDirectories.
						LinkedListNode<MsiRow> next = node.Next;
						rows.Remove(node);
						node = next;
					}
					else
						if (newDir.IsStandardDir)
						{
							// A standard directory takes its TargetPath from the machine
							// configuration, with one trailing backslash.
							string propDir = newDir.TargetPath;
							if (!propDir.EndsWith(@"\"))
							{
								propDir += @"\";
							}
							Formatter.SetProp(directoryName, propDir);

							LinkedListNode<MsiRow> next = node.Next;

							rows.Remove(node);
							node = next;
						}
						// resolving child directories
						else
						{
							// Any other directory appends the long target name from DefaultDir to
							// its parent's property. With parent "C:\" and DefaultDir "App", the
							// property becomes "C:\App\". A target of "." reuses the parent path
							// unchanged.
							var targetName = new MsiDirectoryName(((object)node.Value["DefaultDir"]).ToString());
							string newPath = Formatter.GetProp(parentDirId);
							if (targetName != ".")
							{
								newPath = newPath + targetName.Target.Long + "\\";
							}

							Formatter.SetProp(directoryName, newPath);

							LinkedListNode<MsiRow> next = node.Next;
							rows.Remove(node);
							node = next;
						}
				}
			} while (rows.Count > 0 && rows.Count != count);
		}

		/// <summary>
		/// Sets each directory's ResolvedPath from the property with its Id, without the trailing
		/// backslash. It reads Formatter at call time, so SetDirectory actions that ran earlier in
		/// the sequence are reflected.
		/// </summary>
		private void UpdateDirectories()
		{
			foreach (MsiDirectory directory in ParsedDirectories)
			{
				directory.ResolvedPath = Formatter.GetProp(directory.Id).TrimEnd('\\');
			}
		}

		/// <summary>
		/// Resolves key, name and value only for entries that came from the Registry table. Entries
		/// derived from other tables keep their raw values. RegKeys must already be filled by
		/// ResolveRegistry.
		/// </summary>
		private void UpdateRegistry()
		{
			foreach (IMsiRegistryItem registryItem in RegKeys)
			{
				// NOT GLOBAL
				if (registryItem.Origin.Source != RegistrySourceType.RegistryTable)
				{
					continue;
				}

				registryItem.ResolvedKey = Formatter.Resolve(registryItem.Key);
				registryItem.ResolvedName = Formatter.Resolve(registryItem.Name);
				registryItem.ResolvedValue = Formatter.Resolve(registryItem.Value);
			}
		}

		/// <summary>
		/// Replaces ParsedIniFiles with one item per IniFile row. Section, key and value are
		/// resolved against the properties current at call time. A missing table leaves the
		/// previous list in place.
		/// </summary>
		private void ResolveIniFiles()
		{
			MsiTable iniFileTable = Msi.GetTable("inifile");
			if (iniFileTable == null)
			{
				return;
			}

			var iniFileItems = new List<MsiIniFileItem>();

			foreach (MsiRow row in iniFileTable.Rows)
			{
				string key = ((object)row["IniFile"]).ToString();
				string fileName = ((object)row["FileName"]).ToString();
				string dirProperty = ((object)row["DirProperty"]).ToString();
				string section = ((object)row["Section"]).ToString();
				string mykey = ((object)row["Key"]).ToString();
				string value = ((object)row["Value"]).ToString();
				string action = ((object)row["Action"]).ToString();
				int iAction;
				// A non-numeric Action leaves iAction at 0.
				int.TryParse(action, out iAction);
				string component = ((object)row["Component_"]).ToString();

				iniFileItems.Add(new MsiIniFileItem
				                 	{
                                        IniFile = key,
				                 		Action = iAction,
										Component = component, 
										DirProperty = dirProperty, 
										FileName = fileName,
				                 		Section = section, 
										Key = mykey, 
										Value = value,
				                 		ResolvedSection = Formatter.Resolve(section),
				                 		ResolvedKey = Formatter.Resolve(mykey),
				                 		ResolvedValue = Formatter.Resolve(value)
				                 	});
			}

			// The list is swapped in whole, so items from an earlier call are not kept.
			ParsedIniFiles = iniFileItems;
		}

		/// <summary>
		/// Rebuilds Components from every Component table row. A non-numeric Attributes value
		/// becomes 0.
		/// </summary>
		private void ResolveComponents()
		{
			Components = new List<MsiComponentItem>();
			MsiTable componentTable = Msi.GetTable("component");
			foreach (MsiRow componentRow in componentTable.Rows)
			{
				uint attr = 0;
				uint.TryParse(((object)componentRow["Attributes"]).ToString(), out attr);
				Components.Add(new MsiComponentItem(((object)componentRow["Component"]).ToString(), ((object)componentRow["ComponentId"]).ToString(), ((object)componentRow["Directory_"]).ToString(), attr, ((object)componentRow["KeyPath"]).ToString()));
			}
		}

		/// <summary>
		/// Turns File table rows into file items, each placed in the directory of its component.
		/// Components and ParsedDirectories must already be built, and Files is always replaced,
		/// even by an empty list.
		/// </summary>
		private void ResolveFiles()
		{
			var resolvedItems = new List<IMsiFileItem>();

			MsiTable fileTable = Msi.GetTable("file");
			if (fileTable == null)
			{
				Files = resolvedItems;
				return;
			}

			// A package with no File table yields an empty list. A file is skipped when its component is
			// unknown or its directory was never placed, and a file with an empty component looks
			// up a directory with an empty Id.
			foreach (MsiRow fileRow in fileTable.Rows)
			{
				string dir = string.Empty;
				string component = ((object)fileRow["Component_"]).ToString();

				if (!string.IsNullOrEmpty(component))
				{
					// it is null ALWAYS CHECK IT!!
					MsiComponentItem currComponent = Components.FirstOrDefault(item => item.Name == component);
					if (currComponent == null)
					{
						continue;
					}
					dir = currComponent.DirId;
				}

				MsiDirectory parsedDir = ParsedDirectories.FirstOrDefault(parseddir => parseddir.Id == dir);
				if (parsedDir == null)
				{
					continue;
				}

				string id = ((object)fileRow["File"]).ToString();
				string name = ((object)fileRow["FileName"]).ToString();
				uint size = 0;
				uint.TryParse(((object)fileRow["FileSize"]).ToString(), out size);
				// Size and attributes that fail to parse stay 0. The version text is converted
				// through MsiFileVersion's explicit conversion from string.
				var version = (MsiFileVersion)((object)fileRow["Version"]).ToString();
				string language = ((object)fileRow["Language"]).ToString();
				uint attr;
				uint.TryParse(((object)fileRow["Attributes"]).ToString(), out attr);

				resolvedItems.Add(new MsiFileItem(id, component, parsedDir, name, size, version, language, attr));
			}
			Files = resolvedItems;
		}

		/// <summary>
		/// Builds RegKeys from the Registry table, then appends keys derived from other tables. The
		/// TypeLib and Verb steps read Components and Files, so those must be filled by this point.
		/// </summary>
		private void ResolveRegistry()
		{
			var registryItems = new List<IMsiRegistryItem>();

			MsiTable registryTable = Msi.GetTable("registry");

			if (registryTable != null)
			{
				foreach (MsiRow row in registryTable.Rows)
				{
					string reg = ((object)row["Name"]).ToString();
					// A Name of "-" is not added to the list.
					if (reg == "-") // DELETE
					{
						continue;
					}
					// A Name of "+" or "*" is stored as an empty name.
					if (reg == "+" || reg == "*") // PURGE
					{
						reg = string.Empty;
					}
					string component = ((object)row["Component_"]).ToString();

					string regKeyId = ((object)row["Registry"]).ToString();
					var regRoot = RegistryRoots.Undefined;
					// Enum.TryParse accepts either a member name or a numeric string for the Root
					// column.
					Enum.TryParse(((object)row["Root"]).ToString(), out regRoot);

					string regKey = ((object)row["Key"]).ToString();
					string regKeyValue = ((object)row["Value"]).ToString();

					registryItems.Add(new MsiRegistryItem(regKeyId, regRoot, regKey, reg, regKeyValue, component));
				}
			}

			// The derived entries are appended in a fixed order: AppId, Class, ProgId, TypeLib,
			// Extension, MIME, Verb.
			ResolveRegistryAppId(registryItems);

			ResolveRegistryClass(registryItems);

			ResolveRegistryProgId(registryItems);

			ResolveRegistryTypeLib(registryItems);

			ResolveRegistryExtension(registryItems);

			ResolveRegistryMIME(registryItems);

			ResolveRegistryVerb(registryItems);

			RegKeys = registryItems;
		}

		/// <summary>
		/// Each MIME row with both ContentType and Extension adds HKCR\MIME\Database\Content
		/// Type\&lt;type&gt; entries. For "text/plain" with extension "txt", the Extension value is
		/// ".txt", and a CLSID value is added when one is given.
		/// </summary>
		private void ResolveRegistryMIME(List<IMsiRegistryItem> regs)
		{
			var mimeTable = Msi.GetTable("mime");
			var extensionTable = Msi.GetTable("extension");
			if (mimeTable == null)
			{
				return;
			}

			foreach (MsiRow row in mimeTable.Rows)
			{
				string contentType = ((object)row["ContentType"]).ToString();
				string extension = ((object)row["Extension_"]).ToString();
				string cls = ((object)row["CLSID"]).ToString();

				if (string.IsNullOrEmpty(contentType) || string.IsNullOrEmpty(extension))
				{
					continue;
				}

				string component = string.Empty;
				// The component is taken from the matching Extension table row and stays empty
				// when none is found.
				MsiRow extensionRow = extensionTable.Rows.FirstOrDefault(item => ((object)item["Extension"]).ToString().Equals(extension));
				if (extensionRow != null && !string.IsNullOrEmpty(((object)extensionRow["Component_"]).ToString()))
				{
					component = ((object)extensionRow["Component_"]).ToString();
				}

				var mimeOrigin = new MsiRegistryOrigin(RegistrySourceType.MIMETable, contentType);

				if (!string.IsNullOrEmpty(extension))
				{
					string mimeExt = @"MIME\Database\Content Type\" + contentType;
					regs.Add(new MsiRegistryItem(mimeOrigin, RegistryRoots.HKCR, mimeExt, @"Extension", "." + extension, component));
				}
				if (!string.IsNullOrEmpty(cls))
				{
					string mimeCLS = @"MIME\Database\Content Type\" + contentType;
					regs.Add(new MsiRegistryItem(mimeOrigin, RegistryRoots.HKCR, mimeCLS, "CLSID", cls, component));
				}
			}
		}

		/// <summary>
		/// Adds an empty HKCR\AppID\&lt;AppId&gt; key for each row with an AppId. These entries
		/// have no component and are marked with the ClassTable origin.
		/// </summary>
		private void ResolveRegistryAppId(List<IMsiRegistryItem> regs)
		{
			MsiTable appIdTable = Msi.GetTable("appid");
			if (appIdTable == null)
			{
				return;
			}

			foreach (MsiRow row in appIdTable.Rows)
			{
				string appID = ((object)row["AppId"]).ToString();
				string remoteServer = ((object)row["RemoteServerName"]).ToString();
				string localService = ((object)row["LocalService"]).ToString();
				string serviceParm = ((object)row["ServiceParameters"]).ToString();
				string dllSurrogate = ((object)row["DllSurrogate"]).ToString();
				string activateAtStorage = ((object)row["ActivateAtStorage"]).ToString();
				string runAsInteractiveUser = ((object)row["RunAsInteractiveUser"]).ToString();

				string component = string.Empty; // No component in this mode
				var appIdOrigin = new MsiRegistryOrigin(RegistrySourceType.ClassTable, appID);

				if (!string.IsNullOrEmpty(appID))
				{
					string appIdAppId = @"AppID\" + appID;
					regs.Add(new MsiRegistryItem(appIdOrigin, RegistryRoots.HKCR, appIdAppId, string.Empty, string.Empty, component));
				}
			}
		}

		/// <summary>
		/// Each Class row can add up to three HKCR entries: CLSID\&lt;clsid&gt;\ProgID defaulting
		/// to ProgId_Default, CLSID\&lt;clsid&gt; defaulting to Description, and
		/// CLSID\&lt;clsid&gt; with an AppId value. Each one is added only if its column is
		/// non-empty.
		/// </summary>
		private void ResolveRegistryClass(List<IMsiRegistryItem> regs)
		{
			MsiTable classTable = Msi.GetTable("class");
			if (classTable == null)
			{
				return;
			}

			foreach (MsiRow row in classTable.Rows)
			{
				string cls = ((object)row["CLSID"]).ToString();
				string context = ((object)row["Context"]).ToString();
				string component = ((object)row["Component_"]).ToString();
				string progIdDefault = ((object)row["ProgId_Default"]).ToString();
				string description = ((object)row["Description"]).ToString();
				string appId = ((object)row["AppId_"]).ToString();

				// Class, context and component are kept in the origin.
				var classOrigin = new MsiRegistryOrigin(RegistrySourceType.ClassTable, cls, context, component);

				if (!string.IsNullOrEmpty(progIdDefault))
				{
					string classProgId = @"CLSID\" + cls + @"\ProgID";
					regs.Add(new MsiRegistryItem(classOrigin, RegistryRoots.HKCR, classProgId, string.Empty, progIdDefault, component));
				}

				if (!string.IsNullOrEmpty(description))
				{
					string classClsid = @"CLSID\" + cls;
					regs.Add(new MsiRegistryItem(classOrigin, RegistryRoots.HKCR, classClsid, string.Empty, description, component));
				}

				if (!string.IsNullOrEmpty(appId))
				{
					string classClsid = @"CLSID\" + cls;
					regs.Add(new MsiRegistryItem(classOrigin, RegistryRoots.HKCR, classClsid, "AppId", appId, component));
				}
			}
		}

		/// <summary>
		/// Each ProgId row can add HKCR\&lt;progid&gt;\CLSID, the &lt;progid&gt; default
		/// description and &lt;progid&gt;\CurVer, taking values from Class_, Description and
		/// ProgId_Parent.
		/// </summary>
		private void ResolveRegistryProgId(List<IMsiRegistryItem> regs)
		{
			MsiTable progIdTable = Msi.GetTable("progid");
			if (progIdTable == null)
			{
				return;
			}

			MsiTable classTable = Msi.GetTable("class");

			foreach (MsiRow row in progIdTable.Rows)
			{
				string progId = ((object)row["ProgId"]).ToString();
				string parentProgId = ((object)row["ProgId_Parent"]).ToString();
				string clsId = ((object)row["Class_"]).ToString();
				string description = ((object)row["Description"]).ToString();
				string icon = ((object)row["Icon_"]).ToString();
				string iconIndex = ((object)row["IconIndex"]).ToString();

				// The component comes from the Class row whose CLSID matches Class_ ignoring case;
				// with no match it stays empty.
				string component = string.Empty;
				
				if (classTable != null)
				{
					// Find via class table
					MsiRow classTableRow = classTable.Rows.FirstOrDefault(row1 => ((object)row1["CLSID"]).ToString().ToUpper(CultureInfo.InvariantCulture) == clsId.ToUpper(CultureInfo.InvariantCulture));
					if (classTableRow != null)
					{
						component = ((object)classTableRow["Component_"]).ToString();
					}
				}

				var progIdOrigin = new MsiRegistryOrigin(RegistrySourceType.ProgIdTable, progId);

				if (!string.IsNullOrEmpty(clsId))
				{
					string progIdClsId = progId + @"\CLSID";
					regs.Add(new MsiRegistryItem(progIdOrigin, RegistryRoots.HKCR, progIdClsId, string.Empty, clsId, component));
				}																									
				if (!string.IsNullOrEmpty(description))
				{
					string progIdClsId = progId;
					regs.Add(new MsiRegistryItem(progIdOrigin, RegistryRoots.HKCR, progIdClsId, string.Empty, description, component));
				}
				if (!string.IsNullOrEmpty(parentProgId))
				{
					string progIdClsId = progId + @"\CurVer";
					regs.Add(new MsiRegistryItem(progIdOrigin, RegistryRoots.HKCR, progIdClsId, string.Empty, parentProgId, component));
				}
			}
		}

		/// <summary>
		/// Each TypeLib row adds HKCR\TypeLib\&lt;libid&gt; keys, with subkeys for the description,
		/// the win32 path and the HELPDIR path.
		/// </summary>
		private void ResolveRegistryTypeLib(List<IMsiRegistryItem> regs)
		{
			MsiTable typeLibTable = Msi.GetTable("typelib");
			if (typeLibTable == null)
			{
				return;
			}

			foreach (MsiRow row in typeLibTable.Rows)
			{
				string libId = ((object)row["LibID"]).ToString();
				string language = ((object)row["Language"]).ToString();
				string component = ((object)row["Component_"]).ToString();
				string version = ((object)row["Version"]).ToString();
				var libVer = 0u;
				uint.TryParse(version, out libVer);
				// The numeric Version holds the major part times 256 plus the minor part. For
				// example, 513 becomes "2.1", and a non-numeric value becomes "0.0".
				version = (((libVer / 256)).ToString(CultureInfo.InvariantCulture)) + "." + ((libVer%256).ToString(CultureInfo.InvariantCulture));
				string description = ((object)row["Description"]).ToString();
				string directory = ((object)row["Directory_"]).ToString();

				var origin = new MsiRegistryOrigin(RegistrySourceType.TypeLibTable, libId, language, component);

				if (string.IsNullOrEmpty(version))
				{
					break;
				}

				// This key is added for every row, with empty name and value.
				regs.Add(new MsiRegistryItem(origin, RegistryRoots.HKCR, "TypeLib\\" + libId, string.Empty, string.Empty, component));

				if (!string.IsNullOrEmpty(description))
				{
					string subkey = "TypeLib\\" + libId + "\\" + version;
					regs.Add(new MsiRegistryItem(origin, RegistryRoots.HKCR, subkey, string.Empty, description, component));
				}

				MsiComponentItem componentItem = Components.FirstOrDefault(item => item.Name == component);

				if (componentItem != null)
				{
					// The win32 value is the full path of the file named by the component's
					// KeyPath. If no file has that Id, the raw KeyPath text is used.
					IMsiFileItem file = Files.FirstOrDefault(item => item.FileId == componentItem.KeyPath);
					string keyPath = componentItem.KeyPath;

					if (file != null)
					{
						keyPath = file.MsiFullPath;
					}

					string subkey = @"TypeLib\" + libId + @"\" + version + @"\" + language + @"\win32";

					regs.Add(new MsiRegistryItem(origin, RegistryRoots.HKCR, subkey, string.Empty, keyPath, component));
				}

				if (!string.IsNullOrEmpty(directory))
				{
					string typeLibHelpDir = "TypeLib\\" + libId + "\\" + version + "\\HELPDIR";
					string typeLibDir = directory;

					// HELPDIR uses the placed directory's MsiPath, or the raw Directory_ Id when
					// that directory was not placed.
					MsiDirectory msiDirectory = ParsedDirectories.Find(dir => dir.Id.Equals(directory));
					if (msiDirectory != null)
					{
						typeLibDir = msiDirectory.MsiPath;
					}
					regs.Add(new MsiRegistryItem(origin, RegistryRoots.HKCR, typeLibHelpDir, string.Empty, typeLibDir, component));
				}
			}
		}

		/// <summary>
		/// Only extensions with a ProgId_ produce entries: .&lt;ext&gt; defaulting to the ProgId,
		/// plus empty .&lt;ext&gt;\&lt;progid&gt; and .&lt;ext&gt;\&lt;progid&gt;\ShellNew keys.
		/// </summary>
		private void ResolveRegistryExtension(List<IMsiRegistryItem> regs)
		{
			MsiTable extensionTable = Msi.GetTable("extension");
			if (extensionTable == null)
			{
				return;
			}

			foreach (MsiRow row in extensionTable.Rows)
			{
				string extension = ((object)row["Extension"]).ToString();
				string component = ((object)row["Component_"]).ToString();
				string progId = ((object)row["ProgId_"]).ToString();
				string mime = ((object)row["MIME_"]).ToString();

				var extensionOrigin = new MsiRegistryOrigin(RegistrySourceType.ClassTable, extension, component);

				if (!string.IsNullOrEmpty(progId))
				{
					string extensionclass1 = "." + extension;
					regs.Add(new MsiRegistryItem(extensionOrigin, RegistryRoots.HKCR, extensionclass1, string.Empty, progId, component));

					string extensionclass2 = "." + extension + "\\" + progId;
					regs.Add(new MsiRegistryItem(extensionOrigin, RegistryRoots.HKCR, extensionclass2, string.Empty, string.Empty, component));

					string extensionclass3 = "." + extension + "\\" + progId + "\\ShellNew";
					regs.Add(new MsiRegistryItem(extensionOrigin, RegistryRoots.HKCR, extensionclass3, string.Empty, string.Empty, component));
				}
			}
		}

		/// <summary>
		/// Builds shell verb command keys under the ProgId of the verb's extension. Both the Verb
		/// and Extension tables are required.
		/// </summary>
		private void ResolveRegistryVerb(List<IMsiRegistryItem> regs)
		{
			MsiTable verbTable = Msi.GetTable("verb");
			if (verbTable == null)
			{
				return;
			}

			MsiTable extensionTable = Msi.GetTable("extension");
			if (extensionTable == null)
			{
				return;
			}

			foreach (MsiRow row in verbTable.Rows)
			{
				string extension = ((object)row["Extension_"]).ToString();
				string verb = ((object)row["Verb"]).ToString();
				string sequence = ((object)row["Sequence"]).ToString();
				string command = ((object)row["Command"]).ToString();
				string argument = ((object)row["Argument"]).ToString();

				var verbOrigin = new MsiRegistryOrigin(RegistrySourceType.VerbTable, extension, verb);

				// Each further step needs a match: an Extension row, a known component, and a file
				// of that component. If any match is missing, the verb adds nothing.
				MsiRow extensionRow = extensionTable.Rows.FirstOrDefault(row1 => ((object)row1["Extension"]).ToString() == extension);
				if (extensionRow != null)
				{
					string progId = ((object)extensionRow["ProgId_"]).ToString();
					string component = ((object)extensionRow["Component_"]).ToString();
					MsiComponentItem compObj = Components.FirstOrDefault(item => item.Name == component);
					if (compObj != null)
					{
						// Files are matched on the component name they were built with, and the
						// first match is used.
						IMsiFileItem file = Files.FirstOrDefault(item => item.ComponentId == compObj.Name);
						if (file != null)
						{
							string filePath = file.MsiFullPath;

							string extensionclass = progId + @"\shell\" + verb + @"\command";
							// The path is quoted and the argument is appended after a space.
							// C:\App\a.exe with argument %1 gives "C:\App\a.exe" %1.
							string filexe2 = @"""" + filePath + @"""";
							if (!string.IsNullOrEmpty(argument))
							{
								filexe2 = filexe2 + " " + argument;
							}
							regs.Add(new MsiRegistryItem(verbOrigin, RegistryRoots.HKCR, extensionclass, string.Empty, filexe2, component));

							if (!string.IsNullOrEmpty(command))
							{
								extensionclass = progId + @"\shell\" + verb;

								regs.Add(new MsiRegistryItem(verbOrigin, RegistryRoots.HKCR, extensionclass, string.Empty, command, component));
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Opens the package read-only through the Windows Installer COM object and reads the value
		/// at database[0][9]. Only a value that parses as a GUID is stored, in PackageCode and as
		/// the PackageCode property in upper case inside braces.
		/// </summary>
		private void GetPackageCode(string msiPath)
		{
			var type = Type.GetTypeFromProgID("WindowsInstaller.Installer");
			Installer installer = Activator.CreateInstance(type) as Installer;
			if (installer == null)
				return;

			// Paths over 250 characters are swapped for their short form, as in the code page
			// helpers.
			if (msiPath.Length > 250)
			{
				msiPath = FileSystemHelper.GetShortPathName(msiPath);
			}

			Database database = installer.OpenDatabase(msiPath, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);
			Guid guid;
			// If the text is not a GUID, PackageCode keeps Guid.Empty and no property is set.
			if (Guid.TryParse(database[0][9].ToString(), out guid))
			{
				PackageCode = guid;
				Formatter.SetProp("PackageCode", "{" + guid.ToString().ToUpper() + "}");
			}
			Marshal.ReleaseComObject(installer);
		}
		#endregion
    }
}
