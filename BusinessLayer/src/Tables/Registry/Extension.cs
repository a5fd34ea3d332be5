/*
 * Builds and maintains rows of the MSI Extension table. Parse loads existing rows from a parsed
 * package and marks them PersistAction Not. Fill is gated by the current profile and the applied
 * transform options. It first refreshes those loaded rows from matching registry records, then
 * derives new rows from HKCR keys that begin with a dot. A derived row takes its ProgId from the
 * unnamed value of the extension key and its MIME type from that key's "Content Type" value, and
 * each registry record read this way is flagged ToRemove. Each row is keyed by extension plus
 * component and writes itself through DataHelper.SetData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using Tordadex.MsiEditor;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Rows are keyed by ExtensionKey, which pairs the extension text with a component, so the same
    /// extension can hold one row per component.
    /// </summary>
    internal class Extension
		: TableBase<ExtensionKey, ExtensionRecord, ExtensionIdentifierFactory>, IFillable, IParseMsiStrategy
	{
	    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#region Overrides of TableBase<ExtensionKey,ExtensionRecord,ExtensionIdentifierFactory>

		public override string TableName
		{
			get { return "Extension"; }
		}

		#endregion

		#region Implementation of IFillable

		/// <summary>
		/// The update pass runs before the add pass, so rows loaded by Parse are refreshed before
		/// new ones are derived; with UpdateRegistry applied but not AddRegistry, only the refresh
		/// happens.
		/// </summary>
		public void Fill()
		{
			if (!ProfileConfiguration.CurrentProfile.IsFillExtension) return;

			if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry)) UpdateExtensions();

			if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
				return;

			var defReg = DB.Registry.GetDefaultRegistry();
			// Candidates are HKCR records with PersistAction Not that are not yet flagged
			// ToRemove, whose key starts with a dot, whose component's key path does not start
			// with defReg, and whose component name does not end in "_files" when compared in
			// lowercase.
			IEnumerable<RegistryRecord> extRecords = from record in DB.Registry.Values
			                                         where record.Root == RegistryRoots.HKCR &&
			                                               record.PersistAction == RecordAction.Not &&
			                                               !record.ToRemove && record.Key.ToString().StartsWith(".") &&
			                                               !DB.Component[record.Component_].KeyPath.ToString().StartsWith(
			                                               	defReg)
			                                               && !record.Component_.ToString().ToLower().EndsWith("_files")
			                                         select record;

			foreach (var record in extRecords)
			{
				// Example: key ".txt\ShellNew" gives "txt\ShellNew", which the next line cuts at
				// the first backslash to "txt"; key ".txt" stays "txt".
				string ext = record.Key.ToString().Substring(1);
				if (ext.Contains("\\")) ext = ext.Substring(0, ext.IndexOf("\\", StringComparison.Ordinal));

				// The component is chosen in this order: the record's own HKLM_component when set;
				// otherwise its Component_, unless that component's key path starts with
				// RegistryBase.DefaultRegistry; otherwise the one GetHklmComponent returns through
				// its ref argument, and no row is added when that call returns false.
				if (ReferenceEquals(record.HKLM_component, null))
				{
					if (!DB.Component[record.Component_].KeyPath.ToString().StartsWith(RegistryBase.DefaultRegistry))
					{
						AddRecord(ext, record.Component_);
					}
					else
					{
						Identifier component = null;
                        if (DB.Registry.GetHklmComponent(ref component)) //bug@265
						    AddRecord(ext, component);
					}
				}
				else
				{
					AddRecord(ext, record.HKLM_component);
				}
			}
		}

		#region Insert from Registry

		// Function to insert extension record from Registry
		// First find extension record
		// Second find progID for extension recod
		// Third find MIME and Content type
		public void AddRecord(string ext, Identifier component)
		{
			// An existing row for the same extension and component is left as it is. Any exception
			// is logged together with the extension and swallowed, so one failing extension does
			// not stop the rest of Fill.
			try
			{
                if (ContainsKey(new ExtensionKey(ext, component))) //bug@265
					return;
				string progId = string.Empty;
				string contentType = string.Empty;

				foreach (var registry in DB.Registry)
				{
					if (registry.Value.Root == RegistryRoots.HKCR)
					{
						// The key test requires a key with no backslash, so subkeys are skipped.
						// StartsWith also lets longer extensions through, for example ".txt2" when
						// ext is "txt", but both branches below then demand the exact key,
						// compared case-insensitively.
						string key = registry.Value.Key.ToString();
						// Only the extension key itself is searched, not its subkeys. StartsWith
						// also matches longer extensions such as ".txt2" for "txt", but the tests
						// below accept only the exact extension key.
						if (key.StartsWith("." + ext) && !key.Contains("\\"))
						{
							string name = registry.Value.Name.ToString();
							string value = registry.Value.Value.ToString();
							// finding progID
							if (String.Equals(key, "." + ext, StringComparison.OrdinalIgnoreCase) && String.IsNullOrEmpty(name)
								&& !String.IsNullOrEmpty(value))
							{
								// Once the ProgId is found, the scan continues only while no
								// content type has been seen, and it stops as soon as both are
								// known. The content-type branch likewise stops once a ProgId
								// exists.
								progId = value;
								DB.Registry[registry.Key].ToRemove = true;
								if (String.IsNullOrEmpty(contentType))
								    continue;
								break;
							}

							// finding ContentType/MIME
							if (String.Equals(key, "." + ext, StringComparison.OrdinalIgnoreCase)
								&& name.Equals("content type", StringComparison.InvariantCultureIgnoreCase))
							{
								contentType = value;
								DB.Registry[registry.Key].ToRemove = true;
								if (!String.IsNullOrEmpty(progId))
								    break;
							}
						}
					}
				}

                // FeatureIdentifier yields an Identifier built from an empty string when no
                // feature lists the component, and that is the value this test compares against
                // before the row is added.
                Identifier featureIdentifier = FeatureIdentifier(component);

                if (featureIdentifier != new Identifier(string.Empty, false))
				    AddRecord(ext, component, progId, contentType, featureIdentifier);
			}
			catch (Exception e)
			{
				Log.Error(string.Format("{0}\n{1}\n{2}\n*************************************************************************\n",
										e.Message, ext, e.StackTrace));
			}
		}

	    /// <summary>
	    /// Returns the Feature of the first FeatureComponent entry whose Component equals the given
	    /// one, in enumeration order, so a component listed under several features gets only the
	    /// first of them.
	    /// </summary>
	    public Identifier FeatureIdentifier(Identifier component)
	    {
	        var featureIdentifier = new Identifier(string.Empty, false);
	        foreach (var feature in DB.FeatureComponent)
	        {
	            if (feature.Value.Component == component)
	            {
	                featureIdentifier = feature.Value.Feature;
	                break;
	            }
	        }
	        return featureIdentifier;
	    }

	    #endregion
		#endregion

		#region Implementation of IMsiParseStrategy

		/// <summary>
		/// Each row of the package's extension table, when that table exists, becomes a record. A
		/// missing column aborts the whole parse with MsiColumnNotFoundException. Null ProgId, MIME
		/// and feature cells are replaced by empty strings, while a null extension is passed on and
		/// makes the ExtensionRecord constructor throw ArgumentNullException.
		/// </summary>
		public void Parse(MsiParser.MsiParsed msi)
		{
		    MsiTable table = msi.Msi.GetTable("extension");
		    if (table == null) return;
		    foreach (MsiRow row in table.Rows)
		    {
		        string ext;
		        string component;
		        string progId;
		        string mime;
		        string feature;
		        try
		        {
		            ext = row["Extension"] as string;
		            component = row["Component_"] as string;
		            progId = row["ProgId_"] as string;
		            mime = row["MIME_"] as string;
		            feature = row["Feature_"] as string;
		        }
		        catch (KeyNotFoundException e)
		        {
		            throw new MsiColumnNotFoundException(msi.Msi.FileName, "Extension", string.Empty,
		                                                 "Table Extension does not contains all necessary columns.", e);
		        }

		        ExtensionRecord record = AddRecord(ext, new Identifier(component, false), progId ?? string.Empty,
		                                           mime ?? string.Empty, new Identifier(feature ?? string.Empty, false));
                // UpdateExtensions and MIME.ExtensionFKCheck select rows by this value, so it
                // marks these rows as taken from the package.
                record.PersistAction = RecordAction.Not;
		    }
		}

		#endregion

		/// <summary>
		/// Stores the row under extension plus component, replacing any row already there. If
		/// another row already has the same ProgId ignoring case, that row's spelling is reused;
		/// for example, a new "txtfile" becomes "TxtFile" when a row with "TxtFile" exists.
		/// __Extension is built from the extension alone.
		/// </summary>
		private ExtensionRecord AddRecord(string ext, Identifier component, string progId,
			string mime, Identifier feature)
		{
            var key = new ExtensionKey(ext, component);
            ExtensionRecord record = Values.FirstOrDefault(record1 => record1.ProgId_.Equals(progId, StringComparison.InvariantCultureIgnoreCase));
            if (record != null)
            {
                progId = record.ProgId_;
            }
			var extension = new ExtensionRecord(new Identifier(ext, false), ext, component, progId, mime, feature);
			this[key] = extension;
			return extension;
		}

		#region Update

		/// <summary>
		/// For every row loaded by Parse, this takes each registry record whose key starts with "."
		/// plus the extension, ignoring case. That set includes subkeys and longer extensions,
		/// which the exact-key checks below reject. Every record accepted by one of those checks is
		/// flagged ToRemove.
		/// </summary>
		private void UpdateExtensions()
		{
			foreach (var extensionRecord in DB.Extension.Values.Where(item => item.PersistAction == RecordAction.Not))
			{
				string ext = extensionRecord.Extension;
			    IEnumerable<RegistryRecord> registryRecords = from item in DB.Registry.Values
			                                                  where
			                                                      item.Key.ToString().StartsWith("." + ext,
			                                                                                     StringComparison.
			                                                                                         InvariantCultureIgnoreCase)
			                                                  select item;
				foreach (RegistryRecord registryRecord in registryRecords)
				{
					if (UpdateExtensionRecord(extensionRecord, registryRecord))
					{
					    DB.Registry[registryRecord.Registry].ToRemove = true;
					}
				}
			}
		}

		private bool UpdateExtensionRecord(ExtensionRecord extensionRecord, RegistryRecord registryRecord)
		{
			// The || means a record accepted as the ProgId source is not also tried as a MIME
			// source. The two checks exclude each other anyway, since one needs an empty value
			// name and the other needs "Content Type".
			return UpdateExtensionProgId(extensionRecord, registryRecord) || UpdateExtensionMime(extensionRecord, registryRecord);
		}

		private bool UpdateExtensionProgId(ExtensionRecord extensionRecord, RegistryRecord registryRecord)
		{
			// Matches the exact extension key with an empty value name. It returns true even when
			// the value already equals ProgId_, so the record is still flagged ToRemove. The row
			// is marked Update only on a case-sensitive change: registry "TxtFile" against ProgId
			// "txtfile" counts as a change.
			if (registryRecord.Key.ToString().Equals("." + extensionRecord.Extension,StringComparison.InvariantCultureIgnoreCase) &&
				string.IsNullOrEmpty(registryRecord.Name.ToString()))
			{
				if (!registryRecord.Value.ToString().Equals(extensionRecord.ProgId_))
				{
					extensionRecord.PersistAction = RecordAction.Update;
					extensionRecord.ProgId_ = registryRecord.Value.ToString();
				}

				return true;
			}
			return false;
		}

		private bool UpdateExtensionMime(ExtensionRecord extensionRecord, RegistryRecord registryRecord)
		{
			// The same rule applies to the value named "Content Type", with the name matched
			// ignoring case: a match is always reported, and Update is set only when MIME_ differs
			// case-sensitively.
			if (registryRecord.Key.ToString().Equals("." + extensionRecord.Extension, StringComparison.InvariantCultureIgnoreCase) &&
				!string.IsNullOrEmpty(registryRecord.Name.ToString()) &&
				registryRecord.Name.ToString().Equals("Content Type", StringComparison.InvariantCultureIgnoreCase))
			{
				if (!registryRecord.Value.ToString().Equals(extensionRecord.MIME_))
				{
					extensionRecord.PersistAction = RecordAction.Update;
					extensionRecord.MIME_ = registryRecord.Value.ToString();
				}

				return true;
			}

			return false;
		}
		#endregion
	}

	/// <summary>
	/// One Extension table row. Extension and Component_ are the key fields written to the package,
	/// matching the ExtensionKey used in memory.
	/// </summary>
	internal class ExtensionRecord
		: RecordBase, IRecord
	{
		[NotNullable]
		public Identifier __Extension { get; set; }

		[NotNullable]
		public string Extension { get; set; }

		[NotNullable]
		public Identifier Component_ { get; set; }

		public string ProgId_ { get; set; }

		public string MIME_ { get; set; }

		[NotNullable]
		public Identifier Feature_ { get; set; }

		/// <summary>
		/// Rejects a null extension, component or feature. ProgId and MIME may be null, and
		/// __Extension is not checked.
		/// </summary>
		public ExtensionRecord(Identifier ___Extension, string _Extension, Identifier _Component_, string _ProgId, string _MIME_, Identifier _Feature_)
		{
			if (_Extension == null)
			{
				throw new ArgumentNullException("Extension");
			}            if (_Component_ == null)
			{
				throw new ArgumentNullException("Component_");
			}            if (_Feature_ == null)
			{
				throw new ArgumentNullException("Feature_");
			}
			__Extension = ___Extension;
			Extension = _Extension;
			Component_ = _Component_;
			ProgId_ = _ProgId;
			MIME_ = _MIME_;
			Feature_ = _Feature_;
		}

		/// <summary>
		/// Extension, ProgId and MIME are checked as one concatenated string; a null ProgId or MIME
		/// adds nothing to it, because C# concatenation treats null as empty.
		/// </summary>
		public override bool IsCorrectConvert(int codePage)
		{
			string ext = Extension;
			string prog = ProgId_;
			string mime = MIME_;
			string str = ext + prog + mime;

            var checkCodePage = Common.Utils.CodePageChecker.FitCodePage(str, codePage);
			if (checkCodePage)
			    return true;
		    return false;
		}

		/// <summary>
		/// Extension and Component_ are flagged as key fields. For a transform (Mst) package, the
		/// row's PersistAction is passed to SetData; other package types use the overload without
		/// it.
		/// </summary>
		public override MSILayer.MSIERROR WriteToMSIDB(System.IntPtr hDatabase)
		{
			DataHelper.SqlConstructor[] mapValue = new DataHelper.SqlConstructor[]
			{
                new DataHelper.SqlConstructor() {Field = "Extension", IsKey = true, Type = "Str", Value = Extension},
                new DataHelper.SqlConstructor() {Field = "Component_", IsKey = true, Type = "Str", Value = Component_.ToString()},
                new DataHelper.SqlConstructor() {Field = "ProgId_", IsKey = false, Type = "Str", Value = ProgId_},
                new DataHelper.SqlConstructor() {Field = "MIME_", IsKey = false, Type = "Str", Value = MIME_},
                new DataHelper.SqlConstructor() {Field = "Feature_", IsKey = false, Type = "Str", Value = Feature_.ToString()},
			};

			if (DB.PackageType == PackageType.Mst)
				return DataHelper.SetData(hDatabase, "Extension", mapValue, PersistAction);

            return DataHelper.SetData(hDatabase, "Extension", mapValue);
		}
	}
}
