/*
 * Builds the MSI MIME table, keyed by content type. Parse loads existing rows. Fill takes HKCR
 * records under MIME\Database\Content Type whose value name is "Extension" and keeps only those
 * whose extension already has a key in the Extension table, so that table must be filled first.
 * For each kept record it adds or updates a MIME row, with the CLSID read from the same
 * content-type key, and flags the registry records it read ToRemove. ExtensionFKCheck reconciles
 * the two tables by copying a content type onto Extension rows that lack one, or by creating MIME
 * rows for Extension MIME types that have none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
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
    /// Rows are stored under an Identifier built from the content type.
    /// </summary>
    internal class MIME
		: IdentifierTable<MIMERecord>, IFillable, IParseMsiStrategy
	{
	    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#region Overrides of TableBase<string,MIMERecord,IdentifierFactory>

		public override string TableName
		{
			get { return "MIME"; }
		}

        #endregion

        #region Implementation of IFillable

        public void Fill()
        {
            if (!ProfileConfiguration.CurrentProfile.IsFillMIME) return;

            // Keys are lowercased before the prefix test, and the value name is compared ignoring
            // case, so "Extension" and "EXTENSION" both qualify.
            IEnumerable<RegistryRecord> mimeRecords = from record in DB.Registry.Values
                where
                    record.Root == RegistryRoots.HKCR &&
                    record.Key.ToString().ToLower().StartsWith(@"mime\database\content type\") &&
                    record.Name.ToString().ToLower().Equals("extension",StringComparison.InvariantCultureIgnoreCase)
                select record;

			string key, name;
			foreach (var record in mimeRecords)
			{
				key = record.Key.ToString();
				name = record.Name.ToString();

				//fix bug@204
				if (String.IsNullOrEmpty(name) || name.Length <= 1 || record.Value == null) continue;
				
				// A leading dot is dropped, so ".txt" and "txt" both become "txt". The result is
				// then matched against Extension keys ignoring case and replaced by that key's
				// spelling, so "TXT" becomes "txt" if the Extension row stores it that way.
				string extension = record.Value.ToString().TrimStart('.');
                if (string.IsNullOrEmpty(extension)) continue; //fix bug@204

			    ExtensionKey extKey =
			        DB.Extension.Keys.FirstOrDefault(
			            key1 => key1.Extension.Equals(extension, StringComparison.InvariantCultureIgnoreCase));
                if (extKey == null) continue;

			    extension = extKey.Extension;

				// Example: key "MIME\Database\Content Type\text/plain\Sub" is lowercased and loses
				// its prefix, giving "text/plain\sub", which is cut at the backslash to
				// "text/plain". The MIME type is therefore always lowercase.
				string mime = key.ToLower().Replace(@"mime\database\content type\", string.Empty);
				if (mime.Contains("\\")) mime = mime.Substring(0, mime.IndexOf("\\", StringComparison.Ordinal));

				if (string.IsNullOrEmpty(mime)) continue;
				// AddRecord returns true unless it logged an exception, even when neither
				// transform option allowed any change, so the Extension record is usually flagged
				// ToRemove.
				if (AddRecord(mime, extension))
				    record.ToRemove = true;
			}
		}

	    /// <summary>
	    /// The CLSID comes from the "clsid" value under the same content-type key, uppercased. An
	    /// existing row is overwritten and marked Update only under UpdateRegistry, and a missing
	    /// row is created only under AddRegistry. The CLSID record is flagged ToRemove whenever the
	    /// extension is non-empty, whichever branch ran.
	    /// </summary>
	    public bool AddRecord(string mime, string extension)
        {
            try
            {
                string clsid = string.Empty;
                RegistryRecord extRecord =
                    DB.Registry.Values.FirstOrDefault(record =>
                                                 record.Root == RegistryRoots.HKCR &&
                                                 record.Key.ToString().ToLower().Equals(@"mime\database\content type\" + mime.ToLower()) &&
                                                 record.Name.ToString().ToLower().Equals("clsid"));
                if (extRecord != null)
                {
                    if (extRecord.Value != null) clsid = extRecord.Value.ToString().ToUpper();
                }

                if (!String.IsNullOrEmpty(extension))
                {
                    var key = new Identifier(mime, true);
                    if (ContainsKey(key) && DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                    {
                        this[key].Extension_ = extension;
                        this[key].CLSID = clsid;
                        this[key].PersistAction = RecordAction.Update;
                    } 
                    else if (!ContainsKey(key) && DB.IsOptionApplied(TransformUpdate.AddRegistry))
                    {
                        AddRecord(mime, extension, clsid);
                    }
                    if (extRecord != null) extRecord.ToRemove = true;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(string.Format("{0}\n{1}\n{2}\n*************************************************************************\n", 
                    e.Message, mime, e.StackTrace));
                return false;
            }

        }
        #endregion

        #region Extension foreign key check
        
        /// <summary>
        /// Visits Extension rows not loaded from the package, meaning any PersistAction other than
        /// Not. A row with a MIME type looks for MIME rows whose ContentType equals it exactly. A
        /// row without one takes the content type of the first MIME row whose Extension_ equals its
        /// extension.
        /// </summary>
        public void ExtensionFKCheck()
        {
			string mimeSting = string.Empty;
		    string extension = string.Empty;

			foreach (var extRecord in DB.Extension.Values.Where(item => item.PersistAction != RecordAction.Not))
			{
			    mimeSting = extRecord.MIME_.Trim();
                extension = extRecord.Extension;
				var indMime = new Identifier(mimeSting,false);
				bool contains = false;
				if (!string.IsNullOrEmpty(mimeSting))
				{
				    IEnumerable<MIMERecord> mimes = from record in Values
				                                    where record.ContentType.CompareTo(mimeSting) == 0
				                                    select record;
				    // Any match sets contains, which stops a new MIME row being created further
				    // down.
				    foreach (MIMERecord record in mimes)
				    {
						contains = true;
						string existingExtension = record.ContentType;
						if (existingExtension.CompareTo(mimeSting) == 0)
						{
							break;
						}
						if (string.IsNullOrEmpty(existingExtension))
						{
							this[indMime].ContentType = mimeSting;
							break;
						}
					    var indExt = new Identifier(existingExtension,false);
					    string existingMime = (from item in DB.Extension.Values where item.__Extension == indExt select item).First().MIME_;
						var indExistMIME = new Identifier(existingMime, false);
						if (existingMime.CompareTo(mimeSting) == 0 || !ContainsKey(indExistMIME))
						{
							break;
						}
						this[indMime].ContentType = mimeSting;
				        break;
				    }
				}
                else
                {
                    IEnumerable<MIMERecord> extRecords = from record in Values
                                                   where record.Extension_.CompareTo(extension) == 0
                                                   select record;
                    // Only the first MIME row with this extension is consulted, and an empty
                    // content type leaves the Extension row unchanged.
                    foreach(MIMERecord record in extRecords)
                    {
                        string ext = record.ContentType;
						if (string.IsNullOrEmpty(ext))
						{
							break;
						}
                        // The write goes to the first Extension row whose __Extension equals this
                        // row's, found through a fresh lookup in DB.Extension.
                        DB.Extension.Values.First(item => item.__Extension == extRecord.__Extension).MIME_ = ext;
						break;
                    }
					
                }

				// Example: an Extension row "foo" with MIME "application/x-foo" and no MIME row of
				// that type yields a new row with ContentType "application/x-foo", Extension_
				// "foo" and an empty CLSID. Rows without a MIME type never get here, since
				// mimeSting is then empty.
				if (!contains && !(string.IsNullOrEmpty(mimeSting) || string.IsNullOrEmpty(extension)))
				{
					var record = new MIMERecord(indMime,mimeSting, extension, string.Empty);
					this[indMime] = record;
				}
			}
        }
        #endregion

        #region Implementation of IMsiParseStrategy

        /// <summary>
        /// Each row of the package's mime table, when it exists, becomes a record marked Not,
        /// replacing any row with the same content type. A missing column raises
        /// MsiColumnNotFoundException, and a null ContentType or Extension_ cell makes the
        /// MIMERecord constructor throw.
        /// </summary>
        public void Parse(MsiParser.MsiParsed msi)
		{
            MsiTable table = msi.Msi.GetTable("mime");
            if (table == null) return;
            foreach (var row in table.Rows)
            {
                string contentType;
                string extension_;
                string clsid;
                try
                {
                    contentType = row["ContentType"] as string;
                    extension_ = row["Extension_"] as string;
                    clsid = row["CLSID"] as string;
                }
                catch (KeyNotFoundException e)
                {
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, "MIME", string.Empty,
                                                         "Table MIME does not contains all necessary columns.", e);
                }

				var identifier = new Identifier(contentType, true);
				var record = new MIMERecord(identifier, contentType, extension_, clsid)
					             {
						             PersistAction = RecordAction.Not
					             };
				this[identifier] = record;
            }
        }

		/// <summary>
		/// Called only after the public AddRecord found no row under the key; any entry with the
		/// same identifier would be replaced.
		/// </summary>
		private void AddRecord(string mime, string extension, string clsid)
		{
			var mimeIndex = new Identifier(mime, false);
			var record = new MIMERecord(mimeIndex, mime, extension, clsid);

			this[mimeIndex] = record;
		}

        #endregion
	}

	internal class MIMERecord
		: RecordBase, IRecord
	{
		[NotNullable]
		public Identifier __ContentType { get; set; }

		[NotNullable]
		public string ContentType { get; set; }

		[NotNullable]
		public string Extension_ { get; set; }

		public string CLSID { get; set; }

		/// <summary>
		/// Null ContentType or Extension_ throws ArgumentNullException; CLSID may be null.
		/// </summary>
		public MIMERecord(Identifier ___ContentType, string _ContentType, string _Extension_, string CLSID_)
		{
			if (_ContentType == null)
			{
				throw new ArgumentNullException("ContentType");
			}            if (_Extension_ == null)
			{
				throw new ArgumentNullException("Extension_");
			}
			__ContentType = ___ContentType;
			ContentType = _ContentType;
			Extension_ = _Extension_;
			CLSID = CLSID_;
		}

		/// <summary>
		/// Content type, extension and CLSID are checked as one string; a null CLSID adds nothing
		/// to it.
		/// </summary>
		public override bool IsCorrectConvert(int codePage)
		{
			string cont = ContentType;
			string ext = Extension_;
			string clsid = CLSID;
			string str = cont + ext + clsid;

		    var checkCodePage = Common.Utils.CodePageChecker.FitCodePage(str, codePage);
		    if (checkCodePage)
		        return true;
		    return false;
		}

		/// <summary>
		/// ContentType is the only key field. A transform (Mst) package passes PersistAction to
		/// SetData, as ExtensionRecord does.
		/// </summary>
		public override MSILayer.MSIERROR WriteToMSIDB(System.IntPtr hDatabase)
		{
			DataHelper.SqlConstructor[] mapValue = new DataHelper.SqlConstructor[]
			{
                new DataHelper.SqlConstructor() {Field = "ContentType", IsKey = true, Type = "Str", Value = ContentType},
                new DataHelper.SqlConstructor() {Field = "Extension_", IsKey = false, Type = "Str", Value = Extension_},
                new DataHelper.SqlConstructor() {Field = "CLSID", IsKey = false, Type = "Str", Value = CLSID},
			};

			if (DB.PackageType == PackageType.Mst)
				return DataHelper.SetData(hDatabase, "MIME", mapValue, PersistAction);

            return DataHelper.SetData(hDatabase, "MIME", mapValue);
		}
	}
}
