/*
 * Base for the IniFile table. It holds IniFileRecord rows keyed by their IniFile identifier, fills
 * them from an existing MSI, and gives derived parse strategies helpers for building new rows.
 * Parse copies each inifile row; where the parsed package supplies resolved section, key and value
 * text, it stores that text and keeps the originals alongside. RemoveReservedSymbols escapes
 * unmatched braces so the text survives as a Formatted value. StringParsing rewrites an absolute
 * local path into a file or directory reference taken from the shared DB tables. SectionInfo and
 * IniFileInfo carry one INI line and one INI file between the reading step and the record-building
 * step.
 */
using BusinessLayer.Common;
using BusinessLayer.MsiParser;
using BusinessLayer.Utils;
using DataLayer;
using Tordadex.MsiEditor;
using MSILayer;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Interfaces;

namespace BusinessLayer.Tables.FileSystem.IniFile
{
    internal abstract class IniFileBase : IdentifierTable<IniFileRecord>, IParseMsiStrategy
    {
        /// <summary>
        /// Registry key under which a derived strategy places one value per INI file it creates, so
        /// that value can serve as the component's key path.
        /// </summary>
        public const string DummyKey = @"Software\[Manufacturer]\[ProductName]\IniFiles";

        /// <summary>
        /// One INI line: section name, key and value as Formatted text, plus the action to apply.
        /// </summary>
        public struct SectionInfo
        {
            public Formatted Name { get; set; }

            public Formatted Key { get; set; }

            public Formatted Value { get; set; }

            public IniFileActions Action { get; set; }

            public bool IsHardcodeReplaced { get; set; }
        }

        /// <summary>
        /// One INI file: its folder, its file name and its lines.
        /// </summary>
        public struct IniFileInfo
        {
            public string Path { get; set; }

            public string FileName { get; set; }

            public IEnumerable<SectionInfo> Sections { get; set; }
        }

        #region MsiTable Members

        public override string TableName
        {
            get { return "IniFile"; }
        }

        public Formatted RemoveReservedSymbols(string value)
        {
            // An empty pattern makes Split break the text into single characters, with an empty
            // string at each end, so the loop below visits every character.
            var removeIllegalSymbols = new Regex(string.Empty);
            var resultValue = string.Empty;
            var removeIlligalSymbols = removeIllegalSymbols.Split(value);
            for (var i = 0; i < removeIlligalSymbols.Length; i++)
            {
                var item = removeIlligalSymbols[i];
                // A brace is escaped as "[\{]" or "[\}]" only when its partner brace is absent
                // from the whole value, so "a{b" becomes "a[\{]b" while "{GUID}" is kept as it is.
                if (removeIlligalSymbols[i] == "{" && value.Contains("{") && !value.Contains("}"))
                    item = @"[\{]";
                if (removeIlligalSymbols[i] == "}" && value.Contains("}") && !value.Contains("{"))
                    item = @"[\}]";
                resultValue += item;
            }
            return new Formatted(resultValue);
        }

