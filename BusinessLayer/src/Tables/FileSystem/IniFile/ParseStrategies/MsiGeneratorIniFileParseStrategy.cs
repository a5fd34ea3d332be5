using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;
using log4net;

namespace BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies
{
    internal class MsiGeneratorIniFileParseStrategy : IniFileBase, IIniFileParseStrategy
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Identifier iniFileComponentPerUser = new Identifier("IniFile_Component_PerUser", false);
        private Identifier iniFileComponentPerMachine = new Identifier("IniFile_Component_PerMachine", false);
        private bool isSetIniFileComponentPerUser;
        private bool isSetIniFileComponentPerMachine;

        /// <summary>
        /// This builds a backslash-joined path by walking up through file and nested dir elements.
        /// The path attribute of the outermost dir is the root, and an element that is neither file
        /// nor dir yields an empty string.
        /// </summary>
        private string GetFullIniPathFromXElement(XElement node)
        {
            if (node.Name.ToString().ToLower() == "file")
            {
                return GetFullIniPathFromXElement(node.Parent) + "\\" + node.Attribute("name").Value;
            }
            if (node.Name.ToString().ToLower() == "dir")
            {
                if (node.Parent.Name.ToString().ToLower() == "dir")
                {
                    return GetFullIniPathFromXElement(node.Parent) + "\\" + node.Attribute("path").Value;
                }
                return node.Attribute("path").Value;
            }
            return string.Empty;
        }

