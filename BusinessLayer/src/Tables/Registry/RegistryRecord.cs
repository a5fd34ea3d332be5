using System;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// One row of the Registry table. Besides the columns it keeps the captured name and value
    /// (RealName, RealValue, RealValueCut), the component attributes the value asks for, and, for
    /// rows read from a package, the raw column text next to the resolved one.
    /// </summary>
    internal class RegistryRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Resolved Key, Name and Value at the time the raw text was stored in the Original
        /// properties; a column still holding this text is written back with its raw text.
        /// </summary>
        private RegPath loadedKey;
        private Formatted loadedName;
        private Formatted loadedValue;

        private RegPath originalKey;
        private Formatted originalName;
        private Formatted originalValue;

        [NotNullable]
        public Identifier Registry { get; set; }

        [NotNullable]
        public RegistryRoots Root { get; set; }

        [NotNullable]
        public RegPath Key { get; set; }

        public Formatted Name { get; set; }

        public Formatted Value { get; set; }

        [NotNullable]
        public Identifier Component_ { get; set; }

        /// <summary>
        /// Value name as captured, before it was parsed as formatted text.
        /// </summary>
        public string RealName { get; set; }

        /// <summary>
        /// Value data as captured, before it was parsed as formatted text.
        /// </summary>
        public string RealValue { get; set; }

        /// <summary>
        /// Captured value cut down to the path it names (see RegistryBase.RegistryStringValue).
        /// </summary>
        public string RealValueCut { get; set; }

        /// <summary>
        /// Attributes the component of this value must have.
        /// </summary>
        public ComponentAttributes ComponentAttributes { get; set; }

        /// <summary>
        /// Per-machine component of the file the value points to, when the row itself was given
        /// another (per-user or default) component.
        /// </summary>
        public Identifier HKLM_component { get; set; }

        /// <summary>
        /// The value was captured under Wow6432Node, i.e. in the 32-bit view of a 64-bit system.
        /// </summary>
        public bool IsUnderWow6432Node { get; set; }

        /// <summary>
        /// The key is shared by the 32-bit and the 64-bit view.
        /// </summary>
        public bool IsShared { get; set; }

        /// <summary>
        /// Marks the row for removal by RegistryBase.RemoveMarkedRegistry, because another table
        /// (Class, ProgId, Environment...) took it over.
        /// </summary>
        public bool ToRemove { get; set; }

        /// <summary>
        /// Hash code stored when the row was added, used to find duplicate rows.
        /// </summary>
        public int HashCode { get; set; }

        /// <summary>
        /// Key as written in the source package, before its properties were resolved.
        /// </summary>
        public RegPath OriginalKey
        {
            get { return originalKey; }
            set
            {
                originalKey = value;
                loadedKey = Key;
            }
        }

        /// <summary>
        /// Name as written in the source package, before its properties were resolved.
        /// </summary>
        public Formatted OriginalName
        {
            get { return originalName; }
            set
            {
                originalName = value;
                loadedName = Name;
            }
        }

        /// <summary>
        /// Value as written in the source package, before its properties were resolved.
        /// </summary>
        public Formatted OriginalValue
        {
            get { return originalValue; }
            set
            {
                originalValue = value;
                loadedValue = Value;
            }
        }

        public RegistryRecord(Identifier registry,
                              RegistryRoots root,
                              RegPath key,
                              Formatted name,
                              Formatted value,
                              Identifier component,
                              string realName,
                              string realValue,
                              string realValueCut,
                              ComponentAttributes componentAttributes,
                              Identifier hklmComponent)
            : this(registry, root, key, name, value, component, realName, realValue, realValueCut,
                   componentAttributes, hklmComponent, false, false)
        {
        }

        public RegistryRecord(Identifier registry,
                              RegistryRoots root,
                              RegPath key,
                              Formatted name,
                              Formatted value,
                              Identifier component,
                              string realName,
                              string realValue,
                              string realValueCut,
                              ComponentAttributes componentAttributes,
                              Identifier hklmComponent,
                              bool isUnderWow6432Node,
                              bool isShared)
        {
            Registry = registry;
            Root = root;
            Key = key;
            Name = name;
            Value = value;
            Component_ = component;
            RealName = realName;
            RealValue = realValue;
            RealValueCut = realValueCut;
            ComponentAttributes = componentAttributes;
            HKLM_component = hklmComponent;
            IsUnderWow6432Node = isUnderWow6432Node;
            IsShared = isShared;
        }

        /// <summary>
        /// Replaces every occurrence of oldPart in the value by newPart and marks the row as
        /// changed. An empty oldPart changes nothing.
        /// </summary>
        public void UpdatePartOfValue(string oldPart, string newPart)
        {
            if (string.IsNullOrEmpty(oldPart) || Value == null)
            {
                return;
            }

            Value = new Formatted(Value.ToString().Replace(oldPart, newPart ?? string.Empty));
            if (RealValue != null)
            {
                RealValue = RealValue.Replace(oldPart, newPart ?? string.Empty);
            }

            MarkRecordAsChanged();
        }

        /// <summary>
        /// Rows with the same root, key, captured name and component attributes give the same
        /// hash code, whatever their identifier, component and value; key and name are compared
        /// without case, as in the registry.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = ((int)Root * 397) ^ (int)ComponentAttributes;
                hash = (hash * 397) ^ (Key != null ? Key.ToString().ToLowerInvariant().GetHashCode() : 0);
                hash = (hash * 397) ^ (RealName ?? string.Empty).ToLowerInvariant().GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// Only the Key, Name and Value texts are checked; a null Name or Value counts as empty.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            string key = Key != null ? Key.ToString() : string.Empty;
            string name = Name != null ? Name.ToString() : string.Empty;
            string value = Value != null ? Value.ToString() : string.Empty;

            return CodePageChecker.FitCodePage(key + name + value, codePage);
        }

        /// <summary>
        /// Registry is the only key column. Key, Name and Value that still hold the text resolved
        /// from a source package are written with the package's raw text.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var key = Written(Key, loadedKey, originalKey);
            var name = Written(Name, loadedName, originalName);
            var value = Written(Value, loadedValue, originalValue);

            DataHelper.SqlConstructor[] items =
            {
                new DataHelper.SqlConstructor
                {
                    Field = "Registry",
                    IsKey = true,
                    Type = DataHelper.SqlConstructor.STRING,
                    Value = Registry.ToString()
                },
                new DataHelper.SqlConstructor
                {
                    Field = "Root",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.NUMBER,
                    Value = ((int)Root).ToString()
                },
                new DataHelper.SqlConstructor
                {
                    Field = "Key",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.STRING,
                    Value = key
                },
                new DataHelper.SqlConstructor
                {
                    Field = "Name",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.STRING,
                    Value = name
                },
                new DataHelper.SqlConstructor
                {
                    Field = "Value",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.STRING,
                    Value = value
                },
                new DataHelper.SqlConstructor
                {
                    Field = "Component_",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.STRING,
                    Value = Component_ != null ? Component_.ToString() : string.Empty
                }
            };

            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "Registry", items, PersistAction);
            }

            return DataHelper.SetData(hDatabase, "Registry", items);
        }

        /// <summary>
        /// The raw package text when the column still holds what was resolved from it, else the
        /// column's own text; null gives an empty string.
        /// </summary>
        private static string Written(UniqueIdentifier current, UniqueIdentifier loaded, UniqueIdentifier original)
        {
            if (original != null && Equals(current, loaded))
            {
                return original.ToString();
            }

            return current != null ? current.ToString() : string.Empty;
        }
    }
}
