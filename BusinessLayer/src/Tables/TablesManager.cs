/*
 * Builds an installer package from a capture XML by way of the static DB tables. Parse loads the
 * XML and picks the parse strategies, and for some package types it also parses a base MSI through
 * ParseMsi. Fill then derives the records that depend on other tables. Persist writes every table
 * into a copy of a base MSI, and PersistMst goes on to turn that copy into a transform of the
 * original. The steps share state through DB, GeneralConfiguration and the static worker, so they
 * must run in the order Parse, Fill, then Persist or PersistMst.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.Printers;
using BusinessLayer.MsiParser;
using BusinessLayer.MsmPool;
using MsmApply = BusinessLayer.MsmPool.MsmApply;
using BusinessLayer.Tables.Base;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using BusinessLayer.Tables.Core.Property;
using BusinessLayer.Tables.Core.Summary;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.FileSystem.IniFile;
using BusinessLayer.Tables.FileSystem.RemoveFile;
using BusinessLayer.Tables.FileSystem.Shortcut;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Tables.Registry.ParseStrategies;
using BusinessLayer.Tables.Registry.RemoveRegistry;
using BusinessLayer.Tables.Services;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using DataLayer;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;

namespace BusinessLayer.Tables
{
	/// <summary>
	///     The core class of the project which parses, fills and persists the tables of the database.
	/// </summary>
	public class TablesManager
	{
		#region Private Fields

		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Static, so it is shared by every instance; each entry point overwrites it with its own
		/// worker. When it is null, no cancellation checks happen.
		/// </summary>
		private static BackgroundWorker _backgroundWorker;

		#endregion Private Fields

		#region Public Fields

		public static string StrategyType = "Msi";

		#endregion Public Fields

		#region Private properties

		/// <summary>
		/// This default helper is built on a fresh strategy that has parsed nothing;
		/// ResolveStrategy replaces it with one built from the parsed diff document.
		/// </summary>
		private X64FlagHelper _x64Helper = new X64FlagHelper(new MsiGeneratorSourceMsiParseStrategy());

		#endregion Private properties

		#region Public Methods and Operators

		/// <summary>
		/// Points the DB tables at the strategy's parsers, defaulting to MsiApplicationStrategy
		/// when none is given. It disposes the non-null tables, then runs each non-null MSI parse
		/// strategy over one MsiParsed view of the file. A cancellation returns between tables,
		/// which leaves the later tables unparsed, and the caller gets no signal of this.
		/// </summary>
		public void ParseMsi(string originalMsiFile, IApplicationStrategy applicationStrategy, BackgroundWorker bw, string logFilePath = null)
		{
			_backgroundWorker = bw;

			if (applicationStrategy == null)
			{
				applicationStrategy = new MsiApplicationStrategy();
			}

			// Casting with 'as' leaves a DB slot null when the strategy object is not of that base
			// type; the null filters below then skip that table.
			DB.Directory = applicationStrategy.DirectoryParseStrategy as DirectoryBase;
			DB.Property = applicationStrategy.PropertyParseStrategy as PropertyBase;
			DB.Registry = applicationStrategy.RegistryParseStrategy as RegistryBase;
			DB.IniFile = applicationStrategy.IniFileParseStrategy as IniFileBase;
			DB.ServiceInstall = applicationStrategy.ServiceInstallParseStrategy as ServiceInstallBase;
			DB.Shortcut = applicationStrategy.ShortcutParseStrategy as ShortcutBase;
			// The Persist loop uses Dispose to drop a table's data from memory, so disposing here
			// clears what an earlier run left in these tables before they are parsed again.
			foreach (var table in DB.AllTables.Where(table => table != null))
				table.Dispose();

			// The vendor code page is stored globally before the MSI is opened for parsing, so
			// later code can read it.
			GeneralConfiguration.VendorMsiCodePage = MsiParsed.GetDataBaseCodePage(originalMsiFile);

			var machineConfiguration = TargetConfig.MachineConfig;
			MsiParsed msiParsed = null;
			Log.Info(Messages.GetText("PARSING_ORIGINAL_MSI"));
			msiParsed = new MsiParsed(originalMsiFile, machineConfiguration, logFilePath);

			Log.DebugFormat("--->>> before foreach (var table in DB.ParseMsiStrategies.Where(table => table != null)) ------->>>>>>");
			foreach (var table in DB.ParseMsiStrategies.Where(table => table != null))
			{
				Log.DebugFormat("------>>> before parsing msi table {0}------->>>>>>", table);
				table.Parse(msiParsed);
				Log.DebugFormat("------>>> after parsing msi table {0}------->>>>>>", table);
				if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
					return;
			}
		}

		/// <summary>
		/// Loads the capture XML, picks and installs the parse strategies, parses every strategy
		/// table from the document, and then writes the document back over the input file. For an
		/// Mst package the Directory, Property, Registry, IniFile, ServiceInstall and Shortcut
		/// tables already in DB are kept and not disposed. A deserialisation failure logs an error
		/// and returns before anything is parsed.
		/// </summary>
		public void Parse(string xmlFile, IApplicationStrategy applicationStrategy, BackgroundWorker bw)
		{
			_backgroundWorker = bw;
			SetPackageType();
			XDocument xDoc;
			var inputFileInfo = new ZlpFileInfo(xmlFile);
			using (var fileStream = new FileStream(inputFileInfo.CreateHandle(ZetaLongPaths.Native.CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read), FileAccess.Read))
			{
				// DTDs are ignored and no resolver is set, so loading the document never fetches
				// external entities or DTDs.
				var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
				using (var reader = XmlReader.Create(fileStream, readerSettings))
					xDoc = XDocument.Load(reader);
			}

			// A diff model already present in GeneralConfiguration is reused; the XML is
			// deserialised only when none exists.
			if (GeneralConfiguration.DiffFileModel == null)
			{
				var serializer = new TSerializer<DiffFile>();
				try
				{
					GeneralConfiguration.DiffFileModel = serializer.GetObjModel(xDoc.Root);
				}
				catch
				{
					Log.ErrorFormat(Messages.GetText("ERROR_DIFFFILE"), xmlFile);
					return;
				}
			}

			// When the attribute is absent, IsDiff64Bit keeps whatever value it already had. The
			// check is case-insensitive, so "X64" also counts as 64-bit.
			var xAttribute = xDoc.Root.Attribute("machineArch");
			if (xAttribute != null)
				GeneralConfiguration.IsDiff64Bit = xAttribute.Value.Equals("x64", StringComparison.OrdinalIgnoreCase);

			DB.SummaryInfo = GeneralConfiguration.DiffFileModel.Summary;

			if (applicationStrategy == null)
			{
				applicationStrategy = ResolveStrategy(xDoc);
			}
			ShortNamesHelper.ResetShortFileNamesCounter();

			if (DB.PackageType == PackageType.Mst)
			{
				// New file records continue numbering after the highest sequence among created
				// files; for created sequences 3 and 7, Counter becomes 8.
				if (DB.File.Any())
					FileSystem.File.Counter = DB.File.Values.Where(item => item.PersistAction == RecordAction.Create).Max(item => item.Sequence) + 1;
			}

			if (DB.PackageType != PackageType.Mst)
			{
				DB.Directory = applicationStrategy.DirectoryParseStrategy as DirectoryBase;
				DB.Property = applicationStrategy.PropertyParseStrategy as PropertyBase;
				DB.Registry = applicationStrategy.RegistryParseStrategy as RegistryBase;
				DB.IniFile = applicationStrategy.IniFileParseStrategy as IniFileBase;
				DB.ServiceInstall = applicationStrategy.ServiceInstallParseStrategy as ServiceInstallBase;
				DB.Shortcut = applicationStrategy.ShortcutParseStrategy as ShortcutBase;
			}
			// These three tables come from the strategy for every package type, including Mst.
			DB.RemoveRegistry = applicationStrategy.RemoveRegistryParseStrategy as RemoveRegistryBase;
			DB.RemoveFile = applicationStrategy.RemoveFileParseStrategy as RemoveFileBase;
			DB.Environment = applicationStrategy.EnvironmentParseStrategy as EnvironmentBase;

			if (DB.PackageType != PackageType.Mst)
			{
				foreach (var table in DB.AllTables.Where(table => table != null))
					table.Dispose();
			}

			if (DB.PackageType == PackageType.Sp)
			{
				// ParseMsi is called with a null strategy, so it installs a fresh
				// MsiApplicationStrategy's Directory, Property, Registry, IniFile, ServiceInstall
				// and Shortcut parsers over the ones assigned above and disposes the tables again.
				// RemoveRegistry, RemoveFile and Environment keep the caller's strategy.
				ParseMsi(ProfileConfiguration.CurrentProfile.BasicMSIPath, null, bw);
			}

			// A cancellation inside ParseMsi only returns from that method, so it is checked again
			// here before the XML tables are parsed.
			if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
				return;

			Log.DebugFormat("--->>> before  foreach (var table in DB.ParseStrategies.Where(table => table != null)) ------->>>>>>");
			foreach (var table in DB.ParseStrategies.Where(table => table != null))
			{
				try
				{
					Log.DebugFormat("------>>> before parsing table {0}------->>>>>>", table);
					// Each strategy parses the shared XDocument in the order of
					// DB.ParseStrategies; the same document is saved back below.
					table.Parse(xDoc);
					Log.DebugFormat("------>>> after parsing table {0}------->>>>>>", table);
					if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
						return;
				}
				catch (Exception exception)
				{
					throw exception;
				}
			}

			// The input file is deleted and recreated from the in-memory document, so the file on
			// disk ends up holding xDoc as it stands after every strategy has parsed it. A
			// cancelled run returns before this point and leaves the file untouched.
			ZlpIOHelper.DeleteFile(xmlFile);
			var outputFileInfo = new ZlpFileInfo(xmlFile);
			using (var fileStream = new FileStream(outputFileInfo.CreateHandle(ZetaLongPaths.Native.CreationDisposition.OpenAlways, ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read), FileAccess.Write))
				xDoc.Save(fileStream);
		}

		/// <summary>
		/// Runs Fill on every fillable table, then applies the cross-table steps in a fixed order.
		/// A cancellation after any fillable returns before those steps run. Properties from the
		/// caller are applied only when the Properties transform option is on.
		/// </summary>
		public void Fill(BackgroundWorker bw, Dictionary<string, string> properties = null)
		{
			_backgroundWorker = bw;

			foreach (var fillable in DB.Fillables)
			{
				Log.DebugFormat("------>>> before parsing table {0}------->>>>>>", fillable);
				fillable.Fill();
				if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
					return;
			}

			// These steps run only after every fillable has filled, and only when no cancellation
			// was seen.
			DB.ProgId.Check_ProgId();
			DB.MIME.ExtensionFKCheck();
			DB.ProgId.ClassId_Set();
			DB.Registry.FontTitlesRemove();
			//*IMPORTANT* processes active setup in-case there were marked as removal
			DB.Registry.RemoveMarkedRegistry();
			DB.Registry.AddActiveSetup();
			DB.Directory.AddTargetDir();
			// The execute sequence tables are filled after the registry, directory and ProgId
			// adjustments above.
			DB.InstallExecuteSequence.Fill();
			DB.AdvtExecuteSequence.Fill();

			// Printer renames change registry records, so this runs after the registry clean-up
			// steps.
			UpdatePrinters();

			if (properties != null && DB.IsOptionApplied(TransformUpdate.Properties))
			{
				SetPropertiesValues(properties);
			}

			//mst contains only those components that has registry, therefore we have to fill all components that has 256 attribute
			//because it will not appear in mst (diff) otherwise
			if (DB.PackageType == PackageType.Mst)
			{
				SetAttributeForComponentWithRegistryOnly();
			}

			// Resets file numbering for the next build; for Mst packages Parse set it to continue
			// after the existing files.
			FileSystem.File.Counter = 1;

			// Clears the MSI template reference once filling is done.
			SystemData.MsiTemplate = null;
		}

		//mst contains only those components that has registry, therefore we have to fill all components that has 256 attribute
		//because it will not appear in mst (diff) otherwise
		private void SetAttributeForComponentWithRegistryOnly()
		{
			// This applies only when the actual platform is exactly "Intel", compared
			// case-sensitively. It takes created components that carry Win64 and have no File,
			// Shortcut, IniFile, CreateFolder, RemoveFile or RemoveIniFile record, but do have at
			// least one Registry record, and clears their Win64 flag. Because every selected
			// component is known to carry the flag, the XOR always clears it. For example, a
			// component with only registry values loses Win64, while one that also installs a file
			// keeps it.
			if (GeneralConfiguration.ActualSummaryInfo != null && string.Equals(GeneralConfiguration.ActualSummaryInfo.Platform, "Intel"))
			{
				foreach (var component in DB.Component.Values
					.Where(el => el.PersistAction == RecordAction.Create && el.Attributes.HasFlag(ComponentAttributes.Win64))
					.Select(component => new
					{
						component,
						recordInFileTable = DB.File.Values.FirstOrDefault(el => el.Component_.Equals(component.Component))
					})
					.Where(a => a.recordInFileTable == null)
					.Select(a => new
					{
						a.component,
						recordInFileTable = a.recordInFileTable,
						recordInShortCutTable = DB.Shortcut.Values.FirstOrDefault(el => el.Component.Equals(a.component.Component))
					})
					.Where(a => a.recordInShortCutTable == null)
					.Select(a => new
					{
						a.component,
						a.recordInFileTable,
						recordInShortCutTable = a.recordInShortCutTable,
						recordInIniFileTable = DB.IniFile.Values.FirstOrDefault(el => el.Component.Equals(a.component.Component))
					})
					.Where(a => a.recordInIniFileTable == null)
					.Select(a => new
					{
						a.component,
						a.recordInFileTable,
						a.recordInShortCutTable,
						a.recordInIniFileTable,
						recordInCreateFolderTable = DB.CreateFolder.Values.FirstOrDefault(el => el.Component.Equals(a.component.Component))
					})
					.Where(a => a.recordInCreateFolderTable == null)
					.Select(a => new
					{
						a.component,
						a.recordInFileTable,
						a.recordInShortCutTable,
						a.recordInIniFileTable,
						a.recordInCreateFolderTable,
						recordInRemoveFileTable = DB.RemoveFile.Values.FirstOrDefault(el => el.Component.Equals(a.component.Component))
					})
					.Where(a => a.recordInRemoveFileTable == null)
					.Select(a => new
					{
						a.component,
						a.recordInFileTable,
						a.recordInShortCutTable,
						a.recordInIniFileTable,
						a.recordInCreateFolderTable,
						a.recordInRemoveFileTable,
						recordInRemoveIniFileTable = DB.RemoveIniFile.Values.FirstOrDefault(el => el.Component.Equals(a.component.Component))
					})
					.Where(a => a.recordInRemoveIniFileTable == null)
					.Select(a => new
					{
						a.component,
						a.recordInFileTable,
						a.recordInShortCutTable,
						a.recordInIniFileTable,
						a.recordInCreateFolderTable,
						a.recordInRemoveFileTable,
						a.recordInRemoveIniFileTable,
						recordInRegistryTable = DB.Registry.Values.FirstOrDefault(el => el.Component_.Equals(a.component.Component))
					})
					.Where(a => a.recordInRegistryTable != null)
					.Select(a => a.component))
					component.Attributes ^= ComponentAttributes.Win64;
			}
		}

		/// <summary>
		/// Persists the current tables into a temporary copy of the original MSI, with isTransform
		/// true so the summary info is left alone. It then generates a transform holding the
		/// differences between that copy and the original, adds transform summary info, and moves
		/// the result to outputMstFile. Each failure logs and returns without writing an output
		/// file.
		/// </summary>
		public void PersistMst(string originalMsiPath, string outputMstFile, BackgroundWorker bw)
		{
			const int ErrorNoData = 232;
			string temporaryMstPath = Path.GetTempFileName();
			string temporaryMsiPath = Path.GetTempFileName();

			Persist(temporaryMsiPath, bw, originalMsiPath, isTransform: true);

			IntPtr hMasterDb = IntPtr.Zero, hTransformDB = IntPtr.Zero;
			// Both databases are opened read-only through short path names; the original is the
			// reference that the differences are measured against.
			var err = MSIAPI.MsiOpenDatabase(FileSystemHelper.GetShortPathName(originalMsiPath), MSIDBOPEN.MSIDBOPEN_READONLY, out hMasterDb);
			if (err != MSIERROR.ERROR_SUCCESS)
			{
				Log.ErrorFormat(Messages.GetText("CAN_NOT_OPEN_FILE"), originalMsiPath);
				MSIAPI.MsiCloseHandle(hMasterDb);
				return;
			}

			err = MSIAPI.MsiOpenDatabase(FileSystemHelper.GetShortPathName(temporaryMsiPath), MSIDBOPEN.MSIDBOPEN_READONLY, out hTransformDB);
			if (err != MSIERROR.ERROR_SUCCESS)
			{
				Log.ErrorFormat(Messages.GetText("CAN_NOT_OPEN_FILE"), temporaryMsiPath);
				MSIAPI.MsiCloseHandle(hMasterDb);
				MSIAPI.MsiCloseHandle(hTransformDB);
				return;
			}

			err = MSIAPI.MsiDatabaseGenerateTransform(hTransformDB, hMasterDb, temporaryMstPath, 0, 0);

			// The code treats this return as "no data" (ErrorNoData): the built database matches
			// the original, so only a warning is logged and no transform is written.
			if ((int)err == ErrorNoData)
			{
				Log.Warn(Messages.GetText("ERR_MST_NO_DATA"));
				MSIAPI.MsiCloseHandle(hMasterDb);
				MSIAPI.MsiCloseHandle(hTransformDB);
				return;
			}
			if (err != MSIERROR.ERROR_SUCCESS)
			{
				Log.Error(Messages.GetText("ERR_CREATE_MST"));
				MSIAPI.MsiCloseHandle(hMasterDb);
				MSIAPI.MsiCloseHandle(hTransformDB);
				return;
			}

			err = MSIAPI.MsiCreateTransformSummaryInfo(hTransformDB, hMasterDb, temporaryMstPath, MsiTransformError.None, MsiTransformValidate.None);
			if (err != MSIERROR.ERROR_SUCCESS)
			{
				Log.Error(Messages.GetText("ERR_CREATE_MST_SUMM"));
				MSIAPI.MsiCloseHandle(hMasterDb);
				MSIAPI.MsiCloseHandle(hTransformDB);
				return;
			}

			//*IMPORTANT* release memory allocated to handleMSI, handleMST
			MSIAPI.MsiCloseHandle(hMasterDb);
			// The MSI handles keep both files open, so they are closed before the temporary MSI is
			// deleted and the transform is moved.
			MSIAPI.MsiCloseHandle(hTransformDB);
			//*IMPORTANT* Execute File operation AFTER msiclosehandles
			ZlpIOHelper.DeleteFile(temporaryMsiPath);
			ZlpIOHelper.MoveFile(temporaryMstPath, outputMstFile);
			Log.Info(Messages.GetText("CREATE_MST"));
		}

		/// <summary>
		/// Replaces outputMsiFile with a copy of the basic MSI, which is either the one passed in
		/// or the profile's. Unless building a transform, it then sets the code page and summary
		/// information. Each non-null table is then written through its own database handle and
		/// committed, then disposed. Any selected merge modules are applied last.
		/// </summary>
		public void Persist(string outputMsiFile, BackgroundWorker bw, string basicMsiFile = null, bool isTransform = false)
		{
			_backgroundWorker = bw;

			// If the target msi file already exists, then first delete it
			if (ZlpIOHelper.FileExists(outputMsiFile))
				ZlpIOHelper.DeleteFile(outputMsiFile);

			ZlpIOHelper.CopyFile(basicMsiFile ?? ProfileConfiguration.CurrentProfile.BasicMSIPath, outputMsiFile, true);
			Log.Info(Messages.GetText("MSI_FILLING"));
			if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
				return;
			SummaryInfo info;
			if (!isTransform)
			{
				if (MsiParsed.SetDataBaseCodePage(outputMsiFile, ProfileConfiguration.CurrentProfile.CodePage))
				{
					Log.Info(string.Format(Messages.GetText("MSICodePageChanged"), ProfileConfiguration.CurrentProfile.CodePage));
				}
				else
				{
					Log.Warn(string.Format(Messages.GetText("MSICodePageChangedFailed")));
				}

				// A null facade means the copied MSI could not be opened; the method stops before
				// any table is written.
				using (var facade = Facade.CreateFacade(outputMsiFile))
				{
					if (facade == null)
					{
						Log.ErrorFormat(Messages.GetText("FAILED_OPEN_MSI"), outputMsiFile);
						return;
					}
					if (facade.GetSummaryInfo(out info) != MSIERROR.ERROR_SUCCESS)
					{
						Log.Error(Messages.GetText("ERR_SET_SUMMARY"));
						return;
					}

					// ResolveStrategy gives _x64Helper the source packages of the capture. If Parse
					// received an explicit strategy, or only ParseMsi ran, it has none to ask.
					var is64X = _x64Helper.GetMsiX64Flag();
					if (DB.SummaryInfo != null)
					{
						info.Title = DB.SummaryInfo.Title;
						info.Author = DB.SummaryInfo.Author;
						info.Subject = DB.SummaryInfo.Subject;
						info.Comments = DB.SummaryInfo.Comments;
						info.Keywords = DB.SummaryInfo.Keywords;
						// Any platform other than "Autodetect" (case-insensitive) is copied as
						// given; "Autodetect" resolves to "x64" or "Intel" from the helper's flag.
						if (!DB.SummaryInfo.Platform.Equals("Autodetect", StringComparison.InvariantCultureIgnoreCase))
						{
							info.Platform = DB.SummaryInfo.Platform;
						}
						else
						{
							info.Platform = is64X ? "x64" : "Intel";
						}
						info.Languages = DB.SummaryInfo.Languages;
					}
					else
					{
						info.Title = "Installation Database";
						// Without captured summary info, the defaults come from the Manufacturer
						// and ProductName properties, so these entries must exist in DB.Property
						// at this point.
						info.Author = DB.Property["Manufacturer"].Value;
						info.Subject = DB.Property["ProductName"].Value;
						info.Comments = string.Format("installer; {0}", DB.Property["ProductName"].Value);

						if (is64X && DB.PackageType == PackageType.Wsi)
						{
							if (DB.WiseRelease.ContainsKey(new Identifier("Default", false)))
							{
								DB.WiseRelease["Default"].Attributes |= WiseReleaseAttributes.x64;
							}

							// For 64-bit Wise packages, the Default release is marked x64 when
							// present, and a Target64 media option record is added.
							DB.WiseMediaOptions.AddRecord("Target64", "1", 8);
						}
						info.Platform = is64X ? "x64" : "Intel";
						ProfileConfiguration.CurrentProfile.AddPredefinedSummaryInfoPropertiesFromProfile(info);
					}
					info.ShortFilenames = false;
					// Every build gets a new package code as an uppercase braced GUID, such as
					// "{0A1B2C3D-...}".
					info.PackageCode = System.Guid.NewGuid().ToString("B").ToUpperInvariant();
					info.CreatingApplication = "MSI Generator";
					info.LastSavedBy = Environment.GetEnvironmentVariable("USERNAME");
					// The package is marked compressed when the profile asks for an internal or an
					// external cab. An administrative image is marked only when the package is not
					// compressed.
					info.Compressed = ProfileConfiguration.CurrentProfile.IsCompress2InternalCab ||
									  ProfileConfiguration.CurrentProfile.IsCompress2ExternalCab;
					info.AdminImage = !info.Compressed && ProfileConfiguration.CurrentProfile.IsAdministrativeImage;
					// One timestamp is used for creation, last save and last print, so all three
					// match.
					var dt = DateTime.Now;
					info.CreateTime = dt;
					info.LastSaved = dt;
					info.LastPrinted = dt;

					if (facade.SetSummaryInfo(info) != MSIERROR.ERROR_SUCCESS)
					{
						Log.Error(Messages.GetText("ERR_SET_SUMMARY"));
					}
				}
			}
			if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
				return;
			// Just initializing lastFeatureKey
			var lastFeatureKey = DB.Feature == null ||
								 DB.Feature.Count == 0 ?
								 string.Empty :
								 DB.Feature.Last().Key.ToString();

			// Each table gets its own facade and commit. A table whose write does not return
			// success is neither committed nor disposed, and the loop moves on to the next table.
			foreach (var table in DB.AllTables.Where(table => table != null))
			{
				using (var writer = Facade.CreateFacade(outputMsiFile))
				{
					if (writer != null)
					{
						if (!ProfileConfiguration.CurrentProfile.ShowPersistingPercentage)
							Log.DebugFormat("{1} '{0}'", table, Messages.GetText("PERSISTING"));

						var setComponentToFeatureResult = table.WriteToMSIDB(writer.Handle);

						if (setComponentToFeatureResult == MSIERROR.ERROR_SUCCESS)
						{
							//IMPORTANT (!!!)prevent from double invocation
							MSIAPI.MsiDatabaseCommit(writer.Handle);

							//Removes big tables from memory
							table.Dispose();
						}
					}
					else
					{
						Log.ErrorFormat(Messages.GetText("FAILED_OPEN_MSI"), outputMsiFile);
					}
				}
				// Forcing a collection after each table frees the memory of the disposed table
				// before the next one is written. The logged working set is in whole kilobytes:
				// 123456789 bytes gives 120563, formatted as "120,563.0".
				GC.Collect();
				GC.WaitForPendingFinalizers();
				Log.DebugFormat(Messages.GetText("PERSIST_DONE"),
					table, Convert.ToInt64(Environment.WorkingSet / 1024).ToString("N1", CultureInfo.InvariantCulture));
				if (_backgroundWorker != null && _backgroundWorker.CancellationPending)
					return;
			}
			// Merge modules are attached to the last feature key, which was captured before the
			// loop because the Feature table may already be disposed by now. With no features, an
			// error is logged and no modules are applied.
			if (MsmApply.SelectedMsmItems.Msms.Count > 0)
			{
				if (string.IsNullOrEmpty(lastFeatureKey))
				{
					Log.Error(@"MSI_APPLY_MSM_ERROR");
				}
				else
				{
					Log.Info(Messages.GetText("MSI_APPLY_MSM"));
					if (!MsmApply.SelectedMsmItems.Apply(lastFeatureKey, outputMsiFile))
					{
						Log.Error(Messages.GetText("MSI_APPLY_MSM_ERROR"));
					}
				}
			}

			Log.Info(Messages.GetText("COMPLETED_OK"));
			// Reports that files were copied uncompressed when the media table says so.
			if (DB.Media.IsNotCompressedFile)
				Log.Warn(Messages.GetText("FILES_COPIED"));
		}

		/// <summary>
		/// For each included printer in the diff model, it rewrites captured registry values whose
		/// driver, port or print processor differ from the printer's new settings. Port keys under
		/// the Standard TCP/IP monitor are renamed to match. If any included printer exists, it
		/// adds a component that controls the Spooler service and links it to a feature.
		/// </summary>
		private void UpdatePrinters()
		{
			if (GeneralConfiguration.DiffFileModel == null ||
				GeneralConfiguration.DiffFileModel.PrintersAndPrinterDrivers == null ||
				GeneralConfiguration.DiffFileModel.PrintersAndPrinterDrivers.Printers == null)
				return;

			var containsPrinter = false;

			foreach (var printer in GeneralConfiguration.DiffFileModel.PrintersAndPrinterDrivers.Printers.Where(item => item.IsIncluded))
			{
				containsPrinter = true;
				string printerPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\" + printer.Name;
				string printerPathWow = @"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion\Print\Printers\" + printer.Name;
				string pronterPathSystem = @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printer.Name;
				// Matching is a case-insensitive substring test, so a printer named "HP" also
				// picks up keys under "Printers\HP2".
				var regPrinter = DB.Registry.Values.Where(item => item.Key.ToString().ToLower().Contains(printerPath.ToLower())).ToList();
				regPrinter.AddRange(DB.Registry.Values.Where(item => item.Key.ToString().ToLower().Contains(printerPathWow.ToLower())).ToList());
				regPrinter.AddRange(DB.Registry.Values.Where(item => item.Key.ToString().ToLower().Contains(pronterPathSystem.ToLower())).ToList());

				var oldDriverName = GetValueFromReg(regPrinter, "Printer Driver");
				var oldPortName = GetValueFromReg(regPrinter, "Port");
				var oldPrintProcessor = GetValueFromReg(regPrinter, "Print Processor");

				var printerPathPorts = new List<RegistryRecord>();
				if (oldPortName != null)
				{
					string printerPathPort = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + oldPortName;
					printerPathPorts = DB.Registry.Values.Where(item => item.Key.ToString().ToLower().Contains(printerPathPort.ToLower())).ToList();
				}

				// A change is recognised only when the old value was found in the registry and
				// differs ordinally from the new one; an empty captured value still counts as
				// different from a non-empty new one.
				bool isDifferenceInPrinterDriver = oldDriverName != null && string.CompareOrdinal(oldDriverName, printer.DriverName) != 0;
				bool isDifferenceInPrinterPort = oldPortName != null && string.CompareOrdinal(oldPortName, printer.PortName) != 0;
				bool isDifferenceInPrinterPrintProcessor = oldPrintProcessor != null && string.CompareOrdinal(oldPrintProcessor, printer.PrintProcessor) != 0;

				if (isDifferenceInPrinterDriver)
				{
					var updatableDriverRegistryRecords =
						regPrinter.Where(
						item =>
								item.Name.ToString() == "Printer Driver" ||
								item.Name.ToString() == "driverName"
						);

					foreach (var registryRecord in updatableDriverRegistryRecords)
						registryRecord.UpdatePartOfValue(oldDriverName, printer.DriverName);
				}

				if (isDifferenceInPrinterPort)
				{
					var updatablePortRegistryRecords = regPrinter
						.Where(item =>
								item.Name.ToString() == "Port" ||
								item.Name.ToString() == "portName");

					foreach (var registryRecord in updatablePortRegistryRecords)
						registryRecord.UpdatePartOfValue(oldPortName, printer.PortName);

					foreach (var item in printerPathPorts)
					{
						if (item.Name.Equals("HostName"))
							item.UpdatePartOfValue(oldPortName, printer.PortName);

						// The key rename is a case-sensitive replace of every occurrence of the
						// old port name, so "Ports\IP_10" becomes "Ports\IP_20" when the port
						// changes from IP_10 to IP_20.
						string newKey = item.Key.ToString().Replace(oldPortName, printer.PortName);
						item.Key = new RegPath(newKey);
					}
				}

				if (isDifferenceInPrinterPrintProcessor)
				{
					var updatablePrintProcessorRegistryRecords = regPrinter.
						Where(item => item.Name.ToString() == "Print Processor");

					foreach (var registryRecord in updatablePrintProcessorRegistryRecords)
						registryRecord.UpdatePartOfValue(oldPrintProcessor, printer.PrintProcessor);
				}
			}
			{
				// The spooler component is added whenever at least one printer is included, even
				// when no value changed. Mst packages use the profile's per-machine transform
				// feature instead of "Complete". If that feature is missing, nothing is added.
				if (containsPrinter)
				{
					string featureName = "Complete";
					if (DB.PackageType == PackageType.Mst)
					{
						featureName = ProfileConfiguration.CurrentProfile.TransformFeaturePerMachineName;
					}
					FeatureRecord feature;
					if (!DB.Feature.TryGetValue(new Identifier(featureName, false), out feature))
						return;
					Identifier newComponentForPrinter = DB.Component.AddRecord("PrintSpoolerRestart",
						Identifier.TARGETDIR, null, ComponentAttributes.ComponentLocalOnly, true);
					DB.ServiceControl.AddRecord("Spooler", new Formatted(string.Empty),
						51, 0,
						newComponentForPrinter);
					DB.FeatureComponent.AddRecord(feature.Feature, newComponentForPrinter);
				}
			}
		}

		/// <summary>
		/// Returns the value of the first record whose name matches keyName ordinally. A null name
		/// never matches a non-empty keyName, and a null value comes back as an empty string. The
		/// result is null only when no record matches, and the callers read null as "not captured".
		/// </summary>
		private string GetValueFromReg(List<RegistryRecord> reg, string keyName)
		{
			foreach (var item in reg)
			{
				string key = item.Name == null ? string.Empty : item.Name.ToString();
				if (string.CompareOrdinal(key, keyName) == 0)
				{
					string valueReg = item.Value == null ? string.Empty : item.Value.ToString();
					return valueReg;
				}
			}
			return null;
		}

		/// <summary>
		/// Each incoming property whose name and value both match an app setting ordinally is
		/// replaced by that setting's NewValue. VendorMSI settings also need their MSI name to
		/// match the vendor file name, case-insensitively. The loop reads the original dictionary
		/// and writes to a copy, so nothing changes while it is enumerated.
		/// </summary>
		private void SetPropertiesValues(Dictionary<string, string> properties)
		{
			Dictionary<string, string> updatedProperties = null;
			if (GeneralConfiguration.DiffFileModel != null
				&& GeneralConfiguration.DiffFileModel.AppSettings != null)
			{
				updatedProperties = new Dictionary<string, string>(properties);
				List<PropertyFound> appSettings = GeneralConfiguration.DiffFileModel.AppSettings.Properties;

				string vendorMsiName = null;
				// The vendor name is set only for Mst packages. Otherwise it stays null, the
				// Equals test fails, and VendorMSI settings never match.
				if (GeneralConfiguration.PackageType == PackageType.Mst)
				{
					vendorMsiName = ZlpPathHelper.GetFileNameFromFilePath(GeneralConfiguration.VendorMsiFileName);
				}

				foreach (var property in properties)
				{
					var propertyFound = appSettings.FirstOrDefault(
							el => el.Name.Equals(property.Key, StringComparison.Ordinal) &&
								  el.Value.Equals(property.Value, StringComparison.Ordinal) &&
								  (el.Type != PropertyFound.PropertyFoundType.VendorMSI ||
								  el.MSI.Equals(vendorMsiName, StringComparison.OrdinalIgnoreCase)));
					if (propertyFound != null)
					{
						updatedProperties[property.Key] = propertyFound.NewValue;
					}
				}

			}

			DB.Property.FillProperties(updatedProperties ?? properties);
		}

		private void SetPackageType()
		{
			DB.PackageType = GeneralConfiguration.PackageType;
		}

		/// <summary>
		/// Only a root element named "diffFile" with no namespace is accepted; any other root
		/// throws an ApplicationException. The registry is parsed into a source strategy that
		/// becomes the x64 helper Persist later asks. A fresh MsiApplicationStrategy is returned.
		/// </summary>
		private IApplicationStrategy ResolveStrategy(XDocument document)
		{
			if (document.Root != null)
			{
				XName rootName = document.Root.Name;
				if (rootName == "diffFile")
				{
					var msiGeneratorStrategy = new MsiGeneratorSourceMsiParseStrategy();
					msiGeneratorStrategy.ParseRegistry(document);
					_x64Helper = new X64FlagHelper(msiGeneratorStrategy);

					var arch = document.Root.Attribute("machineArch");
					// The source counts as x64 only when the value is exactly "x64", so "X64" sets
					// IsDiff64Bit in Parse but leaves IsSourceX64 false.
					DB.IsSourceX64 = arch != null && !string.IsNullOrEmpty(arch.Value) && string.CompareOrdinal(arch.Value, "x64") == 0;
					return new MsiApplicationStrategy();
				}
			}
			throw new ApplicationException(Messages.GetText("EXCEPTION_STRATEGY"));
		} 

		#endregion Public Methods and Operators
	}
}