        public void Parse(XDocument document)
        {
            Log.DebugFormat("--->>> inside MsiGeneratorIniFileParseStrategy Parse method------->>>>>>");

            if (document.Root == null)
            {
                return; // no ini files
            }

            var iniFilesWithAddedValues = new List<IniFileInfo>();
            var iniFilesWithDeletedValues = new List<IniFileInfo>();

            var formattedHelper = new FormattedHelper(document.Root);
            Log.DebugFormat("------>>> begin Parsing of difference file region------->>>>>>");
            Log.DebugFormat("--------->>> before creating files variable------->>>>>>");
            // Only file elements with incl="1" and an si attribute present and not "1" are
            // processed. A missing si excludes the file.
            IEnumerable<XElement> files = from XElement element in document.Root.Descendants("file")
                                          let si = element.Attribute("si")
                                          let incl = element.Attribute("incl")
                                          where incl != null && incl.Value == "1" && (si != null && si.Value != "1")
                                          select element;
            Log.DebugFormat("--------->>>after creating files variable------->>>>>>");
            Log.DebugFormat("--------->>> before foreach (var file in files)------->>>>>>");
            foreach (var file in files)
            {
                //    <file name="test.ini" languages="1033">
                //      <values action="changed" section="Info2" key="Name" value="TEST2" newValue="TEST5"/>

                string name = file.Attribute("name").Value;
                // The name is split at the last dot, and the extension passed on keeps the dot.
                // Names without a dot are skipped.
                int pos = name.LastIndexOf(".", StringComparison.Ordinal);
                if (pos >= 0 && SnapshotConfiguration.CheckFileRegExp("ini", name.Substring(0, pos), name.Substring(pos)))
                {
                    if (file.HasElements)
                    {
                        bool addBlock = false;
                        bool delBlock = false;

                        var addSections = new List<SectionInfo>();
                        var delSections = new List<SectionInfo>();

                        Log.DebugFormat("------------>>> before foreach (var ini in file.Elements(\"values\"))------->>>>>>");
                        foreach (var ini in file.Elements("values"))
                        {
                            string action = ini.Attribute("action").Value;
                            string appParamId = ini.Attribute("app_param_id") != null ? ini.Attribute("app_param_id").Value : string.Empty;
                            var attribute = ini.Attribute("actionType");

                            // A value goes to the delete list if it was deleted, or if it changed
                            // with actionType "subtracted". For subtracted values, the removed
                            // part (difference) is recorded. Everything else goes to the add list.
                            if (action.Equals("deleted", StringComparison.InvariantCultureIgnoreCase) ||
                                (action.Equals("changed", StringComparison.InvariantCultureIgnoreCase) &&
                                attribute != null && attribute.Value.Equals("subtracted", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                delBlock = true;

                                string value = action.Equals("changed", StringComparison.InvariantCultureIgnoreCase) ? ini.Attribute("difference").Value : ini.Attribute("value").Value;
                                SectionInfo sectionInfo = new SectionInfo
                                                              {
                                                                  Name = new Formatted(ini.Attribute("section").Value),
                                                                  Key = new Formatted(ini.Attribute("key").Value),
                                                                  Value = new Formatted(formattedHelper.ParseString(value, appParamId)),
                                                                  Action = action.Equals("deleted", StringComparison.InvariantCultureIgnoreCase) ? IniFileActions.Removed : IniFileActions.Subtracted
                                                              };
                                delSections.Add(sectionInfo);
                            }
                            else
                            {
                                addBlock = true;

                                var actionIni = IniFileActions.New;
                                var iniValue = action.CompareTo("changed") == 0 ? ini.Attribute("newValue").Value : ini.Attribute("value").Value;
                                // For appended values, only the difference attribute is written,
                                // and the action becomes Append.
                                if (attribute != null && attribute.Value.CompareTo("appended") == 0)
                                {
                                    actionIni = IniFileActions.Append;
                                    iniValue = ini.Attribute("difference").Value;
                                }
                                Formatted value = new Formatted(formattedHelper.ParseString(iniValue, appParamId));
                                SectionInfo sectionInfo = new SectionInfo
                                                              {
                                                                  Name = new Formatted(ini.Attribute("section").Value),
                                                                  Key = new Formatted(ini.Attribute("key").Value),
                                                                  Value = value,
                                                                  Action = actionIni,
                                                                  IsHardcodeReplaced = value.ToString() != iniValue
                                                              };
                                addSections.Add(sectionInfo);
                            }
                        }
                        Log.DebugFormat("------------>>> after foreach (var ini in file.Elements(\"values\"))------->>>>>>");
                        if (addBlock)
                        {
                            // One file can produce both an add entry and a delete entry, each
                            // holding only its own sections.
                            var iniFile = new IniFileInfo { Path = GetFullIniPathFromXElement(file.Parent), FileName = file.Attribute("name").Value, Sections = addSections };
                            iniFilesWithAddedValues.Add(iniFile);
                        }
                        if (delBlock)
                        {
                            var iniFile = new IniFileInfo { Path = GetFullIniPathFromXElement(file.Parent), FileName = file.Attribute("name").Value, Sections = delSections };
                            iniFilesWithDeletedValues.Add(iniFile);
                        }
                    }
                }
            }
            Log.DebugFormat("--------->>>after foreach (var file in files)------->>>>>>");
            Log.DebugFormat("------>>> end Parsing of difference file region------->>>>>>");

            Log.DebugFormat("------>>> begin Setting IniFiles table region------->>>>>>");
            foreach (IniFileInfo ini in iniFilesWithAddedValues)
            {
                // This file name is skipped in both loops, compared ignoring case.
                if (ini.FileName.Equals("appdeployrepackager.ini", StringComparison.InvariantCultureIgnoreCase)) continue;

                var component = new Identifier(string.Empty, false);
                bool dirIsNew = false;
                string iniDir = ini.Path.ToLower();
                var dir = DB.Directory.GetDirectoryByPath(iniDir);

                Identifier directoryId;
                if (dir != null)
                {
                    directoryId = dir.DirectoryId;
                }
                else
                {
                    // A missing directory is created only when AddFiles is applied. Otherwise the
                    // whole file is skipped.
                    if (!DB.IsOptionApplied(TransformUpdate.AddFiles)) continue;
                    directoryId = DB.Directory.AddRecord(ini.Path);
                    dirIsNew = true;
                }

                Filename fileName = ShortNamesHelper.GetComplexFileName(ini.FileName, directoryId);
                foreach (SectionInfo section in ini.Sections)
                {
                    Formatted sectionKey = section.Key;
                    Formatted value = section.Value;
                    // A property is considered when either the key or a non-empty value matches
                    // the app-setting patterns. The value is checked only if the key did not
                    // match.
                    bool addValueProperty = SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.ValueName, sectionKey.ToString());
                    if (!addValueProperty && !string.IsNullOrEmpty(value.ToString()))
                    {
                        addValueProperty = SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.ValueContent, value.ToString());
                    }
                    List<Identifier> iniFileDirs = DB.Directory.GetDirectoriesByPath(ini.Path).Select(directoryRecord => directoryRecord.DirectoryId).ToList();
                    // An existing row counts as a match only if its directory is one of the
                    // directories resolved for this path, its long file name and section match
                    // ignoring case, its key equals the key after reserved symbols are removed,
                    // and it is marked RecordAction.Delete.
                    var row = Values.FirstOrDefault(rowIni => iniFileDirs.Any(identifier => identifier.Equals(rowIni.DirProperty)) &&
                        rowIni.FileName.Long.Equals(fileName.Long, StringComparison.InvariantCultureIgnoreCase) &&
                        rowIni.Section.ToString().Equals(section.Name.ToString(), StringComparison.InvariantCultureIgnoreCase) &&
                        rowIni.Key.ToString() == RemoveReservedSymbols(sectionKey.ToString()).ToString() && rowIni.PersistAction == RecordAction.Delete);

                    // Properties are made only for non-empty values, and only when the Properties
                    // option is applied.
                    if (addValueProperty && !string.IsNullOrEmpty(value.ToString()) && DB.IsOptionApplied(TransformUpdate.Properties))
                    {
                        // Values whose text was already changed by FormattedHelper.ParseString
                        // keep that text, and no extra property is made for them.
                        if (!section.IsHardcodeReplaced)
                        {
                            string propertyName = string.Format("{0}{1}_{2}_{3}",
                                ProfileConfiguration.CurrentProfile.AppSettingsPrefix,
                                DB.Property[new Identifier("ProductName")].Value,
                                section.Name,
                                section.Key).ToUpper();
                            // Names longer than 72 characters are cut to their first 70, so an
                            // 80-character name becomes 70 characters while a name of exactly 72
                            // is kept. NewUniqueKey then derives the final identifier from the cut
                            // name.
                            if (propertyName.Length > 72)
                            {
                                propertyName = propertyName.Substring(0, 70);
                            }
                            Identifier propertyAppId = DB.Property.NewUniqueKey(propertyName);
                            DB.Property.AddRecord(propertyAppId, section.Value.ToString());
                            // From here on the row stores a reference to the new property in
                            // square brackets instead of the literal value. The property itself
                            // keeps the original value.
                            value = new Formatted(string.Format("[{0}]", propertyAppId));
                        }
                    }

                    // A row for a newly created directory is never updated, even if a match was
                    // found. It falls through to being added when AddFiles is applied.
                    if (!dirIsNew && row != null)
                    {
                        if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                        {
                            // The update uses section.Value, not the property reference built
                            // above.
                            UpdateIniFileRecord(row, section.Value, section.Action);
                        }
                    }
                    else if (DB.IsOptionApplied(TransformUpdate.AddFiles))
                    {
                        if (component.ToString().Equals("id"))
                        {
                            component = CreateOrCheckComponent(ini, directoryId);
                        }
                        Identifier record = NewUniqueKey(ini.FileName);
                        // The stored value is passed through StringParsing,
                        // PathParser.CorrectsKeys for the component, and RemoveReservedSymbols, in
                        // that order. The key is also stripped of reserved symbols, so it matches
                        // the lookup above.
                        var newRow = new IniFileRecord(record, fileName, directoryId, section.Name, RemoveReservedSymbols(sectionKey.ToString()), RemoveReservedSymbols(PathParser.CorrectsKeys(StringParsing(value.ToString()), component)), section.Action, component);
                        this[newRow.IniFile] = newRow;
                    }
                }
            }
            Log.DebugFormat("------>>> end Setting IniFiles table region------->>>>>>");

            Log.DebugFormat("------>>> begin Setting RemoveIniFiles table region------->>>>>>");
            foreach (IniFileInfo ini in iniFilesWithDeletedValues)
            {
                if (ini.FileName.ToLower() == "appdeployrepackager.ini") continue;

                bool dirIsNew = false;
                var componentName = new Identifier(string.Empty, false);
                string iniDir = ini.Path.ToLower();

                // A directory matches in one of two ways. If it has SubDir set, its full path must
                // equal the ini path. If it does not, the ini path only has to be its path or a
                // folder below it. The first match in enumeration order is used.
                var directories = DB.Directory.Values.Where(dir => dir.SubDir && DB.Directory.GetPath(dir.DirectoryId).ToLower().CompareTo(iniDir) == 0 ||
                                                                   (!dir.SubDir && (iniDir + "\\").StartsWith(DB.Directory.GetPath(dir.DirectoryId).ToLower().TrimEnd('\\') + "\\")));
                Identifier directoryId;
                if (directories.Any())
                {
                    directoryId = directories.FirstOrDefault().DirectoryId;
                }
                else
                {
                    // Unlike the add loop, a missing directory is always added here, whatever the
                    // AddFiles option says.
                    directoryId = DB.Directory.AddRecord(ini.Path);
                    dirIsNew = true;
                }
                Filename fileName = ShortNamesHelper.GetComplexFileName(ini.FileName, directoryId);
                foreach (SectionInfo section in ini.Sections)
                {
                    Formatted sectionKey = section.Key;
                    Formatted value = section.Value;
                    bool deleteValueProperty = SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.ValueName, sectionKey.ToString());
                    if (!deleteValueProperty && !string.IsNullOrEmpty(value.ToString()))
                    {
                        deleteValueProperty = SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.ValueContent, value.ToString());
                    }
                    if (deleteValueProperty && !string.IsNullOrEmpty(value.ToString()) && DB.IsOptionApplied(TransformUpdate.Properties))
                    {
                        string propertyName = string.Format("{0}{1}_{2}_{3}",
                                ProfileConfiguration.CurrentProfile.AppSettingsPrefix,
                                DB.Property[new Identifier("ProductName")].Value,
                                section.Name,
                                section.Key).ToUpper();
                        if (propertyName.Length > 72)
                        {
                            propertyName = propertyName.Substring(0, 70);
                        }
                        // The unique key comes from this ini table's NewUniqueKey, not
                        // DB.Property.NewUniqueKey as in the add loop.
                        Identifier propertyAppId = NewUniqueKey(propertyName);
                        DB.Property.AddRecord(propertyAppId, section.Value.ToString());
                        value = new Formatted(string.Format("[{0}]", propertyAppId));
                    }

                    if (!dirIsNew && DB.IsOptionApplied(TransformUpdate.UpdateFiles))
                    {
                        // Unlike the add loop, this match compares the directory path directly,
                        // compares the long file name and the section case-sensitively, and
                        // requires the row to be marked RecordAction.Delete.
                        Func<KeyValuePair<Identifier, IniFileRecord>, bool> dbRow = (row => DB.Directory.GetPath(row.Value.DirProperty).Equals(ini.Path, StringComparison.InvariantCultureIgnoreCase) &&
                                                                                        row.Value.FileName.Long.Equals(fileName.Long) && row.Value.Section.ToString() == section.Name.ToString() &&
                                                                                        row.Value.Key.ToString() == RemoveReservedSymbols(sectionKey.ToString()).ToString() &&
                                                                                        row.Value.PersistAction == RecordAction.Delete);

                        IniFileBase ifrIniFileBase = DB.IniFile;
                        var record = ifrIniFileBase.FirstOrDefault(dbRow);

                        if (record.Value != null)
                        {
                            // The matching row is marked for removal rather than adding a
                            // RemoveIniFile entry, and `continue` skips the RemoveIniFile step for
                            // this section.
                            record.Value.PersistAction = RecordAction.Delete;//IF corresponding undo IF exist - remove undo IF & keep component

                            var references = DB.GetReferencesToComponent(record.Value.Component);

                            // The component is marked for removal only when
                            // GetReferencesToComponent returns nothing for it.
                            if (references.Any() == false) //IF no IFs associated, remove component
                            {
                                DB.Component[record.Value.Component].PersistAction = RecordAction.Delete; //Remove RF&IF reference
                            }

                            continue;
                        }
                    }
                    // Mst packages get no RemoveIniFile row. For them the only effect of a
                    // deletion is the marking above.
                    if (DB.PackageType != PackageType.Mst)
                    {
                        if (componentName.ToString().Equals("id"))
                        {
                            componentName = CreateOrCheckComponent(ini, directoryId);
                        }
                        DB.RemoveIniFile.AddRecord(ini.FileName, fileName, directoryId, section.Name, RemoveReservedSymbols(sectionKey.ToString()), RemoveReservedSymbols(value.ToString()), section.Action, componentName);
                    }
                }
            }
            Log.DebugFormat("--->>> end MsiGeneratorIniFileParseStrategy Parse method------->>>>>>");
            Log.DebugFormat("------>>> end Setting RemoveIniFiles table region------->>>>>>");
        }

        private Identifier CreateOrCheckComponent(IniFileInfo ini, Identifier directoryId)
        {
            Identifier component = new Identifier(ini.FileName, false);

            // One shared component serves each scope, per-user or per-machine. The choice depends
            // on whether the target directory is per-user, and the result is cached in the isSet
            // flags so the lookup or creation happens once per scope.
            if (DB.Directory.IsPerUser(directoryId))
            {
                component = iniFileComponentPerUser;

                if (!isSetIniFileComponentPerUser)
                {
                    // An existing component with a registry key path under HKCU, marked Create, is
                    // reused before a new one is made.
                    var registryRecords = DB.Component.Values.Where(comp =>
                        comp.Attributes == ComponentAttributes.RegistryKeyPath &&
                        DB.Registry[comp.KeyPath].Root == RegistryRoots.HKCU &&
                        comp.PersistAction == RecordAction.Create);
                    ComponentRecord rec = registryRecords.FirstOrDefault();
                    if (rec != null)
                    {
                        iniFileComponentPerUser = rec.Component;
                        component = iniFileComponentPerUser;
                        isSetIniFileComponentPerUser = true;
                    }
                    else
                    {
                        CreateComponent(true);
                        component = iniFileComponentPerUser;
                        isSetIniFileComponentPerUser = true;
                    }
                }
            }
            else
            {
                component = iniFileComponentPerMachine;

                if (!isSetIniFileComponentPerMachine)
                {
                    // This is the same reuse as for per-user, but under HKLM. Components whose
                    // KeyPath is null or empty are filtered out before the Registry lookup.
                    var registryRecords = DB.Component.Values.Where(comp =>
                        comp.Attributes == ComponentAttributes.RegistryKeyPath &&
                        !String.IsNullOrEmpty((string) comp.KeyPath) &&
                        DB.Registry[comp.KeyPath].Root == RegistryRoots.HKLM &&
                        comp.PersistAction == RecordAction.Create);
                    ComponentRecord rec = registryRecords.FirstOrDefault();
                    if (rec != null)
                    {
                        iniFileComponentPerMachine = rec.Component;
                        component = iniFileComponentPerMachine;
                        isSetIniFileComponentPerMachine = true;
                    }
                    else
                    {
                        CreateComponent(false);
                        component = iniFileComponentPerMachine;
                        isSetIniFileComponentPerMachine = true;
                    }
                }
            }
            return component;
        }

        private void CreateComponent(bool isPerUser)
        {
            Identifier registryRecord = new Identifier(string.Empty, false);
            Identifier component;
            if (isPerUser)
            {
                // The field is replaced by a unique key derived from it, so any later use of the
                // field refers to the created component.
                iniFileComponentPerUser = NewUniqueKey(iniFileComponentPerUser);
                component = iniFileComponentPerUser;
            }
            else
            {
                iniFileComponentPerMachine = NewUniqueKey(iniFileComponentPerMachine);
                component = iniFileComponentPerMachine;
            }
            // The component's key path is a registry value under DummyKey with value "1", in HKCU
            // or HKLM by scope.
            registryRecord = DB.Registry.AddRecord(isPerUser ? RegistryRoots.HKCU : RegistryRoots.HKLM, DummyKey, Identifier.TARGETDIR, "1", registryRecord);
            Identifier cr = DB.Component.AddRecord(component, Identifier.TARGETDIR, registryRecord, ComponentAttributes.RegistryKeyPath, true);
            // The registry row is linked back to the component created for it.
            DB.Registry[registryRecord].Component_ = cr;
        }

        /// <summary>
        /// This returns true if the value or the action differs. Either change marks the row
        /// Modify, and an identical row is left untouched.
        /// </summary>
        private bool UpdateIniFileRecord(IniFileRecord iniFileInMsi, Formatted value, IniFileActions action)
        {
            bool result = false;
            // Values are compared by their string form.
            if (iniFileInMsi.Value.ToString() != value.ToString())
            {
                iniFileInMsi.Value = value;
                iniFileInMsi.PersistAction = RecordAction.Update;
                result = true;
            }
            if (iniFileInMsi.Action != action)
            {
                iniFileInMsi.Action = action;
                iniFileInMsi.PersistAction = RecordAction.Update;
                result = true;
            }
            return result;
        }
    }
}