        public string StringParsing(string value)
        {
            var result = value;
            // Only text containing a drive-style ":\" is rewritten; anything else is returned
            // unchanged.
            if (result.Contains(":\\"))
            {
                bool isParsed;

                isParsed = false;

                try
                {
                    // First attempt: an existing file whose name matches a File row's short or
                    // long name, case-insensitively, becomes "[#FileKey]" for the first such row.
                    var zlpInfo = new ZlpFileInfo(result);
                    if (zlpInfo.Exists)
                    {
                        var fileName = zlpInfo.Name.ToLower();
                        var file = DB.File.Values.Where(f =>
                        {
                            var shortValue = (f.FileName.Short ?? String.Empty).ToLower();
                            var longValue = (f.FileName.Long ?? String.Empty).ToLower();
                            return shortValue.Equals(fileName) || longValue.Equals(fileName);
                        });
                        if (file.Any())
                        {
                            isParsed = true;
                            result = "[#" + file.FirstOrDefault().File + "]";
                        }
                        else
                        {
                            isParsed = false;
                        }
                    }
                }
                catch (Exception)
                {
                    isParsed = false;
                }

                if (!isParsed)
                {
                    var propFileName = string.Empty;

                    // Otherwise the last segment is split off as a file name and the rest is
                    // treated as a folder; a trailing backslash yields an empty file name, and a
                    // bare drive such as "C:" gets its backslash back.
                    if (!result.EndsWith("\\"))
                    {
                        propFileName = result.Substring(result.LastIndexOf("\\", StringComparison.Ordinal) + 1);
                        result = result.Substring(0, result.LastIndexOf("\\", StringComparison.Ordinal));
                    }
                    else
                    {
                        result = result.Substring(0, result.LastIndexOf("\\", StringComparison.Ordinal));
                    }

                    if (result.EndsWith(":"))
                    {
                        result += "\\";
                    }

                    try
                    {
                        // Walks up one folder at a time until a Directory row matches, and each
                        // step moves the removed folder to the front of propFileName. Example: for
                        // "C:\App\Sub\x.ini", where only a SubDir row resolves to "c:\app", the
                        // pass on "C:\App\Sub" fails. The next pass leaves "Sub\x.ini" and yields
                        // that row's DirectoryId in brackets followed by "Sub\x.ini".
                        do
                        {
                            var zlpInfoDir = new ZlpDirectoryInfo(result);
                            // The folder must exist on the local disk; otherwise the walk stops
                            // with no match.
                            if (!zlpInfoDir.Exists)
                            {
                                break;
                            }

                            // Paths containing "~" are replaced by the full name that
                            // ZlpDirectoryInfo reports before they are compared with Directory
                            // paths.
                            if (result.Contains("~"))
                            {
                                result = zlpInfoDir.FullName;
                            }

                            var dirs = DB.Directory.Values.Where(dir =>
                            {
                                var paths = DB.Directory.GetPath(dir.DirectoryId).ToLower();
                                // A directory with SubDir must match the path exactly; any other
                                // directory (whose subfolders' files are installed into it) matches
                                // the path or a folder below it.
                                return dir.SubDir && paths.Equals(result.ToLower()) || !dir.SubDir && (result.ToLower() + "\\").StartsWith(paths.TrimEnd('\\') + "\\");
                            });

                            if (dirs.Any())
                            {
                                isParsed = true;
                                result = "[" + dirs.FirstOrDefault().DirectoryId + "]" + propFileName;
                            }
                            else
                            {
                                // Stops climbing once no backslash is left or only three
                                // characters or fewer remain, as with a drive root.
                                if (result.Contains("\\") && result.Length > 3)
                                {
                                    propFileName = result.Substring(result.LastIndexOf("\\", StringComparison.Ordinal) + 1) + "\\" + propFileName;
                                    result = result.Substring(0, result.LastIndexOf("\\", StringComparison.Ordinal));
                                }
                                else
                                {
                                    break;
                                }
                            }
                        } while (!isParsed);
                    }
                    catch (Exception)
                    {
                        // Any file-system or lookup error during the walk restores the original
                        // input.
                        result = value;
                    }
                }

                if (!isParsed)
                {
                    if (result.Equals(value))
                    {
                        result = value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies every row of the package's inifile table, if the table is present, into a record
        /// marked for creation; Action is read as an integer and cast to IniFileActions.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            //Parse IniFile
            var inifile = msi.Msi.GetTable("inifile");

            if (inifile != null)
            {
                foreach (var row in inifile.Rows)
                {
                    var iniFile = row["IniFile"] as string;
                    var fileName = new Filename(row["FileName"] as string, false);
                    var dirProperty = row["DirProperty"] as string;
                    var section = row["Section"] as string;
                    var key = row["Key"] as string;
                    var value = row["Value"] as string;

                    var action = ParseMsiHelper.GetInteger(row, inifile.Columns["Action"]);
                    var component = row["Component_"] as string;

                    var si = new SectionInfo
                                 {
                                     Name = new Formatted(section),
                                     Key = new Formatted(key),
                                     Value = new Formatted(value),
                                     Action = (IniFileActions) action
                                 };

                    var rec = new IniFileRecord(new Identifier(iniFile, false), fileName, new Identifier(dirProperty, false), si.Name, si.Key, si.Value, si.Action,
                                                new Identifier(component, false))
                                  {PersistAction = RecordAction.Create};

                    // When the parsed package holds an entry with the same IniFile key, its
                    // resolved text replaces Section, Key and Value, and the unresolved text is
                    // kept in the Original properties.
                    var item = msi.ParsedIniFiles.FirstOrDefault(i => i.IniFile == iniFile);

                    if (item != null)
                    {
                        rec.Section = new Formatted(item.ResolvedSection);
                        rec.OriginalSection = new Formatted(item.Section);
                        rec.Key = new Formatted(item.ResolvedKey);
                        rec.OriginalKey = new Formatted(item.Key);
                        rec.Value = new Formatted(item.ResolvedValue);
                        rec.OriginalValue = new Formatted(item.Value);
                    }

                    // Each row is added under its IniFile identifier.
                    base.Add(rec.IniFile, rec);
                }
            }
        }

        #endregion
    }
}
