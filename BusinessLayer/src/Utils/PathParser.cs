/*
 * Static helpers that rewrite Windows paths and command-line text into bracketed forms.
 * PathParsing splits a drive path at its last backslash and looks the name up in DB.File, then the
 * folder part in DB.Directory, returning a bracketed directory id followed by the name and
 * reporting which lookup matched through ref flags. The SetEnvToPath overloads replace a leading
 * environment-variable value with a token: the three-argument one tries a fixed list through the
 * four-argument one, and the five-argument one searches a MachineConfiguration. ArgumentsSplitter
 * joins tokens with [~], and CorrectsKeys rewrites [#key] references.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.Tables.FileSystem;

namespace BusinessLayer.Utils
{
    class PathParser
    {
        /// <summary>
        /// Return first of founded directories or files
        /// previously replacing directories and files to parametrized form: [dir]\[filename] etc.
        /// If subpart was not founded than then that subpart is left unchanged
        /// </summary>
        public static string PathParsing(string str, ref bool fileFound, ref bool dirFound, 
            ref MSILayer.ColumnDataTypes.Identifier component, bool setDoubleQuotes)
        {
            string stringFromIni = str;
            bool existsDoubleQuotes = false;
            // Holds a double quote only when setDoubleQuotes is true; it wraps any rewritten
            // result, while the input's own quotes are put back only when nothing matched.
            string foursqarebracket4 = setDoubleQuotes ? '"'.ToString() : "";
            string result = stringFromIni;
            bool isFileName = false;
            //Deleting the extra quotes if exists
            if (stringFromIni.StartsWith(('"').ToString()))
            {
                // Quotes are stripped only when they enclose the whole value; a string that starts
                // but does not end with a quote is parsed with the quote still in it.
                if (stringFromIni.EndsWith(('"').ToString()))
                {
                    stringFromIni = stringFromIni.Substring(1);
                    stringFromIni = stringFromIni.Substring(0, stringFromIni.Length - 1);
                    existsDoubleQuotes = true;
                    result = stringFromIni;
                }
            }
            // Only text containing a drive-style :\ is looked up; anything else goes to the else
            // branch, which clears both flags.
            if (stringFromIni.Contains(":\\"))
            {
                // A file is assumed when the text does not end in a backslash and its last dot
                // follows its last backslash: C:\App\run.exe (dot at 10, backslash at 6) is a
                // file, C:\App.v2\bin (dot at 6, backslash at 9) is not.
                isFileName = false;
                if (!stringFromIni.EndsWith(Constants.BackSlash))
                {
                    if (stringFromIni.Contains(Constants.Dot))
                    {
                        if (stringFromIni.LastIndexOf(Constants.Dot) > stringFromIni.LastIndexOf(Constants.BackSlash))
                        {
                            isFileName = true;
                        }
                    }
                }
                var hasRightParth = false;
                string dr = stringFromIni;
                string fn = String.Empty;
                // Any path not ending in a backslash is split at its last backslash, folders
                // included, so C:\App\bin gives C:\App and bin; a path ending in a backslash keeps
                // the whole string as the folder part and an empty name.
                if (isFileName || !stringFromIni.EndsWith(Constants.BackSlash))
                {
                    dr = stringFromIni.Substring(0, stringFromIni.LastIndexOf(Constants.BackSlash));
                    fn = stringFromIni.Substring(stringFromIni.LastIndexOf(Constants.BackSlash) + 1);
                }
                // Drops the trailing backslash, so C:\App\ is compared as C:\App.
                if (dr.EndsWith(Constants.BackSlash))
                {
                    dr = dr.Substring(0, dr.LastIndexOf(Constants.BackSlash));
                }
                if (isFileName)
                {
                    if (!string.IsNullOrEmpty(fn))
                    {
                        // Only the name is compared, case-insensitively, against both short and
                        // long names, so the first record with that name wins whatever folder the
                        // input gave.
                        foreach (FileRecord fileRec in DB.File.Values)
                        {
                            var fileNameShort = fileRec.FileName.Short ?? string.Empty;
                            var fileNameLong = fileRec.FileName.Long ?? string.Empty;
                            if (fileNameShort.ToLower().CompareTo(fn.ToLower()) == 0 ||
                                fileNameLong.ToLower().CompareTo(fn.ToLower()) == 0)
                            {
                                // The long name is written even when the match was on the short
                                // name.
                                result = foursqarebracket4 +
                                         Constants.OpenSquareBracket + DB.Component[fileRec.Component_].Directory +
                                         Constants.CloseSquareBracket +
                                         fileRec.FileName.Long +
                                         foursqarebracket4;
                                // fileFound is only set, never cleared, on this branch, so a true
                                // value passed in survives a miss; component changes only on a
                                // match.
                                fileFound = true;
                                hasRightParth = true;
                                component = fileRec.Component_;

                                break;
                            }
                        }
                    }
                }
                // For a non-file path like C:\App\bin this matches the parent C:\App, and bin
                // stays as the trailing name.
                if (hasRightParth == false)
                {
                    string parsStr = dr.ToLower();
                    foreach (Tables.Core.Directory.DirectoryRecord dir in DB.Directory.Values)
                    {
                        // ProfilesFolder is never matched; other directories are compared by their
                        // GetPath result, lower-cased on both sides, and the first equal one wins.
                        if (dir.DirectoryId.ToString().CompareTo("ProfilesFolder") != 0 &&
                            DB.Directory.GetPath(dir.DirectoryId).ToLower().CompareTo(parsStr) == 0)
                        {
                            result = foursqarebracket4 + Constants.OpenSquareBracket + dir.DirectoryId +
                                     Constants.CloseSquareBracket + fn + foursqarebracket4;
                            hasRightParth = true;
                            dirFound = true;
                            break;
                        }
                    }
                    // dirFound is set on a match above and cleared here when no directory matches.
                    if (hasRightParth == false)
                    {
                        dirFound = false;
                    }
                }
            }
            else
            {
                dirFound = false;
                fileFound = false;
            }
            // On a match the quoting already comes from setDoubleQuotes; only when nothing matched
            // are the original quotes restored around the unchanged text.
            if (!dirFound && !fileFound)
            {
                if (existsDoubleQuotes)
                {
                    result = '"'.ToString() + result + '"'.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Extracts directories from all environment variables (longest first)
        /// </summary>
        public static string SetEnvToPath(string path, ref bool isFound, bool setDoubleQuotes)
        {
            string parsString = path;
            var existsDoubleQuotes = false;
            // Reset first, so every miss reports false.
            isFound = false;

            if (parsString.StartsWith(('"').ToString()))
            {
                if (parsString.EndsWith(('"').ToString()))
                {
                    parsString = parsString.Substring(1);
                    parsString = parsString.Substring(0, parsString.Length - 1);
                    existsDoubleQuotes = true;
                }
            }

            var result = String.Empty;
            // Order matters because matching is by prefix: if the plain PROGRAMFILES value
            // prefixes the (x86) one and were tried first, C:\Program Files (x86)\App would become
            // the plain token followed by (x86)\App.
            if (SetEnvToPath(parsString, "%APPDATA%", ref result, setDoubleQuotes))
            {
                isFound = true;
                return result;
            }
            if (SetEnvToPath(parsString, "%USERPROFILE%", ref result, setDoubleQuotes))
            {
                isFound = true;
                return result;
            }
            if (SetEnvToPath(parsString, "%ALLUSERSPROFILE%", ref result, setDoubleQuotes))
            {
                isFound = true;
                return result;
            }
            if (SetEnvToPath(parsString, "%COMMONPROGRAMFILES(x86)%", ref result, setDoubleQuotes))
            {
                isFound = true;
                return result;
            }
            if (SetEnvToPath(parsString, "%COMMONPROGRAMFILES%", ref result, setDoubleQuotes))
            {
                isFound = true;
                return result;
            }
            if (SetEnvToPath(parsString, "%PROGRAMFILES(X86)%", ref result, setDoubleQuotes))
            {
                isFound = true;
                return result;
            }
            if (SetEnvToPath(parsString, "%PROGRAMFILES%", ref result, setDoubleQuotes))
            {
                isFound = true;
                return result;
            }
            if (SetEnvToPath(parsString, "%WINDIR%", ref result, setDoubleQuotes))
            {
                isFound = true;
                return result;
            }
            if (SetEnvToPath(parsString, "%SystemRoot%", ref result, setDoubleQuotes))
            {
                isFound = true;
                return result;
            }
            if (SetEnvToPath(parsString, "%SYSTEMDRIVE%", ref result, setDoubleQuotes))
            {
                isFound = true;
                // The four-argument overload drops the character after the matched prefix; this
                // puts a backslash back after the literal [%SYSTEMDRIVE] text.
                return result.Replace("[%SYSTEMDRIVE]", "[%SYSTEMDRIVE]\\");
            }

            // With no match, a drive path gets the quoting chosen by setDoubleQuotes, replacing
            // any original quotes, while other text gets its original quotes back.
            var setStr = setDoubleQuotes ? "\"" : string.Empty;
            if (parsString.Contains((@":\")))
            {
                return setStr + parsString + setStr;
            }

            if (existsDoubleQuotes)
            {
                return '"' + parsString + '"';
            }
                

            return parsString;
        }


        /// <summary>
        /// Input is path in form ("C:\filepath\filename.dat");
        /// Output is path in form ("[%ENV]\filename.dat") when the path starts with the expanded value of the given environment variable
        /// </summary>
        public static bool SetEnvToPath(string parsString, string env, ref string path, bool setDoubleQuotes)
        {
            var lowerStr = parsString.ToLower();
            var tmpStr = setDoubleQuotes ? "\"" : string.Empty;

            string environmentVariable = EnvironmentVariables.TryToExpandEnvVar(env);
            // Matches only when the expanded value is non-empty and a strict, case-insensitive
            // prefix of the input; an exact match or empty expansion returns false and leaves path
            // unchanged.
            if (!string.IsNullOrEmpty(environmentVariable) && 
                lowerStr.StartsWith(environmentVariable.ToLower()) &&
                lowerStr.CompareTo(environmentVariable.ToLower()) != 0 && 
                parsString.Length > environmentVariable.Length)
            {
                // The token is env minus its last character, and one character after the prefix is
                // skipped: with %WINDIR% expanding to C:\Windows (length 10), C:\Windows\System32
                // keeps System32, taken from index 11.
                path = tmpStr + Constants.OpenSquareBracket + env.Substring(0, env.Length - 1) + Constants.CloseSquareBracket + parsString.Substring(environmentVariable.Length + 1) + tmpStr;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true and rewrites arguments into [~]-separated tokens when value contains a
        /// quote or a space, otherwise returns false leaving arguments untouched; in the quote
        /// branch the tokens come from the existing arguments text.
        /// </summary>
        public static bool ArgumentsSplitter(string value, ref string arguments)
        {
            bool hasSpaces = false;
            //Split in same format as when double double clicking on shortcut
            if (value.Contains('"'))
            {
                // A token is a run of non-spaces around a quoted section, whose lazy .*? stops at
                // the next quote, or a plain run of non-spaces: /p:"a b" c gives /p:a b[~]c after
                // quote removal.
                var regex = new System.Text.RegularExpressions.Regex(@"(\S*\"".*?\""\S*)|(\S+)");
                var collection = regex.Matches(arguments);

                arguments = "";

                for (int i = 0; i < collection.Count; i++)
                {
                    string currentStr = collection[i].Value;
                    if (currentStr.Contains('"'))
                    {
                        currentStr = currentStr.Replace("\"", "");
                    }
                    if (string.IsNullOrEmpty(arguments))
                    {
                        arguments = currentStr;
                    }
                    else
                    {
                        arguments += "[~]" + currentStr;
                    }
                }

                hasSpaces = true;
            }
            else if (value.Contains(' '))
            {
                // Runs of spaces are not collapsed: a b  c becomes a[~]b[~][~]c.
                arguments = value.Replace(" ", "[~]");
                hasSpaces = true;
            }
            return hasSpaces;
        }

        public static string SetEnvToPath(string path, ref bool isFound, bool setDoubleQuotes, bool setSquareBrackets,MachineConfiguration.MachineConfiguration config)
        {
            // Picks the variable whose value is a case-insensitive prefix of path, preferring the
            // longest; equal lengths keep configuration order since OrderByDescending is stable,
            // and an empty value matches any path.
            MachineConfiguration.MachineEnvironment result = 
                config.EnvironmentVariables.OrderByDescending(p => p.Value.Length).Where(item => path.StartsWith(item.Value, StringComparison.OrdinalIgnoreCase)).ToList().FirstOrDefault();

            if (result == null)
            {
                isFound = false;
                return path;
            }
            else
            {
                isFound = true;
                    // Unlike the four-argument overload, the separator is kept: with windir =
                    // C:\Windows, C:\Windows\notepad.exe becomes [%WINDIR]\notepad.exe, or
                    // %WINDIR%\notepad.exe without square brackets.
                    var subpath = path.Substring(result.Value.Length);
                    string str;
                    if (setSquareBrackets)
                    {
                        str = "[%" + result.Name.ToUpper() + "]" + subpath;
                    }
                    else
                    {
                        str = "%" + result.Name.ToUpper() + "%" + subpath;
                    }
                    if (setDoubleQuotes)
                    {
                        str = "\"" + str + "\"";
                    }

                    return str;
            }
            

        }

        /// <summary>
        /// References to files whose component differs, case-insensitively, from comp become the
        /// owning component's directory in brackets plus the file name, preferring the long name;
        /// files of comp itself keep their [#key] form.
        /// </summary>
        public static string CorrectsKeys(string arg,MSILayer.ColumnDataTypes.Identifier comp)
        {
            // The lookarounds capture only the text between [# and the nearest ], so [#App.exe]
            // yields App.exe.
            MatchCollection matches = Regex.Matches(arg, @"(?<=\[#).*?(?=\])");

            foreach (Match match in matches)
            {
                string fileKey = match.Value;

                if (DB.File.FirstOrDefault(item => item.Key == fileKey).Value != null)
                {
                    MSILayer.ColumnDataTypes.Identifier fileComponent = DB.File[fileKey].Component_;
                    string fileName = string.IsNullOrEmpty(DB.File[fileKey].FileName.Long) ? DB.File[fileKey].FileName.Short : DB.File[fileKey].FileName.Long;
                    string path;

                    if (!fileComponent.ToString().Equals(comp.ToString(),
                            StringComparison.CurrentCultureIgnoreCase))
                    {
                        path = DB.Component[fileComponent].Directory.ToString();
                        // Replace rewrites every occurrence at once, so a key repeated in arg is
                        // handled on its first match and later matches find nothing left.
                        arg =  arg.Replace("[#" + match.Value + "]",
                            "[" + path + "]" + (fileName));
                    }
                }

            }


            return arg;
        }

    }

}
