/*
 * Converts between profile XML files and IProfileConfiguration objects. LoadProfile checks the
 * root, builds a ProfileData that keeps the parsed document, and fills each setting through the
 * Read helpers. Those helpers turn a missing, empty or unparsable value into the given default
 * and, for several settings, fall back to an older element name. SaveProfile starts from a copy of
 * the kept document, or from a fresh one, sets each simple element in place, and rebuilds the four
 * list elements whole. Older element names are only read and never written, so a saved file
 * carries the current names.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common;
using MsiGenerator.Configuration.Enums;

namespace MsiGenerator.Configuration
{
    /// <summary>
    /// Reads and writes build profiles. A profile is an XML file with a Profile root whose
    /// elements BusinessLayer.Configurations.ProfileConfiguration reads when a package is built;
    /// the same element names are used here, and a setting a file leaves out gets the default
    /// that the build would use.
    /// </summary>
    public static class ProfileManager
    {
        /// <summary>
        /// Checked against the root's local name on load, and used as the root of a profile saved
        /// without a loaded document.
        /// </summary>
        private const string RootName = "Profile";

        /// <summary>
        /// Reads the profile file at the path. A missing or malformed file throws.
        /// </summary>
        public static IProfileConfiguration LoadProfile(string path)
        {
            XDocument document = XDocument.Load(path);
            XElement root = document.Root;
            // Only the local name is compared, so a Profile root in a default XML namespace
            // passes. Its children then share that namespace, the un-namespaced lookups below find
            // nothing, and every setting takes its default.
            if (root == null || root.Name.LocalName != RootName)
            {
                throw new FormatException(string.Format("'{0}' is not a profile: its root is not {1}.", path, RootName));
            }

            // The profile keeps the document itself so that SaveProfile can carry over elements
            // this method does not read.
            var profile = new ProfileData(document);

            // ReadText treats an empty element like a missing one: an empty BasicMSIPath element
            // and no element both give the empty default.
            profile.ProfileTemplate = ReadText(root, "BasicMSIPath", string.Empty);
            profile.CompressionType = ReadCompressionType(root);
            // Text that bool.TryParse cannot read, such as yes or 1, also gives the default true.
            profile.IsAdminImage = ReadBool(root, "AdministrativeImage", true);

            // Without a Permissions element, the permissions object keeps the values its own
            // constructor gave it.
            XElement permissions = root.Element("Permissions");
            if (permissions != null)
            {
                profile.Permissions.PermissionCustomActionName = ReadText(permissions, "CAName", string.Empty);
                profile.Permissions.PermissionComponentName = ReadText(permissions, "ComponentName", string.Empty);
                profile.Permissions.PermissionInfFileLocation = ReadText(permissions, "InfFileLocation", string.Empty);
                profile.Permissions.PermissionInfFileName = ReadText(permissions, "InfFileName", string.Empty);
                profile.Permissions.UseIniFileGeneration = ReadBool(permissions, "UseIniFileGeneration", false);
                // ApplyToMsiType is stored as a number, matching what SaveProfile writes; a
                // missing or non-numeric value gives 0, which is InfFileCustomAction.
                profile.Permissions.SelectedApplyToMsi = (ApplyToMsiType)ReadInt(permissions, "ApplyToMsiType", 0);
                // ReadText's empty default keeps the text non-null, which ReadCaPosition needs for
                // its IndexOf search; empty text ends at BeforeInstallFinalize.
                profile.Permissions.SelectedPermissionCaPosition = ReadCaPosition(ReadText(permissions, "CAPosition", string.Empty));
            }

            // The comparison is exact and case-sensitive, so any text other than UseExisting,
            // including useexisting, gives CreateNew.
            profile.TransformFeatureBehavior = ReadText(root, "FeatureTypeForTransform", string.Empty) == TransformFeatureBehavior.UseExisting.ToString()
                ? TransformFeatureBehavior.UseExisting
                : TransformFeatureBehavior.CreateNew;
            profile.TransformPerMachineFeatureName = ReadText(root, "TransformFeaturePerMachineName", string.Empty);
            profile.TransformPerUserFeatureName = ReadText(root, "TransformFeaturePerUserName", string.Empty);
            // The six transform update flags default to true when missing or unparsable, unlike
            // the shortcut exclusions below.
            profile.IsTransformUpdateAddFiles = ReadBool(root, "TransformUpdateAddFiles", true);
            profile.IsTransformUpdateUpdateFiles = ReadBool(root, "TransformUpdateUpdateFiles", true);
            profile.IsTransformUpdateAddRegistry = ReadBool(root, "TransformUpdateAddRegistry", true);
            profile.IsTransformUpdateUpdateRegistry = ReadBool(root, "TransformUpdateUpdateRegistry", true);
            profile.IsTransformUpdateProperties = ReadBool(root, "TransformUpdateProperties", true);
            profile.IsTransformUpdateFeatures = ReadBool(root, "TransformUpdateFeatures", true);
            // Missing, empty or non-numeric text, or a number beyond int range, gives 0.
            profile.CodePage = ReadInt(root, "CodePage", 0);

            // An old profile has IsInstallAllShortcuts instead of AdvertizingShortcuts.
            profile.ShortcutsParseType = root.Element("AdvertizingShortcuts") != null
                ? ReadEnum(root, "AdvertizingShortcuts", ShortcutsParseType.AllShortcuts)
                : (ReadBool(root, "IsInstallAllShortcuts", false) ? ShortcutsParseType.AllShortcuts : ShortcutsParseType.None);
            profile.IsExcludeDesktopShortcuts = ReadBool(root, "ExcludeDesktop", false);
            profile.IsExcludeQuickLaunchShortcuts = ReadBool(root, "ExcludeQuickLaunch", false);
            profile.IsExcludeUninstallShortcuts = ReadBool(root, "ExcludeUninstall", false);

            // Each table flag falls back to the element name of older profiles.
            profile.UseAppIdTable = ReadBool(root, "IsFillAppId", ReadBool(root, "AppId", false));
            // The inner ReadBool is the outer one's default, so the newer name wins whenever it
            // parses. For example, IsFillClass False with Class True gives false, while a missing
            // or unparsable IsFillClass with Class True gives true.
            profile.UseClassTable = ReadBool(root, "IsFillClass", ReadBool(root, "Class", false));
            profile.UseProgIdTable = ReadBool(root, "IsFillProgID", ReadBool(root, "ProgId", false));
            profile.UseTypeLibTable = ReadBool(root, "IsFillTypeLib", ReadBool(root, "TypeLib", false));
            profile.UseExtensionTable = ReadBool(root, "IsFillExtension", ReadBool(root, "Extension", false));
            profile.UseMimeTable = ReadBool(root, "IsFillMIME", ReadBool(root, "MIME", false));
            profile.UseVerbTable = ReadBool(root, "IsFillVerb", ReadBool(root, "Verb", false));
            // Services, OdbcDataSources and UseMSIFileHash have no older name, and of these
            // Services alone defaults to true.
            profile.UseServicesTable = ReadBool(root, "Services", true);
            profile.UseOdbcDataSourceTable = ReadBool(root, "OdbcDataSources", false);
            profile.UseMsiFileHashTable = ReadBool(root, "UseMSIFileHash", false);
            // CheckForNET is the older name here; it is read only when IsCheckForAssemblies is
            // missing or unparsable.
            profile.IsCheckForNetAssemblies = ReadBool(root, "IsCheckForAssemblies", ReadBool(root, "CheckForNET", false));
            profile.IsAddActiveSetup = ReadBool(root, "AddActiveSetup", false);
            profile.IsExcludeEmptyUserFolder = ReadBool(root, "ExcludeEmptyUserFolder", true);
            profile.IsExcludeUserFolderFromRemoveFileTable = ReadBool(root, "ExcludeUserFolderFromRemoveFileTable", true);
            profile.PerUserComponentName = ReadText(root, "UserPartComponentName", string.Empty);
            profile.PerUserFeatureName = ReadText(root, "UserPartFeatureName", string.Empty);
            profile.PathToLog = ReadText(root, "PathToLog", string.Empty);
            profile.IsScanForMsm = ReadBool(root, "ScanForMsm", false);

            // Location elements without a Path attribute, or with an empty one, are skipped.
            // IsEnabled defaults to true when it is missing or unparsable, so a Location with only
            // a Path is enabled.
            XElement locations = root.Element("MsmPoolLocations");
            if (locations != null)
            {
                foreach (XElement location in locations.Elements("Location"))
                {
                    // The explicit string cast of a missing attribute gives null, which the next
                    // check catches.
                    string locationPath = (string)location.Attribute("Path");
                    if (!string.IsNullOrEmpty(locationPath))
                    {
                        profile.MsmPoolLocations.Add(new MsmPoolLocation { Path = locationPath, IsEnabled = ParseBool((string)location.Attribute("IsEnabled"), true) });
                    }
                }
            }

            // A Property without a Name is dropped, a missing Value becomes empty, and repeated
            // names are all kept in file order.
            XElement properties = root.Element("Properties");
            if (properties != null)
            {
                foreach (XElement property in properties.Elements("Property"))
                {
                    string name = (string)property.Attribute("Name");
                    if (!string.IsNullOrEmpty(name))
                    {
                        profile.Properties.Add(new ProfileProperty { Name = name, Value = (string)property.Attribute("Value") ?? string.Empty });
                    }
                }
            }

            // A missing Summary element leaves the five fields as the summary object was created;
            // inside the element, a missing entry gives an empty string.
            XElement summary = root.Element("Summary");
            if (summary != null)
            {
                profile.SummaryInfo.Author = ReadSummary(summary, SummaryId.Author);
                profile.SummaryInfo.Comments = ReadSummary(summary, SummaryId.Comments);
                profile.SummaryInfo.Keywords = ReadSummary(summary, SummaryId.Keywords);
                profile.SummaryInfo.Subject = ReadSummary(summary, SummaryId.Subject);
                profile.SummaryInfo.Title = ReadSummary(summary, SummaryId.Title);
            }

            XElement shortcuts = root.Element("ShortcutRegExp");
            if (shortcuts != null)
            {
                foreach (XElement shortcut in shortcuts.Elements("Shortcut"))
                {
                    // Type is parsed case-sensitively and Action case-insensitively, so Action
                    // exclusion in lower case is read, while a lower-case Type falls back; missing
                    // text attributes become empty strings.
                    RegExpType type;
                    ActionType action;
                    // A kind or action the editor does not know becomes a start menu black list
                    // rule or an exclusion.
                    profile.Shortcuts.Add(new ProfileShortcut
                    {
                        Type = Enum.TryParse((string)shortcut.Attribute("Type"), out type) ? type : RegExpType.StartMenuBlackList,
                        Action = Enum.TryParse((string)shortcut.Attribute("Action"), true, out action) ? action : ActionType.Exclusion,
                        AppliedTo = (string)shortcut.Attribute("AppliedTo") ?? string.Empty,
                        RegExp = (string)shortcut.Attribute("RegExp") ?? string.Empty,
                        Description = (string)shortcut.Attribute("Description") ?? string.Empty
                    });
                }
            }

            return profile;
        }

        /// <summary>
        /// Writes the profile to the path. A profile read by <see cref="LoadProfile"/> keeps the
        /// elements of its file that the editor does not change, also when it is saved under a new
        /// name.
        /// </summary>
        public static void SaveProfile(IProfileConfiguration profile, string path)
        {
            // Any other IProfileConfiguration, or a ProfileData without a usable document, is
            // written into a new document that holds only the elements set below.
            var data = profile as ProfileData;
            // The copy constructor clones the loaded document, so the kept original is never
            // changed and each save of the same profile starts from the file as it was read.
            XDocument document = data != null && data.Document != null && data.Document.Root != null
                ? new XDocument(data.Document)
                : new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(RootName));
            XElement root = document.Root;

            // SetElementValue updates the first element of that name in place, or appends a new
            // one at the end of the root. Given null it would remove the element, so each text is
            // coalesced to empty to keep the element present.
            root.SetElementValue("BasicMSIPath", profile.ProfileTemplate ?? string.Empty);
            root.SetElementValue("CompressType", profile.CompressionType.ToString());
            // Bools are written as true or false in lower case; ParseBool reads them back because
            // bool.TryParse ignores case.
            root.SetElementValue("AdministrativeImage", profile.IsAdminImage);

            // A missing Permissions element is created and appended so that its children can be
            // set.
            XElement permissions = root.Element("Permissions");
            if (permissions == null)
            {
                permissions = new XElement("Permissions");
                root.Add(permissions);
            }
            permissions.SetElementValue("CAName", profile.Permissions.PermissionCustomActionName ?? string.Empty);
            permissions.SetElementValue("ComponentName", profile.Permissions.PermissionComponentName ?? string.Empty);
            permissions.SetElementValue("InfFileLocation", profile.Permissions.PermissionInfFileLocation ?? string.Empty);
            permissions.SetElementValue("InfFileName", profile.Permissions.PermissionInfFileName ?? string.Empty);
            permissions.SetElementValue("UseIniFileGeneration", profile.Permissions.UseIniFileGeneration);
            // Written as the invariant number, for example DontApply as 1, which is what ReadInt
            // expects on load.
            permissions.SetElementValue("ApplyToMsiType", ((int)profile.Permissions.SelectedApplyToMsi).ToString(CultureInfo.InvariantCulture));
            // Written as the member name, for example BeforePublishProduct, which ReadCaPosition
            // accepts in its first branch.
            permissions.SetElementValue("CAPosition", profile.Permissions.SelectedPermissionCaPosition.ToString());

            // Written as the member name; on load only UseExisting is recognised, and CreateNew
            // falls to the same result as any other text.
            root.SetElementValue("FeatureTypeForTransform", profile.TransformFeatureBehavior.ToString());
            root.SetElementValue("TransformFeaturePerMachineName", profile.TransformPerMachineFeatureName ?? string.Empty);
            root.SetElementValue("TransformFeaturePerUserName", profile.TransformPerUserFeatureName ?? string.Empty);
            root.SetElementValue("TransformUpdateAddFiles", profile.IsTransformUpdateAddFiles);
            root.SetElementValue("TransformUpdateUpdateFiles", profile.IsTransformUpdateUpdateFiles);
            root.SetElementValue("TransformUpdateAddRegistry", profile.IsTransformUpdateAddRegistry);
            root.SetElementValue("TransformUpdateUpdateRegistry", profile.IsTransformUpdateUpdateRegistry);
            root.SetElementValue("TransformUpdateProperties", profile.IsTransformUpdateProperties);
            root.SetElementValue("TransformUpdateFeatures", profile.IsTransformUpdateFeatures);
            root.SetElementValue("CodePage", profile.CodePage.ToString(CultureInfo.InvariantCulture));

            // AdvertizingShortcuts is always written, so an older IsInstallAllShortcuts left in
            // the copied document is no longer read at the next load.
            root.SetElementValue("AdvertizingShortcuts", profile.ShortcutsParseType.ToString());
            root.SetElementValue("ExcludeDesktop", profile.IsExcludeDesktopShortcuts);
            root.SetElementValue("ExcludeQuickLaunch", profile.IsExcludeQuickLaunchShortcuts);
            root.SetElementValue("ExcludeUninstall", profile.IsExcludeUninstallShortcuts);

            // Only the newer table names are written; older names left in the copied document are
            // read again only if the newer element is missing or unparsable.
            root.SetElementValue("IsFillAppId", profile.UseAppIdTable);
            root.SetElementValue("IsFillClass", profile.UseClassTable);
            root.SetElementValue("IsFillProgID", profile.UseProgIdTable);
            root.SetElementValue("IsFillTypeLib", profile.UseTypeLibTable);
            root.SetElementValue("IsFillExtension", profile.UseExtensionTable);
            root.SetElementValue("IsFillMIME", profile.UseMimeTable);
            root.SetElementValue("IsFillVerb", profile.UseVerbTable);
            root.SetElementValue("Services", profile.UseServicesTable);
            root.SetElementValue("OdbcDataSources", profile.UseOdbcDataSourceTable);
            root.SetElementValue("UseMSIFileHash", profile.UseMsiFileHashTable);
            root.SetElementValue("IsCheckForAssemblies", profile.IsCheckForNetAssemblies);
            root.SetElementValue("AddActiveSetup", profile.IsAddActiveSetup);
            root.SetElementValue("ExcludeEmptyUserFolder", profile.IsExcludeEmptyUserFolder);
            root.SetElementValue("ExcludeUserFolderFromRemoveFileTable", profile.IsExcludeUserFolderFromRemoveFileTable);
            root.SetElementValue("UserPartComponentName", profile.PerUserComponentName ?? string.Empty);
            root.SetElementValue("UserPartFeatureName", profile.PerUserFeatureName ?? string.Empty);
            root.SetElementValue("PathToLog", profile.PathToLog ?? string.Empty);
            root.SetElementValue("ScanForMsm", profile.IsScanForMsm);

            // The list elements are rebuilt whole and put where the old ones stood, so a profile
            // loaded with three locations and edited down to two saves exactly two. A null Path is
            // saved as empty and dropped at the next load.
            ReplaceElement(root, new XElement("MsmPoolLocations",
                profile.MsmPoolLocations.Select(location => new XElement("Location",
                    new XAttribute("Path", location.Path ?? string.Empty),
                    new XAttribute("IsEnabled", location.IsEnabled)))));

            // A null Name is saved as empty and, as with locations, skipped when the profile is
            // loaded again.
            ReplaceElement(root, new XElement("Properties",
                profile.Properties.Select(property => new XElement("Property",
                    new XAttribute("Name", property.Name ?? string.Empty),
                    new XAttribute("Value", property.Value ?? string.Empty)))));

            // All five summary entries are written, empty values included, each in the Id and
            // Value form that ReadSummary searches.
            ReplaceElement(root, new XElement("Summary",
                SummaryElement(SummaryId.Author, profile.SummaryInfo.Author),
                SummaryElement(SummaryId.Comments, profile.SummaryInfo.Comments),
                SummaryElement(SummaryId.Keywords, profile.SummaryInfo.Keywords),
                SummaryElement(SummaryId.Subject, profile.SummaryInfo.Subject),
                SummaryElement(SummaryId.Title, profile.SummaryInfo.Title)));

            // Type and Action are written as enum names, which the TryParse calls in LoadProfile
            // read back.
            ReplaceElement(root, new XElement("ShortcutRegExp",
                profile.Shortcuts.Select(shortcut => new XElement("Shortcut",
                    new XAttribute("Type", shortcut.Type.ToString()),
                    new XAttribute("Action", shortcut.Action.ToString()),
                    new XAttribute("AppliedTo", shortcut.AppliedTo ?? string.Empty),
                    new XAttribute("RegExp", shortcut.RegExp ?? string.Empty),
                    new XAttribute("Description", shortcut.Description ?? string.Empty)))));

            document.Save(path);
        }

        /// <summary>
        /// Builds the Id and Value entry that ReadSummary looks up by the id's text.
        /// </summary>
        private static XElement SummaryElement(SummaryId id, string value)
        {
            return new XElement("SummaryInfo", new XAttribute("Id", id.ToString()), new XAttribute("Value", value ?? string.Empty));
        }

        /// <summary>
        /// Puts the element in the place of the root's element of the same name, or at the end.
        /// </summary>
        private static void ReplaceElement(XElement root, XElement element)
        {
            // Element finds only the first match, so only that one is replaced; LoadProfile
            // likewise reads only the first element of each name.
            XElement old = root.Element(element.Name);
            if (old != null)
            {
                old.ReplaceWith(element);
            }
            else
            {
                root.Add(element);
            }
        }

        /// <summary>
        /// CompressType, or in an old profile the first of the flags IsUncompressedFiles,
        /// IsCompress2InternalCab that is set, else a separate cab. A CompressType the build does
        /// not know means uncompressed files.
        /// </summary>
        private static CompressionType ReadCompressionType(XElement root)
        {
            // Enum.TryParse accepts a member name, case-sensitively, or any integer; IsDefined
            // then rejects numbers outside the enum, so 1 gives CompressedInMsi and 7 gives
            // Uncompressed.
            if (root.Element("CompressType") != null)
            {
                CompressionType type;
                return Enum.TryParse(root.Element("CompressType").Value, out type) && Enum.IsDefined(typeof(CompressionType), type)
                    ? type
                    : CompressionType.Uncompressed;
            }

            // For older flags, IsUncompressedFiles true wins over IsCompress2InternalCab, and a
            // profile with neither flag set gives CompressedInSepCab.
            if (ReadBool(root, "IsUncompressedFiles", false))
            {
                return CompressionType.Uncompressed;
            }

            return ReadBool(root, "IsCompress2InternalCab", false) ? CompressionType.CompressedInMsi : CompressionType.CompressedInSepCab;
        }

        /// <summary>
        /// A member name or number, or, as the package build reads it, any text naming the
        /// standard action; else before InstallFinalize.
        /// </summary>
        private static CustomActionPosition ReadCaPosition(string text)
        {
            CustomActionPosition position;
            // Accepts, for example, BeforePublishFeatures or 2; an undefined number such as 9 goes
            // on to the text search.
            if (Enum.TryParse(text, out position) && Enum.IsDefined(typeof(CustomActionPosition), position))
            {
                return position;
            }

            // Members are tried in declared order with Before stripped, matching
            // case-insensitively anywhere in the text. For example, InstallFinalize_CA gives
            // BeforeInstallFinalize, and publishcomponents gives BeforePublishComponents.
            foreach (CustomActionPosition candidate in Enum.GetValues(typeof(CustomActionPosition)))
            {
                // Substring removes six characters, on the assumption that every member name
                // starts with Before.
                if (text.IndexOf(candidate.ToString().Substring("Before".Length), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return candidate;
                }
            }

            return CustomActionPosition.BeforeInstallFinalize;
        }

        private static string ReadSummary(XElement summary, SummaryId id)
        {
            // The first SummaryInfo whose Id equals the id's text wins; a matching entry without a
            // Value attribute gives an empty string.
            XElement info = summary.Elements("SummaryInfo").FirstOrDefault(element => (string)element.Attribute("Id") == id.ToString());
            return info != null ? (string)info.Attribute("Value") ?? string.Empty : string.Empty;
        }

        private static string ReadText(XElement parent, string name, string defaultValue)
        {
            XElement element = parent.Element(name);
            // Value joins all descendant text and is not trimmed, so spaces around a non-blank
            // value are kept.
            return element != null && !string.IsNullOrEmpty(element.Value) ? element.Value : defaultValue;
        }

        private static bool ReadBool(XElement parent, string name, bool defaultValue)
        {
            XElement element = parent.Element(name);
            // A present but empty element reaches ParseBool with empty text, so it also gets the
            // default.
            return element != null ? ParseBool(element.Value, defaultValue) : defaultValue;
        }

        private static bool ParseBool(string value, bool defaultValue)
        {
            bool result;
            // Trim lets text with spaces around True parse; text such as 1, yes or on is not a
            // bool for TryParse and gives the default.
            return !string.IsNullOrEmpty(value) && bool.TryParse(value.Trim(), out result) ? result : defaultValue;
        }

        private static int ReadInt(XElement parent, string name, int defaultValue)
        {
            int result;
            // NumberStyles.Integer allows surrounding spaces and a sign, so -1 parses; empty text
            // from ReadText, or a value too big for int, gives the default.
            return int.TryParse(ReadText(parent, name, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Reads a member name or number of the enum; anything else gives the default.
        /// </summary>
        private static TEnum ReadEnum<TEnum>(XElement parent, string name, TEnum defaultValue) where TEnum : struct
        {
            TEnum result;
            // The parse is case-sensitive, so allshortcuts gives the default, and IsDefined
            // rejects numbers such as 5 that name no member.
            return Enum.TryParse(ReadText(parent, name, string.Empty), out result) && Enum.IsDefined(typeof(TEnum), result) ? result : defaultValue;
        }
    }
}
