/*
 * Loads one named XML profile from the profiles folder into typed settings, collections and
 * compiled shortcut filters, and keeps a process-wide current profile. The instance constructor
 * first prepares the collections and transform defaults, then calls LoadConfiguration, then makes
 * the new object current. The static constructor does the same for the default profile on first
 * use of the type. LoadConfiguration reads each setting with its own default and fallback, and the
 * linked fill-flag setters switch dependent flags as values arrive, so the order of reading
 * matters. Afterwards AddPredefinedSummaryInfoPropertiesFromProfile copies summary entries of the
 * current profile into an MSI summary, and CheckShortcutRegExp tests a shortcut path against the
 * stored include and exclude filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Utils;
using log4net;
using MSILayer;
using ZetaLongPaths;

namespace BusinessLayer.Configurations
{
	/// <summary>
	/// Settings are read once, in the constructor. Members with private setters change only during
	/// that load, while the ones with public setters may also be changed by callers afterwards.
	/// </summary>
	public class ProfileConfiguration
	{
		#region SubClasses
		
		/// <summary>
		/// One SummaryInfo child of the profile's Summary element. Id keeps the attribute text
		/// exactly as written, and the loader turns a missing or empty value into an empty string.
		/// </summary>
		public class SummaryInfo
		{
			#region Public Properties

			public string Id { get; private set; }

			public string Value { get; private set; }

			#endregion

			#region Constructors

			public SummaryInfo(string id, string value)
			{
				Id = id;
				Value = value;
			}

			#endregion
		}

		/// <summary>
		/// A Name/Value pair from the Properties element. The loader skips entries without a name,
		/// keeps duplicates in document order, and turns a missing value into an empty string.
		/// </summary>
		public class Property
		{
			#region Public Properties

			public string Name { get; private set; }

			public string Value { get; private set; }

			#endregion

			#region Constructors

			public Property(string name, string value)
			{
				Name = name;
				Value = value;
			}

			#endregion
		}

		/// <summary>
		/// Holds a FileType rule as plain text. Unlike ShortcutRegExp, the pattern is neither
		/// compiled nor validated here; the loader only requires all three attributes to be
		/// non-empty.
		/// </summary>
		public class FileTypesRegExp
		{
			#region Public Properties

			public string Type { get; private set; }

			public string AppliedTo { get; private set; }

			public string RegExp { get; private set; }

			#endregion

			#region Constructors

			public FileTypesRegExp(string type, string appliedTo, string regExp)
			{
				Type = type;
				AppliedTo = appliedTo;
				RegExp = regExp;
			}

			#endregion
		}

		/// <summary>
		/// A compiled shortcut filter. CheckShortcutRegExp selects rules by Incl and AppliedTo
		/// only; Type is parsed and stored but not consulted by that method.
		/// </summary>
		public class ShortcutRegExp
		{
			#region Public Properties

			public RegExpType Type { get; private set; }

			public ActionType Incl { get; private set; }

			public AppliedToTypeForShotcuts AppliedTo { get; private set; }

			public Regex RegExp { get; private set; }

			#endregion

			#region Constructors

			/// <summary>
			/// Compiles the pattern with IgnoreCase and CultureInvariant. A null or malformed
			/// pattern makes the Regex constructor throw an ArgumentException, which leaves RegExp
			/// null. The loader discards such instances, so every rule in ShortcutRegExps has a
			/// usable Regex.
			/// </summary>
			public ShortcutRegExp(
				RegExpType type,
				ActionType incl,
				AppliedToTypeForShotcuts appliedTo,
				string regExp)
			{
				Type = type;
				Incl = incl;
				AppliedTo = appliedTo;
				try
				{
					RegExp = new Regex(regExp,
					                   RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
				}
				catch (ArgumentException)
				{
					// don't set RegExp property, do nothing
				}
			}

			#endregion
		}

		/// <summary>
		/// A file name taken from the text of a File element under PreservedFiles; the loader never
		/// builds one from an empty element.
		/// </summary>
		public class PreservedFile
		{
			#region Public Properties

			public string FileName { get; private set; }

			#endregion

			#region Constructors

			public PreservedFile(string filename)
			{
				FileName = filename;
			}

			#endregion
		}

		#endregion

		#region Private fields

		/// <summary>
		/// Logger named after this class. LoadConfiguration writes every load failure to it at
		/// Fatal level instead of rethrowing.
		/// </summary>
		private static readonly log4net.ILog log =
			log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		#region PredefinedComboValues

		/// <summary>
		/// Localized labels resolved once, when the type is initialized. The order is fixed: the
		/// SECEDIT_INF_FILE_CA text comes first and the SECEDIT_DONT_APPLY text second.
		/// </summary>
		private static readonly string[] applyToMsiTexts =
		{
			Messages.GetText("SECEDIT_INF_FILE_CA"),
			Messages.GetText("SECEDIT_DONT_APPLY")
		};

		#endregion

		#region Components

		#region AdvancedSettings Page

		/// <summary>
		/// Backing fields for the linked fill flags. All start false and are written only by the
		/// matching property setters, which keep the dependencies between the flags.
		/// </summary>
		private bool isFillAppId = false;
		private bool isFillClass = false;
		private bool isFillProgId = false;
		private bool isFillExtension = false;
		private bool isFillMime = false;
		private bool isFillVerb = false;

		#endregion

		#endregion

		#endregion

		#region Properties

		/// <summary>
		/// Process-wide profile. It is set by the static constructor, by every instance constructor
		/// after loading, and by SetCurrentPropfile.
		/// </summary>
		public static ProfileConfiguration CurrentProfile { get; private set; }

		/// <summary>
		/// Gets the PredefinedComboValues for Apply to MSI checkbox.
		/// </summary>
		/// <value>The Apply to MSI texts.</value>
		public static string[] ApplyToMsiTexts
		{
			// Returns the shared static array itself rather than a new one, so every caller sees
			// the same two entries.
			get { return applyToMsiTexts; }
		}

		public bool IsCreateNewFeatureForTransform { get; set; }

		public string TransformFeaturePerMachineName { get; set; }

		public string TransformFeaturePerUserName { get; set; }

		/// <summary>
		/// Starts with all six TransformUpdate keys set to true in the constructor. The loader
		/// overwrites a key only when its profile element parses as a boolean.
		/// </summary>
		public Dictionary<TransformUpdate, bool> TransformUpdateOptions { get; set; }

		/// <summary>
		/// Stays 0 when the CodePage element is missing, empty or not an integer.
		/// </summary>
		public int CodePage { get; set; }

		public bool CheckFileLanguageForUpdate { get; private set; }

		#region NewSettings Page

		/// <summary>
		/// IsUncompressedFiles, IsCompress2InternalCab and IsCompress2ExternalCab are set together
		/// in LoadConfiguration. When the CompressType element is present, exactly one of the three
		/// is true.
		/// </summary>
		public bool IsUncompressedFiles { get; private set; }

		/// <summary>
		/// Assigned only when CompressType selects uncompressed files; in every other case it keeps
		/// its default false.
		/// </summary>
		public bool IsAdministrativeImage { get; private set; }

		public bool IsCompress2InternalCab { get; private set; }

		public bool IsCompress2ExternalCab { get; private set; }

		/// <summary>
		/// The Permission strings stay null unless the Permissions element contains a child with
		/// the matching name.
		/// </summary>
		public string PermissionType { get; private set; }

		public string PermissionCAName { get; private set; }

		public string PermissionInfFileName { get; private set; }

		public string PermissionComponentName { get; private set; }

		public string PermissionCAPosition { get; private set; }

		public string PermissionInfFileLocation { get; private set; }

		/// <summary>
		/// Read from the ApplyToMsiType child of Permissions; stays 0 if that child is absent.
		/// </summary>
		public int ApplyToMsiType { get; set; }

		#endregion

		#region ShortCuts Page

		/// <summary>
		/// Raw text of the AdvertizingShortcuts element. For profiles that only have the
		/// IsInstallAllShortcuts element, it is derived instead: AllShortcuts when that element is
		/// true, None otherwise.
		/// </summary>
		public string AdvertizingShortcuts { get; private set; }

		public bool IsInstallAllShortcuts { get; private set; }

		public bool IsInstallStartMenuShortcuts { get; private set; }

		public bool IsExcludeDesktopShortcuts { get; private set; }

		public bool IsExcludeQuickLaunchShortcuts { get; private set; }

		public bool IsExcludeUninstallShortcuts { get; private set; }

		#endregion

		#region AdvancedSettings Page

		public bool ShowPersistingPercentage { get; private set; }

		/// <summary>
		/// Turning this off clears IsFillClass, which in turn clears ProgID, MIME, Extension and
		/// Verb. Turning it on changes no other flag.
		/// </summary>
		public bool IsFillAppId
		{
			get { return isFillAppId; }

			private set
			{
				if (isFillAppId == value)
				{
					return;
				}
				isFillAppId = value;

				// Clean all dependent property
				if (!isFillAppId)
				{
					IsFillClass = false;
				}
			}
		}

		/// <summary>
		/// Class and ProgID always switch together: setting either one sets the other, and
		/// switching on also sets AppId. Switching off also clears MIME and, through it, Extension
		/// and Verb, but leaves AppId as it is.
		/// </summary>
		public bool IsFillClass
		{
			get { return isFillClass; }

			private set
			{
				// This equality check is what stops the mutual setter calls. For example, Class on
				// sets ProgID; the ProgID setter sets Class again, and that call returns here at
				// once.
				if (isFillClass == value)
				{
					return;
				}
				isFillClass = value;

				// Clean all dependent property or set to true as needed
				if (isFillClass)
				{
					// Fill AppId must be check since Fill Class based on it
					IsFillAppId = true;
					IsFillProgID = true;
				}
				else
				{
					IsFillMIME = false;
					IsFillProgID = false;
				}
			}
		}

		public bool IsFillProgID
		{
			get { return isFillProgId; }

			private set
			{
				if (isFillProgId == value)
				{
					return;
				}
				// Switching off clears Class first, and Class clears MIME, Extension and Verb. The
				// Extension call below therefore usually finds the value already false and
				// returns.
				isFillProgId = value;

				// Clean all dependent property or set to true as needed
				if (isFillProgId)
				{
					// Fill Class must be check since Fill ProgId based on it
					IsFillClass = true;
				}
				else
				{
					IsFillClass = false;
					IsFillExtension = false;
				}
			}
		}

		/// <summary>
		/// Not linked to the other fill flags; it is set only from its own profile elements.
		/// </summary>
		public bool IsFillTypeLib { get; private set; }

		/// <summary>
		/// Switching on pulls in MIME, and MIME pulls in Class, AppId and ProgID. Switching off
		/// clears Verb and MIME but leaves Class, AppId and ProgID set.
		/// </summary>
		public bool IsFillExtension
		{
			get { return isFillExtension; }

			private set
			{
				if (isFillExtension == value)
				{
					return;
				}
				isFillExtension = value;

				// Clean all dependent property or set to true as needed
				if (isFillExtension)
				{
					// Fill MIME must be check since Fill Extension based on it
					IsFillMIME = true;
				}
				else
				{
					IsFillVerb = false;
					IsFillMIME = false;
				}
			}
		}

		/// <summary>
		/// MIME and Extension always switch together. On also sets Class, and with it AppId and
		/// ProgID; off also clears Verb through the Extension setter.
		/// </summary>
		public bool IsFillMIME
		{
			get { return isFillMime; }

			private set
			{
				if (isFillMime == value)
				{
					return;
				}
				isFillMime = value;

				// Clean all dependent property or set to true as needed
				if (isFillMime)
				{
					// Fill Class must be check since Fill MIME based on it
					IsFillClass = true;
					IsFillExtension = true;
				}
				else
				{
					IsFillExtension = false;
				}
			}
		}

		/// <summary>
		/// Switching on sets Extension, and through it the whole chain up to AppId. Switching off
		/// changes no other flag.
		/// </summary>
		public bool IsFillVerb
		{
			get { return isFillVerb; }

			private set
			{
				if (isFillVerb == value)
				{
					return;
				}
				isFillVerb = value;

				// Clean all dependent property or set to true as needed
				if (isFillVerb)
				{
					// Fill Extension must be check since Fill Verb based on it
					IsFillExtension = true;
				}
			}
		}

		/// <summary>
		/// Defaults to true when the Services element is missing or empty.
		/// </summary>
		public bool IsFillService { get; private set; }

		public bool IsAddPermanentAttribute { get; set; }

		public bool IsCheckForAssemblies { get; set; }

		public bool IsCheckForAppended { get; set; }

		public bool IsUseMsiFileHash { get; set; }

		public string AppSettingsPrefix { get; set; }

		public string PathToLog { get; set; }
		
		public string UserPartComponentName { get; set; }

		/// <summary>
		/// Derived on each read, so it follows later changes to UserPartComponentName; with the
		/// default name this gives CurrentUser_x64.
		/// </summary>
		public string UserPartX64ComponentName
		{
			get { return UserPartComponentName + "_x64"; }
		}

		public string UserPartFeatureName { get; set; }

		public string MainFeature { get; set; }

		public string PerSystemFeature { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether  setting AddActiveSetup into MSI.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if add; otherwise, <c>false</c>.
		/// </value>
		public bool AddActiveSetup { get; set; }

		/// <summary>
		/// After loading this is an existing rooted file, an existing file under the Templates
		/// folder, or the Templates BasicClean.msi fallback. The fallback's existence is not
		/// checked.
		/// </summary>
		public string BasicMSIPath { get; set; }

		/// <summary>
		/// This and ExcludeUserFolderFromRemoveFileTable are read through ReadBoolValue with a
		/// default of true.
		/// </summary>
		public bool ExcludeEmptyUserFolder { get; set; }

		public bool ExcludeUserFolderFromRemoveFileTable { get; set; }

		#endregion

		#region Collections

		public List<SummaryInfo> SummaryInfos { get; private set; }

		public List<Property> Properties { get; private set; }

		public List<FileTypesRegExp> FileTypesRegExps { get; private set; }

		public List<PreservedFile> PreservedFiles { get; private set; }

		public List<ShortcutRegExp> ShortcutRegExps { get; private set; }

		#endregion

		#region Flags

		public bool X64SetFlag { get; set; }

		/// <summary>
		/// The loader keeps X64CheckMsi and X64CheckShortcuts within 0 to 2 with default 2, and
		/// X64CheckComponents within 0 to 2 with default 1.
		/// </summary>
		public int X64CheckMsi { get; set; }

		public int X64CheckShortcuts { get; set; }

		public int X64CheckComponents { get; set; }

		#endregion

		#region UnsupportedRegistry

		/// <summary>
		/// Suppress when the element is missing or empty; AddAsBinary when its text is rejected by
		/// Enum.Parse.
		/// </summary>
		public UnsupportedRegistryBehaviour UnsupportedRegistryBehaviour { get; set; }

		#endregion

		#endregion

		#region Constructors

		/// <summary>
		/// Runs before the first use of the type and loads the default profile named by
		/// GeneralConfiguration. The instance constructor has already set CurrentProfile, so this
		/// line assigns the same object again.
		/// </summary>
		static ProfileConfiguration()
		{
			CurrentProfile = new ProfileConfiguration(GeneralConfiguration.DefaultProfileName);
		}

		/// <summary>
		/// The collections and transform defaults must exist before LoadConfiguration runs, because
		/// it adds to the lists and overwrites single dictionary keys.
		/// </summary>
		public ProfileConfiguration(string profileName)
		{
			if (profileName == null)
			{
				throw new ArgumentNullException("profileName");
			}

			SummaryInfos = new List<SummaryInfo>();
			Properties = new List<Property>();
			FileTypesRegExps = new List<FileTypesRegExp>();
			PreservedFiles = new List<PreservedFile>();
			ShortcutRegExps = new List<ShortcutRegExp>();

			TransformUpdateOptions = new Dictionary<TransformUpdate, bool>
			{
				{TransformUpdate.AddFiles, true},
				{TransformUpdate.UpdateFiles, true},
				{TransformUpdate.AddRegistry, true},
				{TransformUpdate.UpdateRegistry, true},
				{TransformUpdate.Properties, true},
				{TransformUpdate.Features, true}
			};

			// Load errors are logged inside LoadConfiguration and not rethrown, so construction
			// always completes. A missing or broken profile still becomes current, holding
			// whatever values were read before the failure.
			LoadConfiguration(profileName);

			// The property must be assigned after Loading
			CurrentProfile = this;
		}
		#endregion

		/// <summary>
		/// Replaces the shared profile with the given instance, null included; no loading happens
		/// here.
		/// </summary>
		public static void SetCurrentPropfile(ProfileConfiguration config)
		{
			CurrentProfile = config;
		}

		public static void Save()
		{
			return;
		}

		/// <summary>
		/// Adds the predefined summary info properties from profile because MSI creation utility does
		/// not accept these properties.
		/// </summary>
		/// <param name="summary">The summary.</param>
		public void AddPredefinedSummaryInfoPropertiesFromProfile(MSILayer.SummaryInfo summary)
		{
			#region Author

			// Each block below takes the first CurrentProfile entry whose Id matches the summary
			// field name, ignoring case, and whose value is non-empty; otherwise it leaves the
			// summary field unchanged. Entries of this instance are used only if it is the current
			// profile.
			ProfileConfiguration.SummaryInfo summaryInfo;

			// Example: entries Author with an empty value, then author with value X. The first is
			// skipped for its empty value, the second matches despite its case, so summary.Author
			// becomes X.
			summaryInfo = CurrentProfile.SummaryInfos.FirstOrDefault(
				summaryInf => summaryInf.Id.Equals(SummaryId.Author.ToString(), StringComparison.OrdinalIgnoreCase)
				              && !string.IsNullOrEmpty(summaryInf.Value));

			summary.Author = summaryInfo == null ? summary.Author : summaryInfo.Value;

			#endregion

			#region Comments

			summaryInfo = CurrentProfile.SummaryInfos.FirstOrDefault(
				summaryInf => summaryInf.Id.Equals(SummaryId.Comments.ToString(), StringComparison.OrdinalIgnoreCase)
				              && !string.IsNullOrEmpty(summaryInf.Value));

			summary.Comments = summaryInfo == null ? summary.Comments : summaryInfo.Value;

			#endregion

			#region Keywords

			summaryInfo = CurrentProfile.SummaryInfos.FirstOrDefault(
				summaryInf => summaryInf.Id.Equals(SummaryId.Keywords.ToString(), StringComparison.OrdinalIgnoreCase)
				              && !string.IsNullOrEmpty(summaryInf.Value));

			summary.Keywords = summaryInfo == null ? summary.Keywords : summaryInfo.Value;

			#endregion

			#region Subject

			summaryInfo = CurrentProfile.SummaryInfos.FirstOrDefault(
				summaryInf => summaryInf.Id.Equals(SummaryId.Subject.ToString(), StringComparison.OrdinalIgnoreCase)
				              && !string.IsNullOrEmpty(summaryInf.Value));

			summary.Subject = summaryInfo == null ? summary.Subject : summaryInfo.Value;

			#endregion

			#region Title

			summaryInfo = CurrentProfile.SummaryInfos.FirstOrDefault(
				summaryInf => summaryInf.Id.Equals(SummaryId.Title.ToString(), StringComparison.OrdinalIgnoreCase)
				              && !string.IsNullOrEmpty(summaryInf.Value));

			summary.Title = summaryInfo == null ? summary.Title : summaryInfo.Value;

			#endregion
		}

		/// <summary>
		/// Uses case-sensitive equality on Id and returns the first match, even if its value is
		/// empty. No match gives an empty string.
		/// </summary>
		public string GetSummaryInfo(string id)
		{
			if (SummaryInfos == null)
			{
				return string.Empty;
			}

			foreach (SummaryInfo info in SummaryInfos.Where(info => info.Id == id))
			{
				return info.Value;
			}

			return string.Empty;
		}

		/// <summary>
		/// Checks the shortcut reg exp.
		/// </summary>
		/// <param name="applyTo">The Apply To.</param>
		/// <param name="lnkPath">The LNK path.</param>
		/// <returns></returns>
		public bool CheckShortcutRegExp(AppliedToTypeForShotcuts applyTo, string lnkPath)
		{
			// Starts as true, so a path that matches no rule, or an applyTo with no rules at all,
			// gives true.
			bool res = true;
			bool isExcl = false;
			bool isIncl = false;

			// Inclusion and exclusion rules are scanned separately, each scan stopping at its
			// first match. Only rules with the requested AppliedTo take part.
			foreach (
				ProfileConfiguration.ShortcutRegExp shRegExp in
					ShortcutRegExps.Where(exps => exps.Incl == ActionType.Inclusion && exps.AppliedTo == applyTo))
			{
				Regex re = shRegExp.RegExp;
				// lnkPath must not be null once any rule for applyTo exists, since ToLower is
				// called on it. The lower-cased path is matched against a pattern that already
				// ignores case.
				bool isMatch = re.Match(lnkPath.ToLower()).Success;

				if (isMatch)
				{
					isIncl = true;
					break;
				}
			}

			foreach (
				ProfileConfiguration.ShortcutRegExp shRegExp in
					ShortcutRegExps.Where(exps => exps.Incl == ActionType.Exclusion && exps.AppliedTo == applyTo))
			{
				Regex re = shRegExp.RegExp;
				bool isMatch = re.Match(lnkPath.ToLower()).Success;

				if (isMatch)
				{
					isExcl = true;
					break;
				}
			}

			// An inclusion match overrides an exclusion. Excluded and included gives true,
			// excluded only gives false, and neither gives true.
			if (isExcl && !isIncl)
			{
				res = false;
			}

			return res;
		}

		/// <summary>
		/// Reads the file named profileName plus .profile in the profiles folder as XML and assigns
		/// each setting in turn. Any exception, including the ones thrown here for a missing file
		/// or root, ends the load at that point and is logged. Settings read after the failing one
		/// keep their defaults.
		/// </summary>
		private void LoadConfiguration(string profileName)
		{
			try
			{
				string profileLocation = ZlpPathHelper.Combine(GeneralConfiguration.ProfilesFolder,
				                                               profileName + ".profile");

				if (!ZlpIOHelper.FileExists(profileLocation))
				{
					throw new System.IO.FileNotFoundException(Messages.GetText("EXCEPTION_CONFFILE"),
					                                   profileLocation);
				}

				XDocument doc = XDocument.Load(profileLocation);
				XElement root = doc.Root;
				if (root != null)
				{
					XElement baseMsiPath = root.Element("BasicMSIPath");
					// An element with empty text is treated like a missing one.
					BasicMSIPath = baseMsiPath != null && !string.IsNullOrEmpty(baseMsiPath.Value) ? baseMsiPath.Value : String.Empty;

                    #region Check that path is correct

                    // Rooted paths are kept only if the file exists. Relative ones are resolved
                    // against the Templates folder under the application base directory; for
                    // example, Custom.msi becomes Templates\Custom.msi under that directory when
                    // the file exists there.
                    if (!string.IsNullOrEmpty(BasicMSIPath))
                    {
                        if (System.IO.Path.IsPathRooted(BasicMSIPath))
                        {
                            if (!ZlpIOHelper.FileExists(BasicMSIPath))
                                BasicMSIPath = string.Empty;
                        }
                        else
                        {
                            string filePath = ZlpPathHelper.Combine(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"), BasicMSIPath);
                            if (ZlpIOHelper.FileExists(filePath))
                                BasicMSIPath = filePath;
                            else
                                BasicMSIPath = String.Empty;
                        }
                    }

                    // Any path rejected above, or none given, falls back to the BasicClean.msi
                    // template.
                    if (string.IsNullOrEmpty(BasicMSIPath))
                    {
                        BasicMSIPath = ZlpPathHelper.Combine(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"), "BasicClean.msi");
                    }

                    #endregion

					#region IsUncompressedfiles

					// The CompressType element takes precedence over the three older boolean
					// elements read in the else branch.
					XElement isUncompressedFiles = root.Element("CompressType");
					if (isUncompressedFiles != null)
					{
						switch (isUncompressedFiles.Value)
						{
							case "CompressedInMsi":
								IsUncompressedFiles = false;
								IsCompress2InternalCab = true;
								IsCompress2ExternalCab = false;
								break;
							case "CompressedInSepCab":
								IsUncompressedFiles = false;
								IsCompress2InternalCab = false;
								IsCompress2ExternalCab = true;
								break;
							// Any other CompressType text, an empty one included, means
							// uncompressed files. Only in this case is AdministrativeImage read,
							// defaulting to true; text that Convert.ToBoolean rejects ends the
							// load.
							default:
								IsUncompressedFiles = true;
								XElement isAdministrativeImage = root.Element("AdministrativeImage");
								IsAdministrativeImage = isAdministrativeImage != null && !string.IsNullOrEmpty(isAdministrativeImage.Value)
									? Convert.ToBoolean(isAdministrativeImage.Value)
									: true;
								IsCompress2InternalCab = false;
								IsCompress2ExternalCab = false;
								break;
						}
					}
					else
					{
						// Older profiles store three booleans. Convert.ToBoolean accepts true or
						// false in any letter case; any other non-empty text throws, which ends
						// the load.
						XElement uncompressedFiles = root.Element("IsUncompressedFiles");
						IsUncompressedFiles = uncompressedFiles != null && !string.IsNullOrEmpty(uncompressedFiles.Value)
												? Convert.ToBoolean(uncompressedFiles.Value)
												: false;
						XElement compress2InternalCab = root.Element("IsCompress2InternalCab");
						IsCompress2InternalCab = compress2InternalCab != null && !string.IsNullOrEmpty(compress2InternalCab.Value)
												? Convert.ToBoolean(compress2InternalCab.Value)
												: false;
						XElement compress2ExternalCab = root.Element("IsCompress2ExternalCab");
						IsCompress2ExternalCab = compress2ExternalCab != null && !string.IsNullOrEmpty(compress2ExternalCab.Value)
												? Convert.ToBoolean(compress2ExternalCab.Value)
												: false;

						// When none of the three is true, external cab compression is chosen, so
						// at least one mode is always set. Several may still be true together if
						// the profile says so.
						if (!IsUncompressedFiles && !IsCompress2InternalCab && !IsCompress2ExternalCab)
						{
							IsCompress2ExternalCab = true;
						}
					}

					#endregion

					#region Permissions

					// A profile without the Permissions element leaves the permission settings unset.
					XElement permissionsElement = root.Element("Permissions");
					IEnumerable<XElement> permissions = permissionsElement != null
						? permissionsElement.Elements()
						: Enumerable.Empty<XElement>();
					// Children are matched by exact element name. Unknown names are ignored, and a
					// repeated name keeps its last value.
					foreach (XElement element in permissions)
					{
						switch (element.Name.ToString())
						{
							case "PermissionsType":
								{
									PermissionType = element.Value;
									break;
								}
							case "CAName":
								{
									PermissionCAName = element.Value;
									break;
								}
							case "InfFileName":
								{
									PermissionInfFileName = element.Value;
									break;
								}
							case "ComponentName":
								{
									PermissionComponentName = element.Value;
									break;
								}
							case "CAPosition":
								{
									PermissionCAPosition = element.Value;
									break;
								}
							case "InfFileLocation":
								{
									PermissionInfFileLocation = element.Value;
									break;
								}
							case "ApplyToMsiType":
								ApplyToMsiType = element.ExtGetInt(0);
								break;
						}
					}
					#endregion

					#region CreateNewFeatureForTransform
					XElement newFeature = root.Element("FeatureTypeForTransform");
					// Only the text UseExisting selects the existing feature. Any other text, even
					// an empty one, selects a new feature, and a missing element leaves the
					// property false.
					if (newFeature != null)
					{
						switch (newFeature.Value)
						{
							case "UseExisting":
								IsCreateNewFeatureForTransform = false;
								break;
							default:
								IsCreateNewFeatureForTransform = true;
								break;
						}
					}
					#endregion

					#region Shortcuts


					AdvertizingShortcuts = root.Element("AdvertizingShortcuts") != null
						                       ? root.Element("AdvertizingShortcuts").Value
						                       : null;

					// check for obsolete xml nodes
					if (AdvertizingShortcuts != null)
					{
						// With the element present, every value, ExecutableFilesOnly and None
						// included, sets IsInstallAllShortcuts to true, and the text itself stays
						// in AdvertizingShortcuts.
						switch (AdvertizingShortcuts)
						{
							case "ExecutableFilesOnly":
							case "None":
								IsInstallAllShortcuts = true;
								break;
							default:
								IsInstallAllShortcuts = true;
								break;
						}
					}
					else
					{
						// read obsolete node
						XElement isInstallAllShortcuts = root.Element("IsInstallAllShortcuts");
						// Unlike most reads here, there is no empty-text check, so an empty
						// IsInstallAllShortcuts element makes Convert.ToBoolean throw and ends the
						// load.
						if (isInstallAllShortcuts != null)
						{
							IsInstallAllShortcuts = Convert.ToBoolean(isInstallAllShortcuts.Value);
							AdvertizingShortcuts = IsInstallAllShortcuts ? "AllShortcuts" : "None";
						}
						else
						{
							// With neither element present, IsInstallAllShortcuts is false and the
							// mode is recorded as None.
							IsInstallAllShortcuts = false;
							AdvertizingShortcuts = "None";
						}
					}

					XElement isInstallStartMenuShortcuts = root.Element("IsInstallStartMenuShortcuts");
					// Start menu shortcuts default to on, while the three exclusions below default
					// to off.
					IsInstallStartMenuShortcuts = isInstallStartMenuShortcuts != null && !string.IsNullOrEmpty(isInstallStartMenuShortcuts.Value)
												  ? Convert.ToBoolean(isInstallStartMenuShortcuts.Value)
												  : true;

                    XElement excludeDesktop = root.Element("ExcludeDesktop");
                    IsExcludeDesktopShortcuts = excludeDesktop != null && !string.IsNullOrEmpty(excludeDesktop.Value)
                                              ? Convert.ToBoolean(excludeDesktop.Value)
                                              : false;

                    XElement excludeQuickLaunch = root.Element("ExcludeQuickLaunch");
                    IsExcludeQuickLaunchShortcuts = excludeQuickLaunch != null && !string.IsNullOrEmpty(excludeQuickLaunch.Value)
                                                    ? Convert.ToBoolean(excludeQuickLaunch.Value)
                                                    : false;

                    XElement excludeUninstall = root.Element("ExcludeUninstall");
                    IsExcludeUninstallShortcuts = excludeUninstall != null && !string.IsNullOrEmpty(excludeUninstall.Value)
													? Convert.ToBoolean(excludeUninstall.Value)
													: false;


					#endregion

					#region AdvancedSettings

					// Each fill flag reads its IsFill element first and falls back to an older
					// short element name. Because the setters cascade, the order of these
					// assignments matters and a later flag can switch earlier ones back. For
					// example, IsFillAppId false and IsFillVerb true end with all six linked flags
					// true, since Verb pulls in Extension, MIME, Class, AppId and ProgID.
					XElement isFillAppId = root.Element("IsFillAppId");
					XElement appId = root.Element("AppId");
					IsFillAppId = isFillAppId != null && !string.IsNullOrEmpty(isFillAppId.Value)
					              ? Convert.ToBoolean(isFillAppId.Value)
					              : (appId != null && !string.IsNullOrEmpty(appId.Value)
					                 	? Convert.ToBoolean(appId.Value)
					                 	: false);

					XElement isClass = root.Element("IsFillClass");
					XElement classElement = root.Element("Class");
					IsFillClass = isClass != null && !string.IsNullOrEmpty(isClass.Value)
					              ? Convert.ToBoolean(isClass.Value)
					              : (classElement != null && !string.IsNullOrEmpty(classElement.Value)
					                 	? Convert.ToBoolean(classElement.Value)
					                 	: false);


					XElement isFillProgID = root.Element("IsFillProgID");
					XElement progId = root.Element("ProgId");
					// Setting ProgID false after Class was read as true clears Class again,
					// because the two are linked; AppId keeps the value read above.
					IsFillProgID = isFillProgID != null && !string.IsNullOrEmpty(isFillProgID.Value)
					               ? Convert.ToBoolean(isFillProgID.Value)
					               : (progId != null && !string.IsNullOrEmpty(progId.Value)
					                  	? Convert.ToBoolean(progId.Value)
					                  	: false);


					XElement isFillTypeLib = root.Element("IsFillTypeLib");
					XElement typeLib = root.Element("TypeLib");
					IsFillTypeLib = isFillTypeLib != null && !string.IsNullOrEmpty(isFillTypeLib.Value)
					                ? Convert.ToBoolean(isFillTypeLib.Value)
					                : (typeLib != null && !string.IsNullOrEmpty(typeLib.Value)
					                   	? Convert.ToBoolean(typeLib.Value)
					                   	: false);


					XElement isFillExtension = root.Element("IsFillExtension");
					XElement extension = root.Element("Extension");
					// Extension true here also sets MIME, Class, AppId and ProgID, whatever was
					// read for them above. A false MIME element read next still clears Extension
					// again, together with Verb.
					IsFillExtension = isFillExtension != null && !string.IsNullOrEmpty(isFillExtension.Value)
					                  ? Convert.ToBoolean(isFillExtension.Value)
					                  : (extension != null && !string.IsNullOrEmpty(extension.Value)
					                     	? Convert.ToBoolean(extension.Value)
					                     	: false);


					XElement isFillMime = root.Element("IsFillMIME");
					XElement mime = root.Element("MIME");
					IsFillMIME = isFillMime != null && !string.IsNullOrEmpty(isFillMime.Value)
					             ? Convert.ToBoolean(isFillMime.Value)
					             : (mime != null && !string.IsNullOrEmpty(mime.Value)
					                	? Convert.ToBoolean(mime.Value)
					                	: false);


					XElement isFillVerb = root.Element("IsFillVerb");
					XElement verb = root.Element("Verb");
					IsFillVerb = isFillVerb != null && !string.IsNullOrEmpty(isFillVerb.Value)
					             ? Convert.ToBoolean(isFillVerb.Value)
					             : (verb != null && !string.IsNullOrEmpty(verb.Value)
					                	? Convert.ToBoolean(verb.Value)
					                	: false);

					XElement services = root.Element("Services");
					// Services default to true when the element is missing or empty.
					IsFillService = services != null && !string.IsNullOrEmpty(services.Value)
					                ? Convert.ToBoolean(services.Value)
					                : true;

					XElement showPersistingProgress = root.Element("ShowPersistingPercentage");
					ShowPersistingPercentage = showPersistingProgress != null && !string.IsNullOrEmpty(showPersistingProgress.Value)
												? Convert.ToBoolean(showPersistingProgress.Value)
												: false;

					XElement addPermanentAttribute = root.Element("AddPermanentAttribute");
					IsAddPermanentAttribute = addPermanentAttribute != null && !string.IsNullOrEmpty(addPermanentAttribute.Value)
												? Convert.ToBoolean(addPermanentAttribute.Value)
												: false;

					XElement isCheckForAssemblies = root.Element("IsCheckForAssemblies");
					XElement checkForNet = root.Element("CheckForNET");
					IsCheckForAssemblies = isCheckForAssemblies != null && !string.IsNullOrEmpty(isCheckForAssemblies.Value)
											? Convert.ToBoolean(isCheckForAssemblies.Value)
											: (checkForNet != null && !string.IsNullOrEmpty(checkForNet.Value)
												? Convert.ToBoolean(checkForNet.Value)
												: false);

					XElement isCheckForAppended = root.Element("CheckForAppended");
					IsCheckForAppended = isCheckForAppended != null && !string.IsNullOrEmpty(isCheckForAppended.Value)
											? Convert.ToBoolean(isCheckForAppended.Value)
											: false;

					XElement isUseMsiFileHash = root.Element("UseMSIFileHash");
					IsUseMsiFileHash = isUseMsiFileHash != null && !string.IsNullOrEmpty(isUseMsiFileHash.Value)
											? Convert.ToBoolean(isUseMsiFileHash.Value)
											: false;

					XElement appSettingsPrefix = root.Element("AppSettingsPrefix");
					// Missing or empty text gives an empty prefix rather than null.
					AppSettingsPrefix = appSettingsPrefix != null && !string.IsNullOrEmpty(appSettingsPrefix.Value)
											? appSettingsPrefix.Value
											: string.Empty;

					XElement pathToLog = root.Element("PathToLog");
					// Defaults to a Logs folder under the per-user storage path.
					PathToLog = pathToLog != null && !string.IsNullOrEmpty(pathToLog.Value)
											? pathToLog.Value
											: ZlpPathHelper.Combine(GeneralConfiguration.PerUserStorage, "Logs");

					XElement userPartComponentName = root.Element("UserPartComponentName");
					UserPartComponentName = userPartComponentName != null && !string.IsNullOrEmpty(userPartComponentName.Value)
						? userPartComponentName.Value
						: "CurrentUser";

					XElement userPartFeatureName = root.Element("UserPartFeatureName");
					UserPartFeatureName = userPartFeatureName != null && !string.IsNullOrEmpty(userPartFeatureName.Value)
						? userPartFeatureName.Value
						: "UserPart";

					XElement mainFeature = root.Element("MainFeature");
					MainFeature = mainFeature != null && !string.IsNullOrEmpty(mainFeature.Value)
						? mainFeature.Value
						: "Complete";

					bool addActiveSetup;
					XElement setActiveSetup = root.Element("AddActiveSetup");
					// Uses TryParse, so text other than true or false gives false instead of
					// ending the load.
					AddActiveSetup = setActiveSetup != null &&
						!string.IsNullOrEmpty(setActiveSetup.Value) &&
						bool.TryParse(setActiveSetup.Value, out addActiveSetup) &&
						addActiveSetup;

					// ReadBoolValue gives true for both of these when the element is missing,
					// empty or unreadable, and never throws on bad text.
					ExcludeEmptyUserFolder = ReadBoolValue(root, "ExcludeEmptyUserFolder", true);
					ExcludeUserFolderFromRemoveFileTable = ReadBoolValue(root, "ExcludeUserFolderFromRemoveFileTable", true);

					XElement checkFilesLanguage = root.Element("CheckFileLanguageForUpdate");
					bool checkFileLanguage;
					// Also uses TryParse, so unparseable text gives false.
					CheckFileLanguageForUpdate = checkFilesLanguage != null
												&& !string.IsNullOrEmpty(checkFilesLanguage.Value)
												&& bool.TryParse(checkFilesLanguage.Value, out checkFileLanguage)
													? checkFileLanguage
													: false;
					#endregion

					XElement perSystemFeature = root.Element("PerSystemFeature");
					// Defaults to System when the element is missing or empty.
					PerSystemFeature = perSystemFeature != null && !string.IsNullOrEmpty(perSystemFeature.Value)
										   ? perSystemFeature.Value
										   : "System";

					#region Summary

					XElement summary = root.Element("Summary");
					// Only SummaryInfo children whose Id parses as a SummaryId member are kept,
					// and the Id is stored as written. Enum.TryParse here is case-sensitive and
					// also accepts numeric text.
					if (summary != null && summary.HasElements)
					{
						foreach (XElement infoElement in summary.Elements("SummaryInfo"))
						{
							XAttribute idAttribute = infoElement.Attribute("Id");
							XAttribute valueAttribute = infoElement.Attribute("Value");
							if (idAttribute != null && !string.IsNullOrEmpty(idAttribute.Value))
							{
								SummaryId sumId;

								if (Enum.TryParse(idAttribute.Value, out sumId))
								{
									string id = idAttribute.Value;
									string value = valueAttribute != null && !string.IsNullOrEmpty(valueAttribute.Value)
										               ? valueAttribute.Value
										               : string.Empty;
									SummaryInfos.Add(new SummaryInfo(id, value));
								}
							}
						}
					}
					#endregion

					#region Properties

					XElement props = root.Element("Properties");
					if (props != null && props.HasElements)
					{
						// Only Property children are read; each needs a non-empty Name.
						foreach (XElement infoElement in props.Elements("Property"))
						{
							XAttribute nameAttribute = infoElement.Attribute("Name");
							XAttribute valueAttribute = infoElement.Attribute("Value");
							if (nameAttribute != null && !string.IsNullOrEmpty(nameAttribute.Value))
							{
								string name = nameAttribute.Value;
								string value = valueAttribute != null && !string.IsNullOrEmpty(valueAttribute.Value)
									               ? valueAttribute.Value
									               : string.Empty;
								Properties.Add(new ProfileConfiguration.Property(name, value));
							}
						}
					}
					#endregion

					#region FileTypesRegExp

					XElement fileTypesRegExp = root.Element("FileTypesRegExp");
					// A FileType entry is added only when Type, AppliedTo and RegExp are all
					// present and non-empty.
					if (fileTypesRegExp != null && fileTypesRegExp.HasElements)
					{
						foreach (XElement infoElement in fileTypesRegExp.Elements("FileType"))
						{
							XAttribute typeAttribute = infoElement.Attribute("Type");
							XAttribute appliedToAttribute = infoElement.Attribute("AppliedTo");
							XAttribute regExpAttribute = infoElement.Attribute("RegExp");
							if (typeAttribute != null && !string.IsNullOrEmpty(typeAttribute.Value)
								&& appliedToAttribute != null && !string.IsNullOrEmpty(appliedToAttribute.Value)
								&& regExpAttribute != null && !string.IsNullOrEmpty(regExpAttribute.Value))
							{
								FileTypesRegExps.Add(new ProfileConfiguration.FileTypesRegExp(typeAttribute.Value, appliedToAttribute.Value, regExpAttribute.Value));
							}
						}
					}
					#endregion

					#region Shortcuts regexps

					XElement shortcutRegExp = root.Element("ShortcutRegExp");
					if (shortcutRegExp != null && shortcutRegExp.HasElements)
					{
						foreach (XElement infoElement in shortcutRegExp.Elements("Shortcut"))
						{
							XAttribute typeAttribute = infoElement.Attribute("Type");
							XAttribute actionAttribute = infoElement.Attribute("Action");
							XAttribute appliedToAttribute = infoElement.Attribute("AppliedTo");
							XAttribute regExpAttribute = infoElement.Attribute("RegExp");
							RegExpType regType;
							AppliedToTypeForShotcuts appToType;
							ActionType actType;
							// A rule is kept only when all four attributes are non-empty and the
							// three enum values parse. The Type attribute must therefore be valid,
							// even though CheckShortcutRegExp does not use it.
							if (typeAttribute != null && !string.IsNullOrEmpty(typeAttribute.Value)
								&& actionAttribute != null && !string.IsNullOrEmpty(actionAttribute.Value)
								&& appliedToAttribute != null && !string.IsNullOrEmpty(appliedToAttribute.Value)
								&& regExpAttribute != null && !string.IsNullOrEmpty(regExpAttribute.Value)
								&& Enum.TryParse(typeAttribute.Value, out regType)
								&& Enum.TryParse(appliedToAttribute.Value, out appToType)
								&& Enum.TryParse(actionAttribute.Value, out actType)
								)
							{
								ProfileConfiguration.ShortcutRegExp curExp = new ShortcutRegExp(regType,
																								actType,
																								appToType,
																								regExpAttribute.Value);

								// Drops rules whose pattern failed to compile, so later matching
								// never meets a null Regex.
								if (curExp.RegExp != null)
								{
									ShortcutRegExps.Add(curExp);
								}
							}
						}
					}
					#endregion

					#region PreservedFiles

					XElement preserveFiles = root.Element("PreservedFiles");
					if (preserveFiles != null && preserveFiles.HasElements)
					{
						foreach (XElement infoElement in preserveFiles.Elements("File"))
						{
							// The file name is the element's text. Empty elements are skipped, and
							// duplicates are kept.
							string fileNameValue = infoElement.Value;

							if (fileNameValue != null && !string.IsNullOrEmpty(fileNameValue))
							{
								PreservedFiles.Add(new ProfileConfiguration.PreservedFile(fileNameValue));
							}
						}
					}
					#endregion

					#region Unsupported registry behaviour

					XElement unsupportedRegistryBehaviour = root.Element("UnsupportedRegistryBehaviour");

					if ((unsupportedRegistryBehaviour != null) && (!string.IsNullOrEmpty(unsupportedRegistryBehaviour.Value)))
					{
						
						// Enum.Parse is case-sensitive here. It also accepts numeric text, which
						// is stored even when no member has that value.
						try
						{
							UnsupportedRegistryBehaviour = 
								(UnsupportedRegistryBehaviour) Enum.Parse(typeof(UnsupportedRegistryBehaviour), unsupportedRegistryBehaviour.Value);
						}
						catch (ArgumentException)
						{
							// The default value
							UnsupportedRegistryBehaviour = UnsupportedRegistryBehaviour.AddAsBinary;
						}
					}
					else
					{
						UnsupportedRegistryBehaviour = UnsupportedRegistryBehaviour.Suppress;
					}				
	
					#endregion

					#region Transform

					XElement transformUpdateOption = root.Element("TransformUpdateProperties");

					bool tUoption;

					// Each of the six options changes only when its element parses as a boolean;
					// otherwise the true set in the constructor stays.
					if ((transformUpdateOption != null) && (!string.IsNullOrEmpty(transformUpdateOption.Value)) && (bool.TryParse(transformUpdateOption.Value, out tUoption)))
						TransformUpdateOptions[TransformUpdate.Properties] = tUoption;

					transformUpdateOption = root.Element("TransformUpdateFeatures");

					if ((transformUpdateOption != null) && (!string.IsNullOrEmpty(transformUpdateOption.Value)) && (bool.TryParse(transformUpdateOption.Value, out tUoption)))
						TransformUpdateOptions[TransformUpdate.Features] = tUoption;

					transformUpdateOption = root.Element("TransformUpdateUpdateFiles");
					
					if ((transformUpdateOption != null) && (!string.IsNullOrEmpty(transformUpdateOption.Value)) && (bool.TryParse(transformUpdateOption.Value, out tUoption)))
						TransformUpdateOptions[TransformUpdate.UpdateFiles] = tUoption;

					transformUpdateOption = root.Element("TransformUpdateAddFiles");

					if ((transformUpdateOption != null) && (!string.IsNullOrEmpty(transformUpdateOption.Value)) && (bool.TryParse(transformUpdateOption.Value, out tUoption)))
						TransformUpdateOptions[TransformUpdate.AddFiles] = tUoption;

					transformUpdateOption = root.Element("TransformUpdateAddRegistry");

					if ((transformUpdateOption != null) && (!string.IsNullOrEmpty(transformUpdateOption.Value)) && (bool.TryParse(transformUpdateOption.Value, out tUoption)))
						TransformUpdateOptions[TransformUpdate.AddRegistry] = tUoption;

					transformUpdateOption = root.Element("TransformUpdateUpdateRegistry");

					if ((transformUpdateOption != null) && (!string.IsNullOrEmpty(transformUpdateOption.Value)) && (bool.TryParse(transformUpdateOption.Value, out tUoption)))
						TransformUpdateOptions[TransformUpdate.UpdateRegistry] = tUoption;

					XElement transformCodePage = root.Element("CodePage");

					int codePage;

					// Missing, empty or non-integer text gives 0.
					CodePage = 
						(transformCodePage != null) 
							&& (!string.IsNullOrEmpty(transformCodePage.Value)) 
							&& (int.TryParse(transformCodePage.Value, out codePage)) 
								? codePage 
								: 0;

					XElement transformFeatureMachine = root.Element("TransformFeaturePerMachineName");

					// The per-machine feature defaults to Complete and the per-user feature below
					// to UserPart.
					TransformFeaturePerMachineName = 
						(transformFeatureMachine != null) && (!string.IsNullOrEmpty(transformFeatureMachine.Value))
							? transformFeatureMachine.Value
							: "Complete";

					XElement transformFeatureUser = root.Element("TransformFeaturePerUserName");

					TransformFeaturePerUserName = 
						((transformFeatureUser != null) && (!string.IsNullOrEmpty(transformFeatureUser.Value)))
							? transformFeatureUser.Value
							: "UserPart";

	#endregion

					#region x64

					XElement x64 = root.Element("X64SetFlag");
					bool setFlag;
					// Defaults to true when the element is missing, empty or not a boolean.
					X64SetFlag = x64 != null && !string.IsNullOrEmpty(x64.Value) && bool.TryParse(x64.Value, out setFlag)
									? setFlag
									: true;

					x64 = root.Element("X64CheckMsi");
					int checkMsi;
					X64CheckMsi = x64 != null && !string.IsNullOrEmpty(x64.Value) && int.TryParse(x64.Value, out checkMsi)
						? checkMsi
						: 2;
					// Out-of-range values fall back to the default; for example, 5 or -1 become 2,
					// as does non-numeric text.
					if (X64CheckMsi > 2 || X64CheckMsi < 0)
					{
						X64CheckMsi = 2;
					}

					x64 = root.Element("X64CheckShortcuts");
					int checkShort;
					X64CheckShortcuts = x64 != null && !string.IsNullOrEmpty(x64.Value) && int.TryParse(x64.Value, out checkShort)
						? checkShort
						: 2;
					if (X64CheckShortcuts > 2 || X64CheckShortcuts < 0)
					{
						X64CheckShortcuts = 2;
					}

					x64 = root.Element("X64CheckComponents");
					int checkCom;
					X64CheckComponents = x64 != null && !string.IsNullOrEmpty(x64.Value) && int.TryParse(x64.Value, out checkCom)
						? checkCom
						: 1;
					// Unlike the two checks above, the default and the fallback here are 1; for
					// example, 3 becomes 1.
					if (X64CheckComponents > 2 || X64CheckComponents < 0)
					{
						X64CheckComponents = 1;
					}
					#endregion
				}
				else
				{
					// The message is the localized text followed by the quoted path. This
					// exception is caught just below, like any other.
					throw new System.Security.XmlSyntaxException(string.Format("{1} '{0}'", profileLocation, Messages.GetText("EXCEPTION_CONFFILE_ROOT")));
				}
			}
			catch (Exception ex)
			{
				// Only the message and the exception are logged. The object keeps the values
				// assigned before the failure and defaults for the rest.
				log.Fatal(ex.Message, ex);
			}
		}

		/// <summary>
		/// Reads value from xml node and converts it to Boolean.
		/// </summary>
		/// <param name="doc">The XML document tree.</param>
		/// <param name="settingName">Name of the setting to read boolean value.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		private bool ReadBoolValue(XElement doc, string settingName, bool defaultValue)
		{
			// Only an invalid setting name throws. A missing document or element, empty text, or
			// text that Convert.ToBoolean rejects (for example yes or 1) all return defaultValue.
			if (string.IsNullOrEmpty(settingName))
			{
				throw new ArgumentException("settingName can not be null or empty", "settingName");
			}

			if (doc == null)
			{
				return defaultValue;
			}

			XElement value = doc.Element(settingName);

			if (value == null)
			{
				return defaultValue;
			}

			string nodeValue = value.Value;

			if (string.IsNullOrEmpty(nodeValue))
			{
				return defaultValue;
			}

			bool converted;

			try
			{
				// Accepts true or false in any letter case, with surrounding white space ignored.
				converted = Convert.ToBoolean(nodeValue);
			}
			catch (Exception)
			{
				return defaultValue;
			}

			return converted;
		}
	}
}
