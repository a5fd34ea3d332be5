/*
 * Reads var elements from the source XML and writes Environment rows, but only when the
 * AddRegistry option is applied. Variables with incl="1" and an si other than "1" become rows.
 * Those under a user element get an HKCU marker registry value and a component keyed by it; the
 * others get a component with no key path. Their text is split on ';' into one row per part, and
 * each part passes through ValReplacement, which needs the FormattedHelper created at the start of
 * Parse. Variables with si="1" instead get a RemoveRegistry row for their name under the HKLM
 * system environment key.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Services.ParseStrategies
{
    /// <summary>
    /// Fills Environment table for \"MsiGenerator\" parse strategy
    /// </summary>
    class MsiGeneratorEnvironmentParseStrategy : EnvironmentBase, IEnvironmentParseStrategy
    {
        #region Fields

        private FormattedHelper _formattedHelper;

        #endregion

        #region Public Methods

        public void Parse(XDocument document)
        {
            // if AddRegistry option not applied - return
            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry)) return;

            if (document.Root == null) return;

            // Must be created before the loops, because ValReplacement reads it.
            _formattedHelper = new FormattedHelper(document.Root);

            var nodes = from node in document.Root.Descendants("var")
                       where node.Attribute("si") != null &&
                             node.Attribute("si").Value.CompareTo("1") != 0 &&
                             node.Attribute("incl") != null &&
                             node.Attribute("incl").Value.CompareTo("1") == 0
                       select node;
            foreach (var node in nodes)
            {
                // Every selected var must carry an id attribute, which seeds the component,
                // registry and row identifiers.
                string nodeId = node.Attribute("id").Value;

                var componentId = (Identifier)null;
                if (node.Parent != null && node.Parent.Name.ToString().Equals("user"))
                {
                    Identifier regIDKey = null;
                    componentId = new Identifier("Environment_" + nodeId + "_CU");
                    // Adds the HKCU marker value named after the id only when it is missing.
                    // Otherwise regIDKey stays null.
                    if (!DB.Registry.Values.Any(
                        record => record.Root == RegistryRoots.HKCU &&
                            ((UniqueIdentifier)record.Key).ToString().CompareTo(@"Software\[Manufacturer]\[ProductName]\Environment") == 0 &&
                            ((UniqueIdentifier)record.Name).ToString().CompareTo(nodeId) == 0))
                        regIDKey = DB.Registry.AddRecord(RegistryRoots.HKCU,
                          @"Software\[Manufacturer]\[ProductName]\Environment",
                          node.Attribute("id").Value, "1", null);
                    // For a new component, an existing marker is looked up, the component takes it
                    // as key path, and the marker is linked back to the component.
                    if (!DB.Component.ContainsKey(componentId))
                    {
                        if (regIDKey == null)
                            regIDKey = DB.Registry.Values.FirstOrDefault(
                                record => record.Root == RegistryRoots.HKCU &&
                                  ((UniqueIdentifier)record.Key).ToString().CompareTo(@"Software\[Manufacturer]\[ProductName]\Environment") == 0 &&
                                  ((UniqueIdentifier)record.Name).ToString().CompareTo(nodeId) == 0).Registry;
                        componentId = DB.Component.AddRecord("Environment_" + nodeId + "_CU",
                            (Identifier)"TARGETDIR",
                            regIDKey,
                            ComponentAttributes.RegistryKeyPath);
                        DB.Registry[regIDKey].Component_ = componentId;
                    }
                    else if (regIDKey != null)
                        DB.Registry[regIDKey].Component_ = componentId;
                }
                else
                {
                    // Variables outside a user element get a plain component, Environment_<id>,
                    // under TARGETDIR with default attributes.
                    componentId = DB.Component.AddRecord("Environment_" + nodeId,
                        (Identifier)"TARGETDIR", null, default(ComponentAttributes));
                }

                // A var without child elements keeps an empty text, so it yields one row whose
                // value is ValReplacement of an empty string.
                var valueText = "";
                var text = "";

                if (node.HasElements)
                {
                    var si = node.Attribute("si").Value;
                    // Maps the var's si to the case to read: "3" picks case si="2", "4" picks "4",
                    // and any other value picks "1". Without a matching case, the whole element
                    // text is used.
                    var srch = si == "3" ? "2" : si == "4" ? "4" : "1";

                    var el = node.Elements("case").FirstOrDefault(cv =>
                        cv.Attribute("si") != null && cv.Attribute("si").Value.CompareTo(srch) == 0);

                    text = el != null
                        ? el.Value.Trim().Replace("<![CDATA[", "").Replace("]]>", "")
                        : node.Value.Replace("<![CDATA[", "").Replace("]]>", "");
                }

                // Keeps the Windows Installer append ("[~];") and prepend (";[~]") markers so they
                // can be put back on every part.
                var valPrefix = text.StartsWith("[~];") ? "[~];" : "";
                var valPostfix = text.EndsWith(";[~]") ? ";[~]" : "";

                if (text.Contains(';'))
                {
                    // For example, "[~];C:\A;C:\B" splits into "[~]", "C:\A" and "C:\B". The
                    // marker part is skipped, giving two rows, "[~];" plus each converted path.
                    var vals = text.Split(';');
                    foreach (var val in vals)
                    {
                        if (!val.Contains("[~]") && !string.IsNullOrEmpty(val))
                        {
                            valueText = valPrefix + ValReplacement(val) + valPostfix;

                            var id = this.NewUniqueKey(nodeId);
                            // Under a machine element the name gets "*" for a system variable.
                            // "=-" sets the variable on install and removes it on uninstall.
                            var nm = ((node.Parent != null) && node.Parent.Name.ToString().Equals("machine")
                                ? "*=-"
                                : "=-") + node.Attribute("name").Value;
                            DB.Environment.Add(id, new EnvironmentRecord(id, nm, valueText, componentId));
                        }
                    }
                }
                else
                {
                    valueText = valPrefix + ValReplacement(text) + valPostfix;
                    var id = this.NewUniqueKey(nodeId);
                    var nm = ((node.Parent != null) && node.Parent.Name.ToString().Equals("machine")
                        ? "*=-"
                        : "=-") + node.Attribute("name").Value;
                    DB.Environment.Add(id, new EnvironmentRecord(id, nm, valueText, componentId));
                }
            }

            // Adding variable like PATH, used for this links
            nodes = from h in document.Root.Descendants("var")
                    where h.Attribute("si") != null &&
                    h.Attribute("si").Value.Equals("1", StringComparison.Ordinal) &&
                    h.Attribute("incl") != null &&
                    h.Attribute("incl").Value.Equals("1", StringComparison.Ordinal)
                    select h;
            // Variables with si="1" get no Environment row. Each gets a RemoveRegistry row for its
            // name under the HKLM system environment key instead.
            foreach (var node in nodes)
            {
                var nameval = node.Attribute("name").Value;
                DB.RemoveRegistry.AddRecord(RegistryRoots.HKLM,
                    @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", nameval);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Replace variables to msi service variables and set symbol var for full path.
        /// </summary>
        /// <param name="val">Attribute value parameter.</param>
        /// <returns>Return the correct value.</returns>
        private string ValReplacement(string val)
        {
            bool isPath = false;
            Identifier dirId = null;
            // A value ending in a backslash uses the short ParseString overload, which leaves
            // dirId null. Otherwise dirId may come back set.
            var nval = val.EndsWith(@"\") ? _formattedHelper.ParseString(val, null) : _formattedHelper.ParseString(val, null, false, out dirId, false, true, false);

            // A file reference becomes the component's directory property followed by the key.
            // With Directory INSTALLDIR, "[#File1]" gives "[INSTALLDIR]File1", and every "]" in
            // the rest is removed.
            if (dirId != null && nval.StartsWith("[#"))
            {
                nval = "[" + DB.Component[dirId].Directory + "]" + nval.Replace("[#", string.Empty).Replace("]", string.Empty);
            }
            // Only a value that ParseString left unchanged is tried as a path containing
            // environment folders.
            if (nval.CompareTo(val) == 0)
            {
                nval = PathParser.SetEnvToPath(nval, ref isPath, false);

                // For a non-path without a drive separator, a value equal to this machine's
                // computer name or user name becomes a Windows Installer environment reference. An
                // unset variable expands to empty and is ignored.
                if (!isPath && !nval.Contains(@":\"))
                {
                    var retvar = EnvironmentVariables.TryToExpandEnvVar("%COMPUTERNAME%");
                    if (!string.IsNullOrEmpty(retvar) && nval.CompareTo(retvar) == 0)
                    {
                        nval = "[%COMPUTERNAME]";
                    }

                    retvar = EnvironmentVariables.TryToExpandEnvVar("%USERNAME%");
                    if (!string.IsNullOrEmpty(retvar) && nval.CompareTo(retvar) == 0)
                    {
                        nval = "[%USERNAME]";
                    }
                }
            }

            return nval;
        }

        #endregion
    }
}
