/*
 * Holds one Shortcut row, checks its text columns against a code page, and writes it to the
 * Shortcut table through DataHelper.SetData. The constructor refuses null for the shortcut key,
 * directory, name, component and target, and leaves every other value optional. WriteToMSIDB turns
 * the properties into twelve column values, and any optional value that is missing is written as
 * an empty string.
 */
using System;
using BusinessLayer.Common.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// One row of the Shortcut table; Directory_, Name, Component_ and Target are required, and the
    /// other columns may be empty.
    /// </summary>
    internal class ShortcutRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Shortcut is the key column of the row.
        /// </summary>
        public Identifier Shortcut { get; set; }
        public Identifier Directory { get; set; }
        public Filename Name { get; set; }
        public Identifier Component { get; set; }
        public MSILayer.ColumnDataTypes.Shortcut Target { get; set; }
        /// <summary>
        /// Arguments, Icon and WkDir may be null, and every read of them is guarded so that it
        /// gives an empty string.
        /// </summary>
        public Formatted Arguments { get; set; }
        public String Description { get; set; }
        /// <summary>
        /// Hotkey, IconIndex and ShowCmd are nullable: a missing value is written as an empty
        /// string, while 0 is written as "0".
        /// </summary>
        public int? Hotkey { get; set; }
        public Identifier Icon { get; set; }
        public int? IconIndex { get; set; }
        public ShortCutShowCmd? ShowCmd { get; set; }
        public Identifier WkDir { get; set; }
        /// <summary>
        /// IsAdv is kept on the record but is not among the columns WriteToMSIDB writes, nor part
        /// of the text IsCorrectConvert checks.
        /// </summary>
        public bool IsAdv { get; set; }

        /// <summary>
        /// Takes every column in order; the optional ones may be null and are stored as given.
        /// </summary>
        public ShortcutRecord(Identifier shortcut,
                            Identifier directory,
                            Filename name,
                            Identifier component,
                            MSILayer.ColumnDataTypes.Shortcut target,
                            Formatted arguments,
                            String description,
                            int? hotkey,
                            Identifier icon,
                            int? iconIndex,
                            ShortCutShowCmd? showCmd,
                            Identifier wkDir,
                            bool isAdv)
        {
            // These five are read without guards in IsCorrectConvert or WriteToMSIDB, so a null
            // one is refused here rather than at write time.
            if (shortcut == null) throw new ArgumentNullException("shortcut");
            if (directory == null) throw new ArgumentNullException("directory");
            if (name == null) throw new ArgumentNullException("name");
            if (component == null) throw new ArgumentNullException("component");
            // The cast to object makes this a reference check, so any == overload on the Shortcut
            // column type is bypassed.
            if ((object)target == null) throw new ArgumentNullException("target");

            // The setters are public, so a required property set to null later is not caught here
            // and throws once its ToString is called.
            Shortcut = shortcut;
            Directory = directory;
            Name = name;
            Component = component;
            Target = target;
            Arguments = arguments;
            Description = description;
            Hotkey = hotkey;
            Icon = icon;
            IconIndex = iconIndex;
            ShowCmd = showCmd;
            WkDir = wkDir;
            IsAdv = isAdv;
        }

        public override string ToString()
        {
            // Shows the key, the directory and the name, separated by spaces.
            return String.Format("{0} {1} {2}", Shortcut, Directory, Name);
        }

        /// <summary>
        /// Name and Target are never null once built through the constructor, so only Arguments
        /// needs a guard; a null Description joins as empty.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            String name = Name.ToString();
            String target = Target.ToString();
            String arguments = Arguments != null ? Arguments.ToString() : String.Empty;
            String description = Description;
            // The four text columns are checked as one string; a single character outside the code
            // page fails the whole row.
            String all = name + target + arguments + description;

            // If Name and Target give "App" and "T" and Arguments and Description are empty, the
            // string checked is "AppT".
            if (CodePageChecker.FitCodePage(all, codePage)) return true;
            else return false;
        }

        /// <summary>
        /// Shortcut is the only key column, so writing again with the same key targets the same
        /// row.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Only Shortcut is flagged as key. The nullable numbers use Nullable<int>.ToString,
            // which gives an empty string when there is no value, so Hotkey null and IconIndex 5
            // become "" and "5". ShowCmd is tested with HasValue and cast to its integer. Hotkey
            // goes as the Str type, while IconIndex and ShowCmd go as Num.
            SqlConstructor[] t ={  new SqlConstructor{Field = "Shortcut",
                                                        IsKey = true,
                                                        Type = "Str",
                                                        Value = Shortcut.ToString()},
                                     new SqlConstructor{Field = "Directory_",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Directory.ToString()},
                                     new SqlConstructor{Field = "Name",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value =  Name.ToString()},
                                     new SqlConstructor{Field = "Component_",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Component.ToString()},
                                     new SqlConstructor{Field = "Target",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Target.ToString()},
                                     new SqlConstructor{Field = "Arguments",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Arguments != null ? Arguments.ToString() : String.Empty},
                                     new SqlConstructor{Field = "Description",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Description},
                                     new SqlConstructor{Field = "Hotkey",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Hotkey.ToString()},
                                     new SqlConstructor{Field = "Icon_",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = Icon != null ? Icon.ToString() : String.Empty},
                                     new SqlConstructor{Field = "IconIndex",
                                                        IsKey = false,
                                                        Type = "Num",
                                                        Value = IconIndex.ToString()},
                                     new SqlConstructor{Field = "ShowCmd",
                                                        IsKey = false,
                                                        Type = "Num",
                                                        Value = ShowCmd.HasValue ? ((int)ShowCmd).ToString() : String.Empty},
                                     new SqlConstructor{Field = "WkDir",
                                                        IsKey = false,
                                                        Type = "Str",
                                                        Value = WkDir != null ? WkDir.ToString() : String.Empty}};

            // Only a transform passes PersistAction on to the write.
            if (DB.PackageType == PackageType.Mst) 
                return DataHelper.SetData(hDatabase, "Shortcut", t, PersistAction);
            else
                return DataHelper.SetData(hDatabase, "Shortcut", t);
        }
    }
}
