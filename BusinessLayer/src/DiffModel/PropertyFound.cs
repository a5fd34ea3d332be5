using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using BusinessLayer.DiffModel.AppSettings;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using ZetaLongPaths;

namespace BusinessLayer.DiffModel
{
    /// <summary>
    /// Found custom property at input MSI.
    /// </summary>
    public class PropertyFound : BasicItem
    {
        private string name;

        private string value;

        private string newValue;

        public PropertyFound()
        {
            this.State = State.NA;
            this.Group = "UserDefined";
            this.Type = PropertyFoundType.UserDefined;
            this.SourceTypes = new HashSet<PropertyFoundType>();
            this.LinkedRegs = new List<TRegValue>();
            this.LinkedInis = new List<TIniValue>();
            this.LinkedShortcutsArgs = new List<TShortcutArgument>();
        }

        public PropertyFound(AppSettings.AppSettings appSettings, string name, string value, PropertyFoundType type, string group = null) : this()
        {
            ID = appSettings.GeneratePropertyID();

            Name = name;
            Value = value;
            Type = type;
            Group = group;
            AppSettings = appSettings;
        }

        [XmlAttribute("name")]
        public sealed override string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                if (this.name != value)
                {
                    this.name = value;
                    DiffFile.IsChanged = true;
                }
            }
        }

        [XmlAttribute("msi")]
        public string MSI { get; set; }

        [XmlAttribute("group")]
        public string Group { get; set; }

        [XmlAttribute("type")]
        public PropertyFoundType Type { get; set; }

        [XmlAttribute("value")]
        public string Value
        {
            get
            {
                return this.value;
            }

            set
            {
                this.value = value;
            }
        }

        [XmlAttribute("new_value")]
        public string NewValue
        {
            get
            {
                return this.newValue ?? this.Value;
            }

            set
            {
                if (this.newValue != value)
                {
                    DiffFile.IsChanged = true;
                    this.newValue = value;
                    if (Type == PropertyFoundType.UserDefined)
                    {
                        this.Value = value;
                    }
                }
            }
        }

        [XmlIgnore]
        public HashSet<PropertyFoundType> SourceTypes { get; private set; }

        [XmlIgnore]
        public List<TRegValue> LinkedRegs { get; private set; }

        [XmlIgnore]
        public List<TIniValue> LinkedInis { get; private set; }

        [XmlIgnore]
        public List<TShortcutArgument> LinkedShortcutsArgs { get; private set; }

        [XmlIgnore]
        public List<ShortString> FoundIn
        {
            get
            {
                List<ShortString> ret = new List<ShortString>();
                if (Type != PropertyFoundType.Hardcode)
                {
                    return ret;
                }

                foreach (TRegValue reg in this.LinkedRegs)
                {
                    ret.Add(new ShortString(reg.ParentKey.GetShortPath() + "\\" + reg.Name + " = " + AppSettings.Resolve(reg.Text, reg), 128));
                }

                foreach (TIniValue ini in this.LinkedInis)
                {
                    ret.Add(new ShortString(ini.File.FullPath + " [" + ini.Section + "] " + ini.Key + " = " + AppSettings.Resolve(ini.Value, ini), 128));
                }

                foreach (TShortcutArgument arg in this.LinkedShortcutsArgs)
                {
                    ret.Add(new ShortString(arg.Shortcut.LnkFile.FullPath + "arg[" + arg.Position.ToString(CultureInfo.InvariantCulture) + "] = " + AppSettings.Resolve(arg.Value, arg), 128));
                }

                return ret;
            }
        }

        [XmlIgnore]
        public AppSettings.AppSettings AppSettings { get; set; }

        public enum PropertyFoundType
        {
            [XmlEnum("Undefined")]
            Undefined = 0,

            [XmlEnum("Hardcode")]
            [Description("Found in Registry\\INI\\Shortcuts")]
            Hardcode,

            [Description("Set in settings")]
            [XmlEnum("Settings")]
            Settings,

            [XmlEnum("VendorMSI")]
            [Description("Cahnged in Vendor MSI")]
            VendorMSI,

            [XmlEnum("User")]
            [Description("Created by user")]
            UserDefined
        }

        public bool IsApplyedToCurrentPackage()
        {
            if (string.IsNullOrEmpty(this.Name))
            {
                return false;
            }

            switch (this.Type)
            {
                case PropertyFoundType.Settings:
                case PropertyFoundType.Hardcode:
                case PropertyFoundType.UserDefined:
                    return true;
                case PropertyFoundType.VendorMSI:
                    if (string.IsNullOrEmpty(Configurations.GeneralConfiguration.VendorMsiFileName) ||
                        Configurations.GeneralConfiguration.PackageType != PackageType.Mst)
                    {
                        return false;
                    }

                    if (ZlpPathHelper.GetFileNameFromFilePath(Configurations.GeneralConfiguration.VendorMsiFileName)
                        .Equals(this.MSI, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }

                    return false;
                default:
                    return false;
            }
        }

        public void RemoveFromModel()
        {
            foreach (TRegValue reg in this.LinkedRegs)
            {
                reg.ParamIDs.Remove(this.ID);
            }

            foreach (TIniValue ini in this.LinkedInis)
            {
                ini.ParamIDs.Remove(this.ID);
            }

            foreach (TShortcutArgument shortCutsArg in this.LinkedShortcutsArgs)
            {
                shortCutsArg.ParamIDs.Remove(this.ID);
            }

            if (this.AppSettings != null && this.AppSettings.Properties != null)
            {
                this.AppSettings.Properties.Remove(this);
            }

            DiffFile.IsChanged = true;
        }
    }
}
