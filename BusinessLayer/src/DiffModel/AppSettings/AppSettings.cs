/*
 * Keeps the list of application settings (PropertyFound entries, written as AppSet elements) found
 * in a captured diff, along with two-way links between each setting and the registry values, INI
 * values and shortcut arguments it occurs in. Fill rebuilds the list from the profile properties,
 * the configured inclusion and exclusion regexes and the vendor MSI properties. For each match it
 * stores the property ID in the source item's ParamIDs and adds the source item to the property's
 * link lists. After loading, ReLink rebuilds those object links from the stored IDs, and Resolve
 * rewrites a linked string by swapping property values for bracketed names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel.Printers;
using BusinessLayer.TreeProcessing.ImportExport;

namespace BusinessLayer.DiffModel.AppSettings
{
    [XmlRoot("AppSettings")]
    public class AppSettings
    {
        /// <summary>
        /// Stripped from both ends of a matched value before it is compared or stored, so a padded
        /// or quoted "C:\App" and a bare C:\App end up as one property.
        /// </summary>
        private static readonly char[] trimChars = new []{' ', '\t', '"'};
        /// <summary>
        /// Matches any character outside U+0020 to U+D800, that is control characters below space
        /// or anything above U+D800; Fill skips a vendor MSI key or value that contains one.
        /// </summary>
        private static Regex ubnormalCharsRegexp = new Regex("[^\\u0020-\\uD800]", RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.Compiled);

		public AppSettings()
        {
            Properties = new List<PropertyFound>();
        }

        [XmlElement("AppSet")]
        public List<PropertyFound> Properties { get; set; }

        /// <summary>
        /// Returns the smallest non-negative integer, as an invariant-culture string, that no
        /// property uses as its ID; with IDs "0", "1" and "3" it tries 0, 1 and 2 and returns "2".
        /// Each try rescans the whole list.
        /// </summary>
        public string GeneratePropertyID()
        {
            int i = 0;
            while (Properties.Any(found => found.ID == i.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            {
                i++;
            }

            return i.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public void ReloadPredefinedProperties(ProfileConfiguration profile)
        {
            // Captured here and restored at the end, so reloading the predefined entries leaves
            // the document's change flag as it was.
            bool savePrevDiffFileState = DiffFile.IsChanged;
            Properties.RemoveAll(found => found.Type == PropertyFound.PropertyFoundType.Settings);
            // A profile property is skipped when a UserDefined entry already has its name, so user
            // entries win; inserting each at index 0 puts predefined entries at the front in
            // reverse profile order.
            foreach (var property in profile.Properties.Where(property => !Properties.Any(found => found.Type == PropertyFound.PropertyFoundType.UserDefined && found.Name == property.Name)))
            {
                Properties.Insert(0, new PropertyFound(this, property.Name, property.Value, PropertyFound.PropertyFoundType.Settings, "Predefined"));
            }
	        DiffFile.IsChanged = savePrevDiffFileState;
        }

        public void Fill(ProfileConfiguration profile, TRegistry registry, TLocalDrives localDrives, IEnumerable<Dictionary<string, string>> msiLogs)
        {
            // Clearing first makes Fill a full rebuild; profile properties go in before any scan,
            // so a scanned value equal to a profile value links to that entry instead of creating
            // a new one.
            Properties.Clear();

            foreach (var property in profile.Properties)
            {
                Properties.Add(new PropertyFound(this, property.Name, property.Value, PropertyFound.PropertyFoundType.Settings, "Predefined"));
            }

            // Only included, non-removed registry values are scanned; each returned property's ID
            // is stored on the value and the value joins the property's links, which is what
            // ReLink later restores.
            foreach (TRegValue value in registry.GetValues().Where(value => value.IsIncluded && value.State != State.Removed))
            {
                var found = CheckValueForAppSettings(profile, value.Name, value.Text);
                foreach (var prop in found)
                {
                    value.ParamIDs.Add(prop.ID);
                    prop.SourceTypes.Add(PropertyFound.PropertyFoundType.Hardcode);
                    prop.LinkedRegs.Add(value);
                }
            }
            foreach (TFile file in localDrives.GetFiles().Where(file => file.Type == FileType.Ini && file.IsIncluded && file.State != State.Removed))
            {
                foreach (TIniValue iniValue in file.IniValues)
                {
                    var found = CheckValueForAppSettings(profile, iniValue.Key, iniValue.Value);
                    foreach (var prop in found)
                    {
                        iniValue.ParamIDs.Add(prop.ID);
                        prop.SourceTypes.Add(PropertyFound.PropertyFoundType.Hardcode);
                        prop.LinkedInis.Add(iniValue);
                    }
                }
            }
            foreach (TShortcut shortcut in localDrives.GetShortcuts().Where(shortcut => shortcut.LnkFile.IsIncluded && shortcut.LnkFile.State != State.Removed))
            {
                foreach (var arg in shortcut.Arguments)
                {
                    // Shortcut arguments have no name, so rules applied to the value name test an
                    // empty string here.
                    var found = CheckValueForAppSettings(profile, string.Empty, arg.Value);
                    foreach (var prop in found)
                    {
                        arg.ParamIDs.Add(prop.ID);
                        prop.SourceTypes.Add(PropertyFound.PropertyFoundType.Hardcode);
                        prop.LinkedShortcutsArgs.Add(arg);
                    }
                }
            }
            foreach (var vendorMsi in SnapshotConfiguration.VendorMSIsProperties.Keys)
            {
                foreach (var key in SnapshotConfiguration.VendorMSIsProperties[vendorMsi].Keys)
                {
                    // Vendor MSI entries are added without checking for an existing equal value,
                    // with the MSI name as both group and MSI.
                    if (!ubnormalCharsRegexp.IsMatch(key) && !ubnormalCharsRegexp.IsMatch(SnapshotConfiguration.VendorMSIsProperties[vendorMsi][key]))
                    {
                        Properties.Add(new PropertyFound(this, key, SnapshotConfiguration.VendorMSIsProperties[vendorMsi][key], PropertyFound.PropertyFoundType.VendorMSI, vendorMsi) { MSI = vendorMsi });
                    }
                }
            }
        }

		public void ReLink(TRegistry registry, TLocalDrives localDrives)
		{
            // Restores each property's back-reference to this instance.
            foreach (var property in Properties)
            {
                property.AppSettings = this;
            }

            // Unlike Fill, no IsIncluded or State filter applies; a stored ID with no matching
            // property is skipped.
            foreach (TRegValue value in registry.GetValues())
            {
                foreach (var paramID in value.ParamIDs)
                {
                    var link = Properties.FirstOrDefault(found => found.ID == paramID);
                    if (link != null)
                    {
                        link.LinkedRegs.Add(value);
                    }
                }
            }
            foreach (TFile file in localDrives.GetFiles().Where(file => file.Type == FileType.Ini))
            {
                foreach (TIniValue iniValue in file.IniValues)
                {
                    foreach (var paramID in iniValue.ParamIDs)
                    {
                        var link = Properties.FirstOrDefault(found => found.ID == paramID);
                        if (link != null)
                        {
                            link.LinkedInis.Add(iniValue);
                        }
                    }
                }
            }
            foreach (TShortcut shortcut in localDrives.GetShortcuts())
            {
                foreach (var arg in shortcut.Arguments)
                {
                    foreach (var paramID in arg.ParamIDs)
                    {
                        var link = Properties.FirstOrDefault(found => found.ID == paramID);
                        if (link != null)
                        {
                            link.LinkedShortcutsArgs.Add(arg);
                        }
                    }
                }
            }
		}

        /// <summary>
        /// Replaces every occurrence of each linked property's value with its bracketed name: value
        /// C:\App\data with a linked property DATADIR = C:\App gives [DATADIR]\data. Properties
        /// with an empty name, such as newly found Hardcode ones, or an empty value are skipped;
        /// replacements run in list order, so an earlier one can change text a later value would
        /// have matched.
        /// </summary>
        public string Resolve(string value, ICanHaveAppSettings link)
        {
            var result = value;
            foreach (var appSetting in Properties)
            {
                if (!string.IsNullOrEmpty(appSetting.Name) && !string.IsNullOrEmpty(appSetting.Value) && link.ParamIDs.Contains(appSetting.ID))
                {
                    result = result.Replace(appSetting.Value, "[" + appSetting.Name + "]");
                }
            }
            return result;
        }

        /// <summary>
        /// Any exclusion rule matching its target (name or value, per AppliedTo) makes the input
        /// yield nothing. Otherwise a matching name rule takes the whole trimmed value, and a value
        /// rule takes each trimmed match. An existing property with that value is reused, else a
        /// new unnamed Hardcode one in the rule's group is appended to Properties. The result can
        /// list one property more than once when several rules hit the same text.
        /// </summary>
        private List<PropertyFound> CheckValueForAppSettings(ProfileConfiguration profile, string name, string value)
        {
            List<PropertyFound> result = new List<PropertyFound>();

            foreach (
                var appSettingsRegExp in
                    SnapshotConfiguration.AppSettingsRegExps.Where(exp => exp.Incl == ActionType.Exclusion))
            {
                if (appSettingsRegExp.RegExp.IsMatch(appSettingsRegExp.AppliedTo == AppliedToTypeForAppSetting.ValueName ? name : value))
                {
                    return result;
                }
            }

            foreach (var appSettingsRegExp in SnapshotConfiguration.AppSettingsRegExps.Where(exp => exp.Incl == ActionType.Inclusion))
            {
                MatchCollection matches =
                    appSettingsRegExp.RegExp.Matches(appSettingsRegExp.AppliedTo == AppliedToTypeForAppSetting.ValueName ? name : value);
                if (appSettingsRegExp.AppliedTo == AppliedToTypeForAppSetting.ValueName && matches.Count > 0)
                {
                    var found = Properties.FirstOrDefault(existing => existing.Value == value.Trim(trimChars));
                    if (found == null)
                    {
                        found = new PropertyFound(this, string.Empty, value.Trim(trimChars), PropertyFound.PropertyFoundType.Hardcode, appSettingsRegExp.Group);
                        Properties.Add(found);
                    }
                    result.Add(found);
                }
                else
                {
                    foreach (var match in matches)
                    {
                        var found = Properties.FirstOrDefault(existing => existing.Value == match.ToString().Trim(trimChars));
                        if (found == null)
                        {
                            found = new PropertyFound(this, string.Empty, match.ToString().Trim(trimChars), PropertyFound.PropertyFoundType.Hardcode, appSettingsRegExp.Group);
                            Properties.Add(found);
                        }
                        result.Add(found);
                    }
                }
            }
            return result;
        }
    }
}
