/*
 * Rewrites literal strings, mostly paths and command lines, into Windows Installer formatted text
 * by replacing recognized pieces with bracketed references: app-setting names, network-share and
 * folder properties, [#file] keys and directory identifiers. ParseString is the entry point. It
 * first tries app-setting substitution; otherwise it escapes reserved brackets, splits the value
 * into parts and hands each drive-letter path to ParsePath. ParsePath resolves the path against
 * DB.File, then DB.Directory or the machine configuration read in the constructor, and finally
 * DB.Property, and it can add rows to DB.Property and DB.Directory as it goes.
 * ReplaceLongFileNameLink separately expands one [#key] into a directory reference plus the file
 * name.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Utils.MachineConfiguration;
using log4net;
using System;
using System.Linq;
using MSILayer.ColumnDataTypes;
using System.Text.RegularExpressions;
using BusinessLayer.Configurations;
using ZetaLongPaths;

namespace BusinessLayer.Utils
{
    internal class FormattedHelper
    {
        /// <summary>
        /// Machine configuration deserialized from the first targetconfig element by the
        /// constructor. It stays null when that fails, and ParsePath then skips its
        /// custom-directory lookup.
        /// </summary>
        public MachineConfiguration.MachineConfiguration defaultDirList;
        /// <summary>
        /// Characters that end a candidate path in ParsePath: the first of them and everything
        /// after it are dropped before any lookup.
        /// </summary>
        private readonly char[] _illegalPathSymbols = new[] { ',', '"', '*', '?', '<', '>' };

        /// <summary>
        /// Expands a [#key] reference into "[DirectoryId]" plus the file's long name, or its short
        /// name when the long one is empty. For example, "[#f1]" with component directory
        /// INSTALLDIR and long name app.exe becomes "[INSTALLDIR]app.exe". The string is returned
        /// unchanged when the key, its component or the component's directory is missing.
        /// </summary>
        public string ReplaceLongFileNameLink(string formatedString)
        {
            // Only the first match is handled because Match is used. The pattern has one capture
            // group, so the loop below sees just that group.
            var nameRegex = new Regex(@"(\[#[\S]*])");
            var nameMatch = nameRegex.Match(formatedString);
            if (nameMatch.Success)
                for (var i = 1; i < nameMatch.Groups.Count; i++)
                {
                    var key = nameMatch.Groups[i].Value;
                    // Strips the "[#" prefix and every "]" to get the DB.File key.
                    var fileKey = key.Replace("[#", string.Empty).Replace("]", string.Empty);

                    if (DB.File.ContainsKey(fileKey))
                    {
                        Identifier componentId = DB.File[fileKey].Component_;
                        if (componentId != null)
                        {
                            if (DB.Component.ContainsKey(componentId))
                            {
                                if (DB.Component[componentId].Directory != null)
                                {
                                    var fileName = "[" + (string)DB.Component[componentId].Directory + "]" +
                                                   (string.IsNullOrEmpty(DB.File[fileKey].FileName.Long)
                                                        ? DB.File[fileKey].FileName.Short
                                                        : DB.File[fileKey].FileName.Long);
                                    // Replace changes every occurrence of the matched text, not
                                    // only the first.
                                    formatedString = formatedString.Replace(key, fileName);
                                }
                            }
                        }
                    }
                }

            return formatedString;
        }

        /// <summary>
        /// Keeps the diff root for ParseAppSettings, then reads the machine configuration. An
        /// InvalidOperationException, which First raises when no targetconfig element exists, is
        /// logged and leaves defaultDirList null.
        /// </summary>
        public FormattedHelper(XContainer diffFileRoot)
        {
            SuppressCrossReferences = false;
            _diffFileRoot = diffFileRoot;

            try
            {
                var xser = new TSerializer<MachineConfiguration.MachineConfiguration>();
                defaultDirList = xser.GetObjModel(diffFileRoot.Descendants("targetconfig").First());
            }
            catch (InvalidOperationException ex)
            {
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// When true, ParsePath remembers the first matched file's component in
        /// SuppressedComponent. It also drops file matches whose directory per-user status differs
        /// from the isPerUser argument.
        /// </summary>
        public bool SuppressCrossReferences { get; set; }
        /// <summary>
        /// Reset to null at the start of each full ParseString call, so it reflects only the latest
        /// call.
        /// </summary>
        public Identifier SuppressedComponent { get; private set; }

        /// <summary>
        /// If ParseAppSettings changed the value, that result is returned at once. Otherwise the
        /// value is escaped, split on ";" and "|" (plus "[~]" for registry multi-strings), and each
        /// part is rewritten via ParseStringPart. The out component is that of the first resolved
        /// part, unless a later part introduces the first [# file reference.
        /// </summary>
        public string ParseString(string value, string appSetId, bool isPerUser, out Identifier component, bool isRegMultiString, bool isShared = true, bool is64 = false)
        {
            component = null;
            SuppressedComponent = null;
            var retVal = ParseAppSettings(value, appSetId);
            // An app-setting match wins outright, and no path parsing is done on the substituted
            // text.
            if (!string.IsNullOrEmpty(retVal) && retVal != value) return retVal;

            retVal = RelaceReservedSymbols(value, isRegMultiString);

            var valueParts = new List<string> { ";", "|" };
            if (isRegMultiString)
                valueParts.Add("[~]");

            // StringSplitOptions.None keeps empty parts; they simply fail to parse. The parts come
            // from the escaped text, so the replacements below match it.
            var parts = retVal.Split(valueParts.ToArray(), StringSplitOptions.None);
            Identifier newComponent;
            foreach (var oldPart in parts)
            {
                var newPart = oldPart;

                var result = ParseStringPart(ref newPart, isPerUser, out newComponent, isShared, is64);

                if (result)
                {
                    if (component == null)
                        component = newComponent;
                    else
                        if (!retVal.Contains("[#") && newPart.Contains("[#"))
                            component = newComponent;

                    // Replace changes every occurrence of the old part in the whole value, so
                    // identical parts are rewritten together.
                    retVal = retVal.Replace(oldPart, newPart);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Calls the main overload with isRegMultiString false and discards the component;
        /// SuppressCrossReferences keeps its current value.
        /// </summary>
        [Obsolete]
        public string ParseString(string value, string appSetId, bool isPerUser)
        {
            Identifier component;
            return ParseString(value, appSetId, isPerUser, out component, false);
        }

        /// <summary>
        /// Unlike the other overloads, this one turns SuppressCrossReferences off before parsing.
        /// </summary>
        public string ParseString(string value, string appSetId)
        {
            SuppressCrossReferences = false;
            Identifier component;
            return ParseString(value, appSetId, false, out component, false);
        }
        
        /// <summary>
        /// For each comma-separated id, finds the AppSet child of the root's AppSettings element
        /// with that id and replaces its value text with "[name]". For example, value "C:\App\cfg"
        /// with AppSet name CFGDIR and value "C:\App" gives "[CFGDIR]\cfg". The input is returned
        /// unchanged when either argument is empty or AppSettings is absent.
        /// </summary>
        private string ParseAppSettings(string value, string appSetId)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(appSetId)) return value;

            string retVal = value;
            var appsetIdList = appSetId.Split(',');
            var appSettings = _diffFileRoot.Element("AppSettings");
            if (appSettings == null) return retVal;

            foreach (var id in appsetIdList)
            {
                // Only the first AppSet with a matching id is used. Ids are compared exactly, so a
                // space after a comma in appSetId prevents a match.
                XElement appset = appSettings.Elements("AppSet")
                    .FirstOrDefault(element =>
                    {
                        XAttribute idAttr = element.Attribute("id");
                        return idAttr != null && idAttr.Value == id;
                    });

                if (appset != null)
                {
                    var nameAttr = appset.Attribute("name");
                    var valueAttr = appset.Attribute("value");
                    // Skipping empty values also keeps String.Replace away from an empty search
                    // string, which it rejects.
                    if (nameAttr != null && valueAttr != null && !string.IsNullOrEmpty(nameAttr.Value) && !string.IsNullOrEmpty(valueAttr.Value))
                    {
                        retVal = retVal.Replace(valueAttr.Value, "[" + nameAttr.Value + "]");
                    }
                }
            }
            return retVal;
        }


        /// <summary>
        /// Match single square brackets and curly braces. RelaceReservedSymbols and ParsePath
        /// rewrite each one into the escaped form "[\x]".
        /// </summary>
        private static Regex replaceSquareBracers = new Regex(@"([\[\]])", RegexOptions.Compiled);
        private static Regex replaceFigureBracesrs = new Regex(@"([\{\}])", RegexOptions.Compiled);

        /// <summary>
        /// Escapes text so it is not read as formatted syntax: every [ or ] becomes [\[] or [\]],
        /// and curly braces are escaped only when IsBracersCorrect rejects them. Registry
        /// multi-strings are returned untouched. For example, "{a}" stays as is, while "{a[b]}"
        /// becomes "[\{]a[\[]b[\]][\}]" because escaped brackets now sit inside the braces.
        /// </summary>
        private static string RelaceReservedSymbols(string value, bool isRegMultiString)
        {
            if (isRegMultiString)
                return value;

            var retVal = replaceSquareBracers.Replace(value, @"[\$1]");

            if (!IsBracersCorrect(retVal))
                retVal = replaceFigureBracesrs.Replace(retVal, @"[\$1]");
            
            return retVal;
        }

        /// <summary>
        /// Returns true when the string has no braces, or when they nest properly with no
        /// forbiddenChars inside an open brace. A closing brace before its opener, a forbidden char
        /// inside a brace, or an unclosed brace gives false. For example, "{x}{y}" is true while
        /// "}{" and "{x" are false.
        /// </summary>
        private static bool IsBracersCorrect(string input, char braceCharOpen = '{', char braceCharClose = '}', string forbiddenChars = "[]")
        {
            if (string.IsNullOrEmpty(input)) return true;
            if (!input.Contains(braceCharOpen) && !input.Contains(braceCharClose)) return true;

            var balanceCounter = 0;
            foreach (char t in input)
            {
                if (t == braceCharOpen) balanceCounter++;
                if (t == braceCharClose) balanceCounter--;
                if (balanceCounter > 0 && forbiddenChars.Contains(t)) return false;
                if (balanceCounter < 0) return false; // '}' goes before '{'
            }
            return balanceCounter == 0;
        }

        /// <summary>
        /// Finds UNC-style paths (two backslashes, a server name, then optionally the rest of the
        /// path) and replaces each with a property reference. It reuses a DB.Property entry whose
        /// value equals the matched text, or adds a new one.
        /// </summary>
        private string ParseNetworkShares(string path)
        {
            var retVal = path;

            // The server name excludes path-illegal characters plus comma, underscore, brackets,
            // plus and equals. The optional tail after the next backslash may contain further
            // backslashes, so it runs across subfolders.
            const string networkPathPattern = "\\\\\\\\[^<>:\"/|\\?\\*\\\\,_\\[\\]\\+\\=]+(\\\\[^<>:\"/|\\?\\*]+|\\\\)?";
            var pathRegex = new Regex(networkPathPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            var networkPathMatches = pathRegex.Matches(path);

            foreach (var item in networkPathMatches)
            {
                var networkPath = item.ToString();
                var matchedRecord = DB.Property.Values.FirstOrDefault(x => x.Value == networkPath);

                if (matchedRecord != null)
                    retVal = retVal.Replace(networkPath, "[" + (string)matchedRecord.Property + "]");
                else
                {
                    // New names are "NET_" plus the path without backslashes and dots, upper-cased
                    // and cut to 20 characters. For example, \\srv.local\share gives
                    // NET_SRVLOCALSHARE (17 characters), and GetUniqueIdentifier is then applied
                    // to it.
                    var newPropName = "NET_" + networkPath.Replace("\\", string.Empty).Replace(".", string.Empty).ToUpper();
                    if (newPropName.Length > 20) newPropName = newPropName.Substring(0, 20);

                    Identifier uniqueId = DB.Property.GetUniqueIdentifier(newPropName);
                    // Adds a property row as a side effect; the result of AddRecord is what goes
                    // inside the brackets.
                    newPropName = DB.Property.AddRecord(uniqueId, networkPath).ToString();
                    retVal = retVal.Replace(networkPath, "[" + newPropName + "]");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Rewrites one part: network shares first, then each drive-letter path from left to right.
        /// Each path is passed to ParsePath as the substring from its drive letter to the end of
        /// the part. Returns true if anything was rewritten, and component follows the same
        /// file-over-directory rule as ParseString.
        /// </summary>
        private bool ParseStringPart(ref string part, bool isPerUser, out Identifier component, bool isShared, bool is64)
        {
            component = null;
            string newPath;
            var isParsed = false;

            // Tests for a literal "\\": the C# string holds two backslash characters.
            if (part.Contains("\\\\"))
            {
                var newpath = ParseNetworkShares(part);
                if (newpath != part)
                {
                    part = newpath;
                    isParsed = true;
                }
            }

            // Only the first drive is vetted by IsContainDrive. Later ":\" occurrences are
            // searched in the already rewritten part, starting two characters past the previous
            // drive letter.
            for (int ind = IsContainDrive(part); ind > 0; ind = part.IndexOf(@":\", ind + 2))
            {
                // Steps back from the colon to the drive letter.
                ind--;
                char ch = part[ind];

                if (((ch >= 'A') && (ch <= 'Z')) || ((ch >= 'a') && (ch <= 'z')))
                {
                    // Everything from the drive letter to the end is passed on; ParsePath trims it
                    // to the path itself.
                    var sub = part.Substring(ind);

                    try
                    {
                        Identifier newComponent;
                        var res = ParsePath(sub, isPerUser, out newPath, out newComponent, isShared, is64);
                        if (res)
                        {
                            if (component == null)
                                component = newComponent;
                            else
                                if (!part.Contains("[#") && newPath.Contains("[#"))
                                    component = newComponent;

                            part = part.Replace(sub, newPath);
                            isParsed = true;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // An ArgumentException from path handling is logged at debug level with
                        // the offending text and then rethrown.
                        Log.Debug(sub);
                        throw;
                    }
                }
            }

            return isParsed;
        }

        /// <summary>
        /// Returns the index of the first ":\" when it plausibly follows a drive letter, else -1.
        /// Index 1 with a letter at position 0 returns 1, and a later index is returned when the
        /// character two places before the colon is not a letter or digit. For example, "x=C:\a"
        /// gives 3 and "abC:\a" gives -1.
        /// </summary>
        private int IsContainDrive(string path)
        {
            var index = path.IndexOf(@":\");

            if (index > 0)
            {
                if ((index == 1) && (char.IsLetter(path[0])))
                    return 1;
                if ((index > 1) && (!char.IsLetterOrDigit(path[index - 2])))
                    return index;
            }

            return -1;
        }

        /// <summary>
        /// Resolves one drive-letter path in order: trim it to the path proper, then look for a
        /// DB.File row (giving "#File"), then the nearest ancestor folder in DB.Directory or the
        /// machine configuration, and finally a DB.Property for the parent folder. The recognized
        /// prefix of parsed is then replaced by "[reference]". For example, "C:\App\data.cfg" with
        /// no file row and directory APPDIR at "C:\App" becomes "[APPDIR]data.cfg".
        /// </summary>
        private bool ParsePath(string path, bool isPerUser, out string parsed, out Identifier component, bool isShared, bool is64)
        {
            component = null;
            parsed = path;
            var isParent = false;
            var reference = string.Empty;

            //workString - string representing the original path 
            var workString = path.Trim();

            if (string.IsNullOrEmpty(workString))
                return false;

            // "X:/" marks a forward-slash path. Such paths skip the file and directory lookups and
            // can only become a property.
            if (workString.IndexOf(@":/") == 1)
                isParent = true;
            else
                if (workString.IndexOf(@":\") != 1)
                    return false;

            var cutPos = workString.Length;
            // For backslash paths the first "/" ends the path, as do " -" and any illegal symbol.
            if (!isParent)
                cutPos = CalculateCutPos(cutPos, workString.IndexOf(@"/"));//no slash "/" occurrences in path

            cutPos = CalculateCutPos(cutPos, workString.IndexOf(" -"));
            cutPos = CalculateCutPos(cutPos, workString.IndexOfAny(_illegalPathSymbols));

            // A further colon after position 2 also ends the path. If the colon is not the last
            // character, the cut falls one character before it, dropping the following drive
            // letter: "C:\a D:\b" becomes "C:\a". If the colon is last, the cut falls on the colon
            // itself.
            var index = workString.IndexOf(':', 2);
            if (index != -1)
            {
                if ((index != workString.Length - 1) || (workString[index] == '\\') || (workString[index] == '/'))
                    index--;
                cutPos = CalculateCutPos(cutPos, index);
            }

            workString = workString.Substring(0, cutPos).Trim();

            if (string.IsNullOrEmpty(workString))
                return false;

            var foundDir = false;

            // Undoes RelaceReservedSymbols' bracket escaping so the file system checks see the
            // real name; it is re-escaped before the final replacement.
            workString = workString.Replace(@"[\[]", "[").Replace(@"[\]]", "]");
            var workStringFileInfo = new ZlpFileInfo(workString);
            var workStringDirInfo = new ZlpDirectoryInfo(workString);
            var exists = workStringFileInfo.Exists;
            // Existence is checked on the local file system; existsLikeDir is true for an existing
            // file or directory.
            var existsLikeDir = exists || workStringDirInfo.Exists;

            // The file lookup runs for an existing file or for a path that exists neither as a
            // file nor as a folder. Existing directories go straight to the directory search.
            if ((exists || !existsLikeDir) && !isParent)
            {
                var lookupName = new List<string>();
                // The lower-cased parent folder text is the prefix that a file row's SetPath must
                // start with.
                var rootPath = workString.Substring(0, workString.LastIndexOf('\\') + 1).ToLower();
                rootPath = rootPath.Replace(@"\\", @"\");
                if (existsLikeDir)
                {
                    lookupName.Add(workStringFileInfo.Name);
                    rootPath = workStringFileInfo.Directory.FullName.ToLower();
                }
                else
                {
                    var candidateName = workString.Substring(workString.LastIndexOf('\\') + 1);
                    lookupName.Add(candidateName);
                    // For a non-existent path, trailing space-separated words are dropped one at a
                    // time until an existing file is found. For example, "C:\App\tool.exe arg"
                    // tries "tool.exe arg" and then "tool.exe". If a candidate exists, only that
                    // name is kept; otherwise all candidates stay, longest first.
                    if (candidateName.LastIndexOf(' ') != -1)
                    {
                        do
                        {
                            candidateName = candidateName.Substring(0, candidateName.LastIndexOf(' '));
                            workStringFileInfo = new ZlpFileInfo(rootPath + candidateName);
                            exists = workStringFileInfo.Exists;
                            if (exists)
                                rootPath = workStringFileInfo.Directory.FullName.ToLower();
                            lookupName.Add(candidateName);
                        } while (!exists && candidateName.LastIndexOf(' ') > -1);
                    }
                    if (exists)
                    {
                        var existingName = lookupName[lookupName.Count - 1];
                        lookupName.Clear();
                        lookupName.Add(existingName);
                    }
                }

                foreach (var fileName in lookupName)
                {
                    string fileLow = fileName.ToLower();

                    //search file by name which contain in path
                    var files = from row in DB.File.Values
                                let shortName = row.FileName.Short ?? string.Empty
                                let longName = row.FileName.Long ?? string.Empty
                                where (!string.IsNullOrEmpty(shortName) && shortName.Equals(fileLow, StringComparison.InvariantCultureIgnoreCase)) ||
                                      (!string.IsNullOrEmpty(longName) && longName.Equals(fileLow, StringComparison.InvariantCultureIgnoreCase))
                                select row;

                    // A row in the same folder with fitting bitness (any bitness when isShared) is
                    // preferred. The loop does not stop at the first hit, so the last such row
                    // wins.
                    foreach (var file in files)
                    {
                        if (file.SetPath.ToLower().StartsWith(rootPath))
                            if (isShared || file.IsX64 == is64)
                            {
                                foundDir = true;
                                reference = "#" + file.File.ToString();
                                component = file.Component_;
                            }
                    }

                    if (!foundDir)
                    {
                        // Without a match on root folder, the first file with the same name and
                        // a fitting bitness is taken.
                        if (files.Any(record => isShared || record.IsX64 == is64))
                        {
                            FileRecord f = files.First(record => isShared || record.IsX64 == is64);
                            component = f.Component_;
                            foundDir = true;
                            reference = "#" + f.File.ToString();
                        }
                    }

                    if (!foundDir)
                        continue;

                    // With suppression on, the first resolved component is remembered. A match
                    // whose directory per-user status differs from isPerUser is dropped, which
                    // stops trying further names and falls through to the directory search.
                    if (SuppressCrossReferences)
                    {
                        if (SuppressedComponent == null)  
                            SuppressedComponent = component;
                        // Should suppress refs on per-user or not (Do not suppress machine-specific components)
                        if (isPerUser && !DB.Directory.IsPerUser(DB.Component[component].Directory)
                            || !isPerUser && DB.Directory.IsPerUser(DB.Component[component].Directory))
                            foundDir = false;
                    }

                    if (!foundDir)
                        break;

                    // Trims any trailing arguments so only the path up to the file name is
                    // replaced.
                    workString = workString.Substring(0, workString.LastIndexOf(fileName) + fileName.Length);
                    break;
                }
            }

            // The directory search walks from the path's own folder, or its parent when the path
            // is not an existing directory, up toward the drive root. offset counts the trailing
            // segments that lie past the searched folder.
            if (!foundDir && !isParent)
            {
                var searchString = workString;
                var offset = 0;
                var isParsedAbsPath = false;

                if (!workStringDirInfo.Exists)
                {
                    searchString = searchString.Substring(0, searchString.LastIndexOf('\\') + 1);
                    offset++;
                }

                do
                {
                    // Reaching "X:" means the drive root: it is searched as "X:\" and the walk
                    // ends after this step.
                    if (searchString.EndsWith(":"))
                    {
                        searchString += @"\";
                        isParsedAbsPath = true;
                    }

                    // searchString always ends in a backslash, so one is appended to each
                    // directory path before the case-insensitive comparison.
                    var directories = from dir in DB.Directory.Values
                                      where dir.Path != null && searchString.Equals(dir.Path + @"\", StringComparison.InvariantCultureIgnoreCase)
                                      select dir;

                    var directory = directories.FirstOrDefault();

                    if (directory != null)
                    {
                        var componentArray = from comp in DB.Component.Values
                                             where comp.Directory == directory.DirectoryId
                                             && (isShared || comp.Attributes.HasFlag(MSILayer.ComponentAttributes.Win64) == is64)
                                             select comp;

                        ComponentRecord cr = componentArray.FirstOrDefault();
                        // Takes the first fitting-bitness component whose identifier does not end
                        // in .dll or .ocx. It falls back to the first fitting one, or null if
                        // there is none.
                        foreach (ComponentRecord fl in componentArray)
                            if (!fl.Component.ToString().ToLower().EndsWith(".dll") && !fl.Component.ToString().ToLower().EndsWith(".ocx"))
                            {
                                cr = fl;
                                break;
                            }
                        component = cr != null ? cr.Component : null;

                        // Cuts workString back by offset backslashes to the searched folder,
                        // keeping the trailing backslash. For example, "C:\App\Sub\x.txt" matched
                        // at "C:\App\" has offset 2 and becomes "C:\App\". With offset 0 the whole
                        // string is kept.
                        cutPos = workString.Length;
                        for (var i = offset; i > 0; i--)
                            cutPos = workString.LastIndexOf('\\', cutPos - 1);

                        if (cutPos == workString.Length)
                            cutPos--;

                        workString = workString.Substring(0, cutPos + 1);
                        reference = directory.DirectoryId.ToString();
                        foundDir = true;
                        break;
                    }

                    // Failing DB.Directory, the folder may be a custom directory in the machine
                    // configuration. Its msi_dir template row supplies the parent and DefaultDir
                    // for a new DB.Directory entry.
                    if (defaultDirList != null)
                    {
                        var machineDir = defaultDirList.CustomDirectories.Find(defdir => defdir.FullPath.ToLower() + @"\" == searchString.ToLower());
                        if (machineDir != null)
                        {
                            var dirElements = BusinessLayer.Common.Utils.SystemData.MsiTemplate.Descendants("msi_dir");
                            foreach (var element in dirElements)
                            {
                                if (element.Attribute("Directory_id").Value.ToLower() == machineDir.DirId.ToLower())
                                {
                                    var id = new Identifier(machineDir.DirId, false);
                                    if (!DB.Directory.ContainsKey(id))
                                    {
                                        string drive = ZlpPathHelper.GetDirectoryPathNameFromFilePath(machineDir.FullPath + @"\");
                                        string defDirName = drive.Substring(drive.LastIndexOf(@"\") + 1);
                                        DB.Directory.Add(id, new DirectoryRecord(id, new Identifier(element.Attribute("Directory_Parent").Value, false), new DefaultDir(element.Attribute("DefaultDir").Value, true), machineDir.FullPath, isPerUser, defDirName, true));
                                    }

                                    string parent = element.Attribute("Directory_Parent").Value;
                                    // The lambda captures the variable parent, so each Find in the
                                    // loop below uses its current value.
                                    var pred = new Predicate<MachineDirectory>(defdir => defdir.DirId.ToLower() == parent.ToLower());
                                    // Walks up Directory_Parent until an existing directory or an
                                    // empty parent is reached, or the parent is not configured in
                                    // defaultDirList or has no row in the template.
                                    while (!DB.Directory.ContainsKey(new Identifier(parent, false)))
                                    {
                                        if (string.IsNullOrEmpty(parent))
                                            break;
                                        else
                                        {
                                            var parentMachineDir = defaultDirList.CustomDirectories.Find(pred);
                                            if (parentMachineDir != null)
                                            {
                                                var oldParent = parent;
                                                foreach (var u in dirElements)
                                                {
                                                    if (u.Attribute("Directory_id").Value.ToLower() == parent.ToLower())
                                                    {
                                                        string drive = ZlpPathHelper.GetDirectoryPathNameFromFilePath(parentMachineDir.FullPath + @"\");
                                                        string defDirName = string.Empty;
                                                        if (drive != null) defDirName = drive.Substring(drive.LastIndexOf(@"\") + 1);

                                                        // Each missing ancestor found in both the
                                                        // configuration and the template is added, and the
                                                        // walk moves on to its parent. If no template row
                                                        // matches, parent is unchanged and the loop ends.
                                                        DB.Directory.Add(new Identifier(parent, false), new DirectoryRecord(new Identifier(parent, false), string.IsNullOrEmpty(u.Attribute("Directory_Parent").Value) ? Identifier.NULL : new Identifier(u.Attribute("Directory_Parent").Value, false), new DefaultDir(u.Attribute("DefaultDir").Value, true), parentMachineDir.FullPath, isPerUser, defDirName, true));
                                                        parent = u.Attribute("Directory_Parent").Value;
                                                        break;
                                                    }
                                                }
                                                if (parent == oldParent)
                                                    break;
                                            }
                                            else
                                                break;
                                        }
                                    }
                                    // No component is assigned on this branch; only the directory
                                    // reference is set.
                                    foundDir = true;
                                    isParsedAbsPath = true;
                                    workString = searchString;
                                    reference = id.ToString();
                                    break;
                                }
                            }
                        }
                    }
                    // Ends the walk after a drive root or a matched machine directory.
                    if (isParsedAbsPath) break;


                    // Moves to the parent folder by finding the backslash before the trailing one;
                    // if there is none, the search ends.
                    var p = searchString.Substring(0, searchString.Length - 1).LastIndexOf('\\');
                    if (p == -1) break;
                    //Proceed search in the upper directory
                    searchString = searchString.Substring(0, p + 1);
                    offset++;
                } while (true);
            }

            if (!foundDir)
            {
                // Without the TransformUpdate.Properties option, an unresolved path is reported as
                // parsed but left unchanged.
                if (!DB.IsOptionApplied(TransformUpdate.Properties))
                {
                    parsed = path;
                    return true;
                }

                // Falls back to a property for the path's parent folder. A last separator at
                // position 4 or earlier is too near the drive root, so "C:\x" (separator at
                // position 2) returns false.
                var pos = isParent ? workString.LastIndexOf('/') : workString.LastIndexOf('\\');
                if (pos <= 4)
                    return false;

                workString = workString.Substring(0, pos + 1);
                var pos2 = workString.LastIndexOf('\\', pos - 1);

                if (pos - pos2 < 1)
                    return false;
                // The default property name is the last folder name. For example,
                // "C:\Data\Logs\x.txt" gives workString "C:\Data\Logs\" and name "Logs". An
                // existing DB.Property with that value is reused; otherwise a new unique one is
                // added.
                reference = workString.Substring(pos2 + 1, pos - pos2 - 1);
                var vals = from val in DB.Property.Values
                           where val.Value.ToLower().CompareTo(workString.ToLower()) == 0
                           select val;

                if (vals.Any())
                    reference = vals.First().Property.ToString();
                else
                    reference = DB.Property.AddRecord(DB.Property.GetUniqueIdentifier(reference), workString).ToString();
            }

            // Re-escapes the brackets so workString matches the escaped text in parsed. Replace
            // then swaps every occurrence of the prefix for the bracketed reference.
            workString = replaceSquareBracers.Replace(workString, @"[\$1]");
            if (workString.Length != 0)
                parsed = parsed.Replace(workString, "[" + reference + "]");
            return true;
        }

        /// <summary>
        /// Returns the smaller of two cut positions, ignoring -1 (not found).
        /// </summary>
        private static int CalculateCutPos(int cutPos, int newCutPos)
        {
            if (newCutPos == -1)
                return cutPos;
            return (newCutPos < cutPos) ? newCutPos : cutPos;
        }

        private readonly XContainer _diffFileRoot;
        /// <summary>
        /// Logger shared by the constructor and ParseStringPart.
        /// </summary>
        static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
