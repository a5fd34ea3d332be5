/*
 * Builds and maintains the package's Component table. Methods create component rows under several
 * naming and key-path schemes, load rows from a parsed package, and later delete, remove or repair
 * them. Many creation paths work through the Registry table first. They add a registry value to
 * serve as key path, add the component pointing at it, and then set that registry row's Component_
 * once the new component id exists. Each creation stores the new record in _addedRecord, and
 * callers that edit it through AddedRecord must do so right after the add.
 */
using System;
using System.Linq;
using System.Reflection;
using DataLayer;
using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using Tordadex.MsiEditor;
using Guid = MSILayer.ColumnDataTypes.Guid;

namespace BusinessLayer.Tables.Core
{
    class Component : IdentifierTable<ComponentRecord>, IParseMsiStrategy
    {
        #region Properties

        /// <summary>
        /// Record created by the most recent add. CreateDummyKeyPath and GetCurentUserComponent
        /// edit it right after their AddRecord call, so another add in between would redirect those
        /// edits.
        /// </summary>
        public ComponentRecord AddedRecord
        {
            get { return _addedRecord; }
        }

        public override string TableName
        {
            get { return @"Component"; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the stored identifier, which can differ from key. Keys over 72 characters are
        /// cut to 70 (80 becomes 70), while 71 or 72 characters stay whole. For a per-user
        /// directory, the passed keyPath is replaced by a new HKCU value under CurrentUserFiles,
        /// and the attributes come from the directory.
        /// </summary>
        public Identifier AddRecord(string key, Identifier directoryId, Identifier keyPath)
        {
            var needCheck = true;
            if (key.Length > 72)
            {
                key = key.Substring(0, 70);
            }

            //if component key already used then components table identificator will be 'key1'
            if (GeneralConfiguration.MSITemplate.Contains(key, false))
            {
                Log.DebugFormat(@"{0}: {1}", Messages.GetText("COMPONENT_ENCOUNTERED"), key);
                key += "1";

                needCheck = false;
            }

            //if  directory is not separate file then need compute key path in registry with per-user resources
            if (DB.Directory.IsPerUser(directoryId))
            {
                // The registry row is created before the component exists, so its Component_ link
                // is set further down once cid is known.
                keyPath = DB.Registry.AddRecord(
                    RegistryRoots.HKCU,
                    @"Software\[Manufacturer]\[ProductName]\CurrentUserFiles",
                    key,
                    @"1",
                    keyPath);
                // The suffix comes after the registry value is named. For example, key 'App' gives
                // value name 'App' and component key 'App_CU'.
                key += "_CU";
            }

            var attr = DB.Directory.GetComponentAttribute(directoryId);
            var cid = AddRecord(key, directoryId, keyPath, attr, needCheck);

            // for per-user resources update target Regisrty table record
            if (DB.Directory.IsPerUser(directoryId))
            {
                // Links the registry value created above to the component that uses it as key
                // path.
                DB.Registry[keyPath].Component_ = cid;
                if (!ProfileConfiguration.CurrentProfile.ExcludeUserFolderFromRemoveFileTable)
                {
                    DB.RemoveFile.AddRecord(DB.Directory[directoryId].DirRealName, cid, directoryId);
                }
            }

            return cid;
        }

        /// <summary>
        /// The key path is a new registry value named key under ...\RemoveFile, in HKCU when
        /// perUser is true and in HKLM when it is null or false. Keys are cut to 60 characters.
        /// Adding '1' and '_RemoveFile' (11 characters) gives at most 72, which passes the inner
        /// 72-character cut unchanged.
        /// </summary>
        public Identifier AddRecordRemoveDir(string key, Identifier directoryId, Identifier keyPath, bool? perUser = null)
        {
            var needCheck = true;
            if (key.Length > 60)
            {
                key = key.Substring(0, 60);
            }

            //if component key already used then components table identificator will be 'key1'
            if (GeneralConfiguration.MSITemplate.Contains(key, false))
            {
                Log.DebugFormat(@"{0}: {1}", Messages.GetText("COMPONENT_ENCOUNTERED"), key);
                key += "1";

                needCheck = false;
            }

            if (perUser != null && perUser.Value)
            {
                keyPath = DB.Registry.AddRecord(
                    RegistryRoots.HKCU,
                    @"Software\[Manufacturer]\[ProductName]\RemoveFile",
                    key,
                    @"1",
                    keyPath);
            }
            else
            {
                keyPath = DB.Registry.AddRecord(
                    RegistryRoots.HKLM,
                    @"Software\[Manufacturer]\[ProductName]\RemoveFile",
                    key,
                    @"1",
                    keyPath);
            }

            key += "_RemoveFile";
            var cid = AddRecord(key, directoryId, keyPath, ComponentAttributes.RegistryKeyPath, needCheck);

            DB.Registry[keyPath].Component_ = cid;

            return cid;
        }
        /// <summary>
        /// Same scheme as AddRecordRemoveDir, always in HKLM under ...\CreateDirectory with suffix
        /// '_Create'. Only keys over 62 characters are cut to 60, so a 62-character key stays whole
        /// and a 63-character key drops to 60.
        /// </summary>
        public Identifier AddRecordCreateDir(string key, Identifier directoryId, Identifier keyPath)
        {
            var needCheck = true;
            if (key.Length > 62)
            {
                key = key.Substring(0, 60);
            }

            //if component key already used then components table identificator will be 'key1'
            if (GeneralConfiguration.MSITemplate.Contains(key, false))
            {
                Log.DebugFormat(@"{0}: {1}", Messages.GetText("COMPONENT_ENCOUNTERED"), key);
                key += "1";

                needCheck = false;
            }

            keyPath = DB.Registry.AddRecord(RegistryRoots.HKLM,
                                            @"Software\[Manufacturer]\[ProductName]\CreateDirectory",
                                            key, "1", keyPath);

            key += "_Create";
            var cid = AddRecord(key, directoryId, keyPath, ComponentAttributes.RegistryKeyPath, needCheck);

            DB.Registry[keyPath].Component_ = cid;

            return cid;
        }
        /// <summary>
        /// Core insert behind the creation paths. It stores a record with an empty condition, sets
        /// _addedRecord and returns the identifier made by NewUniqueKey(key). The cut and template
        /// check here run again on keys that the wrappers have already adjusted.
        /// </summary>
        public Identifier AddRecord(string key, Identifier directoryId, Identifier keyPath, ComponentAttributes attributes,
            bool isCheckRestrictions)
        {
            if (key.Length > 72)
            {
                key = key.Substring(0, 70);
            }

            if (GeneralConfiguration.MSITemplate.Contains(key, false))
            {
                Log.DebugFormat(@"{0}: {1}", Messages.GetText("COMPONENT_ENCOUNTERED"), key);
                key += "1";
            }

            _addedRecord = new ComponentRecord(NewUniqueKey(key),
                                               new MSILayer.ColumnDataTypes.Guid(),
                                               directoryId, attributes,
                                               new MSILayer.ColumnDataTypes.Condition(string.Empty), keyPath);
            // The row is keyed by the record's own Component identifier, so the returned value is
            // the table key.
            this[_addedRecord.Component] = _addedRecord;

            return _addedRecord.Component;
        }

        public Identifier AddRecord(string key, Identifier directoryId, Identifier keyPath, ComponentAttributes attributes)
        {
            return AddRecord(key, directoryId, keyPath, attributes, true);
        }

        /// <summary>
        /// Creates a component in TARGETDIR with no key path. It then adds a registry value named
        /// fromName under regRoot\regKey and retargets the new record to it through _addedRecord,
        /// which that AddRecord call has just set. The component name is prefix + fromName.
        /// </summary>
        public Identifier CreateDummyKeyPath(string prefix, string fromName, RegistryRoots regRoot, string regKey)
        {
            var componentId = AddRecord(prefix + fromName, new Identifier("TARGETDIR", false), null);
            var regId = DB.Registry.AddRecord(regRoot, regKey, fromName, "1", componentId);
            _addedRecord.KeyPath = regId;
            _addedRecord.Attributes = ComponentAttributes.RegistryKeyPath;

            return componentId;
        }

        /// <summary>
        /// Returns one shared component per mode: 'Folder_CreatePerUser' in HKCU or
        /// 'Folder_CreatePerMachine' in HKLM, placed in TARGETDIR with a registry key path. The
        /// first call for a mode builds it. Later calls find the name in Keys and return it without
        /// touching the Registry table.
        /// </summary>
        public Identifier AddCreateDir(string key, Identifier directoryId, Identifier keyPath, bool perUser)
        {
            if (key.Length > 62)
            {
                key = key.Substring(0, 60);
            }

            if (GeneralConfiguration.MSITemplate.Contains(key, false))
            {
                Log.DebugFormat(@"{0}: {1}", Messages.GetText("COMPONENT_ENCOUNTERED"), key);
                key += "1";
            }

            if (perUser)
            {
                key = "Folder_CreatePerUser";
            }
            else
            {
                key = "Folder_CreatePerMachine";
            }

            if (!Keys.Contains(new Identifier(key, false)))
            {
                keyPath = DB.Registry.AddRecord(
                    perUser ? RegistryRoots.HKCU : RegistryRoots.HKLM,
                    @"Software\[Manufacturer]\[ProductName]\CreateDirectory",
                    key,
                    "1",
                    keyPath);

                // Built directly rather than through AddRecord, so no length or template checks
                // apply to the fixed name.
                _addedRecord = new ComponentRecord(
                    NewUniqueKey(key),
                    new MSILayer.ColumnDataTypes.Guid(),
                    Identifier.TARGETDIR,
                    ComponentAttributes.RegistryKeyPath,
                    new MSILayer.ColumnDataTypes.Condition(string.Empty),
                    keyPath);

                this[_addedRecord.Component] = _addedRecord;

                DB.Registry[keyPath].Component_ = _addedRecord.Component;

                return _addedRecord.Component;
            }
            else
            {
                return new Identifier(key, false);
            }
        }

        [Obsolete]
        public Identifier GetShortcutCUComponent()
        {
            var cid = ProfileConfiguration.CurrentProfile.UserPartComponentName;
            var aObj = new Identifier(cid, false);
            if (!DB.Component.ContainsKey(aObj))
            {
                var regId = DB.Registry.AddRecord(
                    RegistryRoots.HKCU,
                    @"Software\[Manufacturer]\[ProductName]\CurrentUserFiles",
                    cid,
                    "1",
                    Identifier.NULL);

                aObj = AddRecord(
                    cid,
                    Identifier.TARGETDIR,
                    regId,
                    ComponentAttributes.RegistryKeyPath);

                DB.Registry[regId].Component_ = aObj;
                var f = DB.Feature.ContainsKey(new Identifier(ProfileConfiguration.CurrentProfile.UserPartFeatureName, false))
                            ? DB.Feature[ProfileConfiguration.CurrentProfile.UserPartFeatureName].Feature
                            : DB.Feature.AddRecord(ProfileConfiguration.CurrentProfile.UserPartFeatureName);
                DB.FeatureComponent.AddRecord(f, aObj);
            }
            return aObj;
        }

        /// <summary>
        /// Finds or creates the profile's user-part component, using the x64 name when
        /// forX64Resource is true. When it is missing, the method adds an HKCU value with no
        /// component and creates the component in TARGETDIR keyed to that value. It then links the
        /// value back and attaches the component to the user-part feature, creating that feature
        /// first if needed.
        /// </summary>
        public Identifier GetCurentUserComponent(bool forX64Resource)
        {
            var cid = forX64Resource ? ProfileConfiguration.CurrentProfile.UserPartX64ComponentName : ProfileConfiguration.CurrentProfile.UserPartComponentName;
            var aObj = new Identifier(cid, false);
            if (!ContainsKey(aObj))
            {
                var regId = DB.Registry.AddRecord(
                    RegistryRoots.HKCU,
                    @"Software\[Manufacturer]\[ProductName]\CurrentUserFiles",
                    cid,
                    "1",
                    Identifier.NULL);

                aObj = AddRecord(
                    cid,
                    Identifier.TARGETDIR,
                    regId,
                    ComponentAttributes.RegistryKeyPath);

                DB.Registry[regId].Component_ = aObj;
                if (forX64Resource)
                {
                    // AddedRecord is still the record just created, so this marks the new
                    // component as 64-bit.
                    AddedRecord.Attributes |= ComponentAttributes.Win64;
                }
                var f = DB.Feature.ContainsKey(new Identifier(ProfileConfiguration.CurrentProfile.UserPartFeatureName, false))
                            ? DB.Feature[ProfileConfiguration.CurrentProfile.UserPartFeatureName].Feature
                            : DB.Feature.AddRecord(ProfileConfiguration.CurrentProfile.UserPartFeatureName);
                DB.FeatureComponent.AddRecord(f, aObj);
            }
            return aObj;
        }

        /// <summary>
        /// Loads each row of the package's component table, if present, by column position. Rows
        /// are marked RecordAction.Not, so they count as already present. An empty GUID column
        /// becomes a null ComponentId.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            var component = msi.Msi.GetTable(@"component");
            if (component != null)
            {
                foreach (MsiRow row in component.Rows)
                {
                    var componentName = row[0] as string;
                    var componentId = row[1] as string;
                    var directory = row[2] as string;
                    var attribute = (short) row[3];
                    var condition = row[4] as string;
                    var keyPath = row[5] as string;

                    var comp = new Identifier(componentName, false);
                    var newCompRecord = new ComponentRecord(
                        comp,
                        string.IsNullOrEmpty(componentId) ? null : new Guid(componentId),
                        new Identifier(directory, false),
                        (ComponentAttributes) attribute,
                        new Condition(condition),
                        new Identifier(keyPath, false)) {PersistAction = RecordAction.Not};

                    Add(comp, newCompRecord);
                }
            }
        }

        /// <summary>
        /// Marks the component Delete only when every reference is a FeatureComponent row or
        /// already marked Delete. A component with no references qualifies. The record stays in the
        /// table, and its FeatureComponent rows go through DeleteAllComponent. Otherwise nothing
        /// changes and the method returns false.
        /// </summary>
        public bool TryDeleteComponent(Identifier componentId)
        {
            if (componentId == null || string.IsNullOrEmpty(componentId.ToString()))
            {
                throw new ArgumentNullException(@"componentId");
            }

            if (!this.Any() || !ContainsKey(componentId))
            {
                throw new ArgumentException(
                    "DB.Component must contain component with id '" + (string)componentId + "'", "componentId");
            }

            var currentComponent = DB.Component[componentId];
            var componentReferences = DB.GetReferencesToComponent(componentId);

            if (!componentReferences.Any(item => !(item is FeatureComponentRecord) &&
                    (item.PersistAction != RecordAction.Delete)))
            {
                currentComponent.PersistAction = RecordAction.Delete;
                DB.FeatureComponent.DeleteAllComponent(componentId);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike TryDeleteComponent, this drops the record from the table. Only FeatureComponent
        /// rows and Registry rows flagged ToRemove may reference it. Any other reference, even one
        /// marked Delete, returns false. With no references, All is true and removal proceeds.
        /// </summary>
        public bool TryRemoveComponent(Identifier componentId)
        {
            if (componentId == null || string.IsNullOrEmpty(componentId.ToString()))
            {
                throw new ArgumentNullException(@"componentId");
            }

            if (!this.Any() || !ContainsKey(componentId))
            {
                throw new ArgumentException(
                    "DB.Component must contain component with id '" + (string)componentId + "'", "componentId");
            }

            var currentComponent = DB.Component[componentId];
            var componentReferences = DB.GetReferencesToComponent(componentId);

            //remove component only if only feature & registry tables has refrences to it
            if (componentReferences.All(item => item is FeatureComponentRecord ||
                (item is RegistryRecord && ((RegistryRecord)item).ToRemove)))
            {
                Remove(componentId);
                DB.FeatureComponent.RemoveAllComponent(componentId);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Examine, that all keypaths for existing component corresponds to actual component registry or filesystem
        /// records.
        /// If yes, then nothing needs to do. If No - attempt to assing from registry or filesystem will be made
        /// </summary>
        public bool ReplaceKeyPath(Identifier componentId)
        {
            if (componentId == null || string.IsNullOrEmpty(componentId.ToString()))
            {
                throw new ArgumentNullException(@"componentId");
            }

            if (!this.Any() || !ContainsKey(componentId))
            {
                throw new ArgumentException(
                    "DB.Component must contains component with id '" + (string)componentId + "'"
                    , "componentId");
            }

            var currentComponent = this[componentId];
            if (currentComponent.IsRegistryKeyPath)
            {
                // Continues when the key path value is either marked for deletion or flagged
                // ToRemove; otherwise the current key path stays valid.
                if (DB.Registry[currentComponent.KeyPath].PersistAction != RecordAction.Delete && !DB.Registry[currentComponent.KeyPath].ToRemove)
                {
                    return false;
                }

                if (TrySetRegistryKeyPath(currentComponent))
                {
                    return true;
                }

                if (TrySetFileKeyPath(currentComponent))
                {
                    // The flag was set in this branch, so XOR clears it and KeyPath now names a
                    // File row.
                    currentComponent.Attributes ^= ComponentAttributes.RegistryKeyPath;
                    return true;
                }
            }
            else
            {
                // A file key path stays valid unless its File row is marked Delete; ToRemove is
                // not checked here. File is searched first, then Registry.
                if (DB.File[currentComponent.KeyPath].PersistAction != RecordAction.Delete)
                {
                    return false;
                }

                if (TrySetFileKeyPath(currentComponent))
                {
                    return true;
                }

                if (TrySetRegistryKeyPath(currentComponent))
                {
                    currentComponent.Attributes |= ComponentAttributes.RegistryKeyPath;
                    return true;
                }
            }

            // Reached when no live row of this component can replace the stale key path, which is
            // then left unchanged.
            return false;
        }

        #region Fields

        private static readonly ILog Log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Replaced by each creation. AddCreateDir leaves it unchanged when the shared component
        /// already exists.
        /// </summary>
        private ComponentRecord _addedRecord;
        #endregion

        #endregion

        #region Helpers

        /// <summary>
        /// Takes the first File row, in enumeration order, that is not marked Delete and belongs to
        /// the component. It succeeds only when that row differs from the current key path. A
        /// record marked Not is promoted to Update, while other actions are kept.
        /// </summary>
        private static bool TrySetFileKeyPath(ComponentRecord component)
        {
            if (DB.File.Any())
            {
                var matchFile = DB.File.Values.FirstOrDefault(item =>
                    item.PersistAction != RecordAction.Delete && item.Component_ == component.Component);

                if (matchFile != null && matchFile.File != component.KeyPath)
                {
                    component.KeyPath = matchFile.File;

                    if (component.PersistAction == RecordAction.Not)
                    {
                        component.PersistAction = RecordAction.Update;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Registry counterpart of TrySetFileKeyPath. It also skips rows flagged ToRemove, matching
        /// the validity test in ReplaceKeyPath.
        /// </summary>
        private bool TrySetRegistryKeyPath(ComponentRecord component)
        {
            if (DB.Registry.Any())
            {
                var matchRegistry = DB.Registry.Values.FirstOrDefault(item =>
                    item.PersistAction != RecordAction.Delete && !item.ToRemove && item.Component_ == component.Component);

                if (matchRegistry != null && matchRegistry.Registry != component.KeyPath)
                {
                    component.KeyPath = matchRegistry.Registry;

                    if (component.PersistAction == RecordAction.Not)
                    {
                        component.PersistAction = RecordAction.Update;
                    }

                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
