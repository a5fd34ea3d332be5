/*
 * Records registry entries for removal in an installer table and cleans raw registry strings into
 * bare file paths. AddRecord derives a length-capped key, makes sure a matching HKLM registry
 * entry and a shared "RemoveRegistry" component exist in the DB tables, then stores the removal
 * row under that key. RegistryStringValue is a standalone string cleaner that does not touch any
 * table.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry.RemoveRegistry
{
    internal abstract class RemoveRegistryBase : IdentifierTable<RemoveRegistryRecord>
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static string DefaultRegistry = "registry_";
        public override string TableName
        {
            get { return "RemoveRegistry"; }
        }
        public Identifier AddRecord(RegistryRoots root, string regKey, string name)
        {
            // Only the text after the last backslash is kept; with no backslash LastIndexOf gives
            // -1, so the whole key is used, e.g. "Software\Vendor\Tools" gives "registry_Tools",
            // then capped at 70 characters.
            string regId = DefaultRegistry + regKey.Substring(regKey.LastIndexOf("\\") + 1);
            if (regId.Length > 70)
            {
                regId = regId.Substring(0, 70);
            }
            Identifier key = NewUniqueKey(regId);

            Identifier component = new Identifier("RemoveRegistry", false);
            Identifier vcomponent = null;
            // Matches key and value name case-insensitively, on HKLM only; a new HKLM entry is
            // added only when none matches, otherwise vcomponent stays null.
            bool b = DB.Registry.Values.Any(delegate(RegistryRecord record)
            {
                return
                    record.Root == RegistryRoots.HKLM &&
                    record.Key.ToString().ToLower().CompareTo(regKey.ToLower()) == 0 &&
                    record.Value.ToString().ToLower().CompareTo(name.ToLower()) == 0;
            });
            if (!b)
            {
                vcomponent = DB.Registry.AddRecord(RegistryRoots.HKLM, regKey, "RemoveRegistry", name, component);
            }
            // Every removal row shares this one component; it is created only on the first call,
            // with whatever vcomponent that call produced as its key path.
            if (!DB.Component.ContainsKey(component))
            {
                component = DB.Component.AddRecord("RemoveRegistry",
                                                   Identifier.TARGETDIR,
                                                   vcomponent);
                DB.Component.AddedRecord.Attributes = ComponentAttributes.RegistryKeyPath;
            }

            this[key] = new RemoveRegistryRecord(key, root, new RegPath(regKey), new Formatted(name), component);
            return key;
        }

        public string RegistryStringValue(string value)
        {
            string tmpString = "";

            // A null value throws here, before the try.
            value = value.Replace("\\\\", "\\");
            value = value.Replace("file:///", "");
            value = value.Replace("//", @"\");
            // Quotes become spaces and are trimmed away, so "\"C:\app\x.exe\" /run" reaches the
            // cuts below as "C:\app\x.exe  /run".
            value = value.Replace('"', ' ');
            value = value.Trim();
            try
            {
                tmpString = value.Replace("file:///", "");
                if (tmpString.StartsWith("\\"))
                {
                    tmpString = tmpString.Substring(1);
                }

                //*****  Если есть тип dll или exe то обрезать. *****
                int tmpChar = tmpString.LastIndexOf(".dll");
                // Cuts only when text follows the extension, turning the example above into
                // "C:\app\x.exe"; a match at index 0 or at the very end is left alone.
                if (tmpChar > 0 && tmpChar < tmpString.Length - 4)
                {
                    tmpString = tmpString.Substring(0, tmpChar + 4);
                }

                tmpChar = tmpString.LastIndexOf(".exe");
                if (tmpChar > 0 && tmpChar < tmpString.Length - 4)
                {
                    tmpString = tmpString.Substring(0, tmpChar + 4);
                }

                tmpChar = tmpString.LastIndexOf(",");
                // Drops a ",n" suffix only when the comma comes after the last backslash, so
                // "C:\app\icon,0" gives "C:\app\icon".
                if (tmpChar > tmpString.LastIndexOf(@"\"))
                {
                    tmpString = tmpString.Substring(0, tmpChar);
                }
            }
            catch (Exception e)
            {
                // On failure the error is logged and the partly cleaned tmpString is returned.
                _log.Error(string.Format("{0}\n {1}\n*************************************************************************\n", e.Message, value));
            }
            return tmpString;
        }
    }
}
