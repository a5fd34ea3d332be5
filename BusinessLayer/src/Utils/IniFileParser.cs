/*
 * Checks INI files and reports how a second file differs from a first as XML "values" elements
 * carrying fileType, section, key and action attributes. CompareIniFiles drives the work.
 * ValidateAndFill parses each file into a flat, ordered list of section, key and comment entries
 * held in two static lists, and the Process* methods then walk those lists in a fixed order to
 * emit added, changed and deleted root keys, sections and section keys. Keys are matched by the
 * text before the first '=', and sections by their header text. An older path, ProcessTextLine
 * with ValueCommentValidation, parses with regex patterns that SetValidatorStrings can replace
 * from configuration, and it escapes commas and semicolons as "[~,]" and "[~;]". DoWriteChangedKey
 * uses the same escaping to find list items that were added or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using log4net;
using System.Reflection;
using System.IO;
using BusinessLayer.Common.Configurations;
using ZetaLongPaths;
using Microsoft.Win32.SafeHandles;
using ZetaLongPaths.Native;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Every member that holds parse state is static, so all instances share it. The constructors
    /// only refresh the configurable patterns and, for the path overload, the static file text.
    /// </summary>
    public class IniFileParser
    {
        /// <summary>
        /// Whole file text read by the path constructor; only the obsolete Validate reads it.
        /// </summary>
        private static string _fileContent;
        /// <summary>
        /// File type written into the fileType attribute of every emitted element; CompareIniFiles
        /// sets it on each call before anything is written.
        /// </summary>
        private static string _filetype;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #region Public constants description

        /// <summary>
        /// Parsed INI file element.
        /// </summary>
        public class IniContent
        {
            /// <summary>
            /// Content data.
            /// </summary>
            public string Content { get; set; }

            /// <summary>
            /// Content data type.
            /// </summary>
            public IniElement ContentType { get; set; }
        }

        /// <summary>
        /// Parse results.
        /// </summary>
        public enum ParseResult
        {
            Success,
            Failure
        };
        /// <summary>
        /// Ini file's key content type.
        /// </summary>
        public enum IniElement
        {
            Section,
            Key,
            Comment
        };
        #endregion

        #region Private contants description

        /// <summary>
        /// Parsed entries of the first and second file compared by CompareIniFiles. ValidateAndFill
        /// clears and refills them on each comparison, so they hold only the latest call's files.
        /// All Process* methods read them by index and rely on both being filled first.
        /// </summary>
        private static List<IniContent> firstFileContent = new List<IniContent>();
        private static List<IniContent> secondFileContent = new List<IniContent>();

        /// <summary>
        /// actionType values written by DoWriteChangedKey when one value list is the other with
        /// items added or removed at one end.
        /// </summary>
        private const string AppendedAction = "appended";
        private const string SubtractedAction = "subtracted";

        #endregion

        /// <summary>
        /// Default patterns for the ProcessTextLine path. SetValidatorStrings may replace each one
        /// from configuration, and each is built into a new Regex on every use.
        /// </summary>
        private static string _sectionValidator = @"^(?<Section>\[.[^;#\f\n\r\t\v]*\]){1,}.*$";
        private static string _keyValidator = @"^(?<Key>.[^;#\f\n\r\t\v]*){1,}.*$";
        private static string _valueValidator = @"^(?<Value>.[^\f\n\r\t\v]*).*$";
        private static string _commentStartValidator = @"^(;|#).*$";
        private static string _commentInsideValidator = @"^(?<Data>.*)\s{1}(;|#).*$";

        /// <summary>
        /// Characters ValidateAndFill accepts on any non-blank line: tab, word characters, space
        /// and the listed punctuation and symbols. A line with any other character fails the whole
        /// file.
        /// </summary>
        private static readonly Regex rxNormalStringCharset = new Regex(@"^[\t\w !""#$%&'\(\)*+,\-\./:;<=>\?@\[\\\]^`{|}~™¦§©®№]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Section header whose name has no whitespace or brackets, optionally followed by
        /// whitespace and a ; or # comment. "[Main] ;note" matches with section "Main"; "[My
        /// Section]" does not match, so it fails validation.
        /// </summary>
        private static readonly Regex rxIniSection = new Regex(@"^\[(?<section>[^\s\[\]]+)\](\s+[;#].*)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Key line: the key starts with a character that is neither whitespace nor '=' and runs to
        /// the first '=', and the value needs at least one character. "a=1" gives key "a" and "a
        /// =1" gives key "a ", while "a=" and " a=1" do not match.
        /// </summary>
        private static readonly Regex rxIniValue = new Regex(@"^(?<key>[^\s=][^=]*)=(?<value>.+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Only the first character counts, so ";x" and "#x" are comments but " ;x" is not and,
        /// having no '=', fails validation.
        /// </summary>
        private static readonly Regex rxComment = new Regex(@"^[;#].*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex rxEmpty = new Regex(@"^\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Loads any override patterns, then reads the file into the shared _fileContent with the
        /// system default encoding.
        /// </summary>
        public IniFileParser(string pathToFile)
        {
            SetValidatorStrings();
            _fileContent = ZlpIOHelper.ReadAllText(pathToFile, Encoding.Default);
        }

        /// <summary>
        /// Only refreshes the configurable patterns from SnapshotConfiguration.
        /// </summary>
        public IniFileParser()
        {
            SetValidatorStrings();
        }

        /// <summary>
        /// Fills content with one entry per non-blank line, in file order: comments as written,
        /// section headers as "[name]" and key lines as the full original line. A null or empty
        /// path gives Success with an empty list. On Failure content is left empty, since it is
        /// cleared at the start and at each rejection.
        /// </summary>
        public static ParseResult ValidateAndFill(string filePath, List<IniContent> content, Encoding defaultEncoding = null)
        {
            // A null defaultEncoding falls back to Encoding.Default, both for reading and as the
            // encoding the file is expected to have.
            var encodingToOpen = defaultEncoding ?? Encoding.Default; // from user settings - or - system settings
            content.Clear();
            if (string.IsNullOrEmpty(filePath))
            {
                return ParseResult.Success;
            }
            // If the encoding EncodingDetector reports for the file differs from the one used for
            // reading, the file is rejected before it is read.
            if (!encodingToOpen.Equals(EncodingDetector.GetFileEncoding(filePath, defaultEncoding))) 
            {
                return ParseResult.Failure;
            }

            var lines = new List<string>();
            SafeFileHandle fileHandle;
            
            try // read file content
            {
                // Opens the file through a ZetaLongPaths native handle, read-only, while sharing
                // read access with other readers.
                fileHandle = ZlpIOHelper.CreateFileHandle(filePath,
                                                            CreationDisposition.OpenExisting,
                                                            ZetaLongPaths.Native.FileAccess.GenericRead,
                                                            ZetaLongPaths.Native.FileShare.Read);
                using (var fs = new FileStream(fileHandle, System.IO.FileAccess.Read))
                using (var sr = new StreamReader(fs, encodingToOpen))
                {
                    // ReadLine splits on CR, LF or CRLF and drops the terminators, so each list
                    // item is one line's text.
                    while (!sr.EndOfStream)
                    {
                        lines.Add(sr.ReadLine());
                    }
                }
            }
            catch (PathTooLongException)
            {
                // These four kinds of read error become Failure. Any other exception propagates,
                // and CompareIniFiles then logs it and returns false.
                return ParseResult.Failure;
            }
            catch (IOException)
            {
                return ParseResult.Failure;
            }
            catch (UnauthorizedAccessException)
            {
                return ParseResult.Failure;
            }
            catch (System.Security.SecurityException)
            {
                return ParseResult.Failure;
            }
            
            var sections = new Dictionary<string, List<string>>(); // 'section name' <---> 'list of keys in it'
            Match sectionMatch;
            string sectionName;
            // Each line is tested in a fixed order (blank, charset, comment, section, key), and
            // the first test that applies decides. A line that matches none of them fails the
            // file.
            foreach (var line in lines)
            {
                // Blank or whitespace-only lines are dropped and never reach content.
                if (rxEmpty.IsMatch(line)) continue;
                if (!rxNormalStringCharset.IsMatch(line))
                {
                    content.Clear();
                    return ParseResult.Failure;
                }
                if (rxComment.IsMatch(line))
                {
                    content.Add(new IniContent { Content = line, ContentType = IniElement.Comment });
                    continue;
                }

                // Section names must be unique in the file. The stored form re-adds the brackets
                // and drops any trailing comment, so "[Main] ;x" is stored as "[Main]".
                if ((sectionMatch = rxIniSection.Match(line)).Success)
                {
                    sectionName = "[" + sectionMatch.Groups["section"].Value + "]";
                    if (sections.ContainsKey(sectionName)) // wrong
                    {
                        content.Clear();
                        return ParseResult.Failure;
                    }
                    // Registers the section so that later key lines can be checked for duplicate
                    // keys inside it.
                    sections[sectionName] = new List<string>();
                    content.Add(new IniContent { Content = sectionName, ContentType = IniElement.Section });
                    continue;
                }
                
                if (rxIniValue.IsMatch(line))
                {
                    // The owning section is the last section entry in content, which is the
                    // nearest header above this line. A key before any header fails the file.
                    var section = content.LastOrDefault(iniContent =>
                        iniContent.ContentType == IniElement.Section);
                    if (section == null) // wrong
                    {
                        content.Clear();
                        return ParseResult.Failure;
                    }

                    // The key name is the text before the first '=' exactly as written, so "a=1"
                    // and "a =2" count as different keys.
                    var keyName = rxIniValue.Match(line).Groups["key"].Value;
                    var keysInSection = sections[section.Content];
                    if (keysInSection.Contains(keyName)) // wrong
                    {
                        content.Clear();
                        return ParseResult.Failure;
                    }

                    // The full line, with its value and spacing, is stored; later comparisons
                    // split it again at the first '='.
                    sections[section.Content].Add(keyName);
                    content.Add(new IniContent { Content = line, ContentType = IniElement.Key });
                    continue;
                }

                content.Clear();
                return ParseResult.Failure;
            }

            return ParseResult.Success;
        }

        /// <summary>
        /// For each of five names, the first IniFileRegExps entry whose AppliedTo equals that name
        /// replaces the matching pattern, and names with no entry keep the current one. The
        /// patterns are static, so a change affects every later parse.
        /// </summary>
        private static void SetValidatorStrings() 
        {
            var comment = SnapshotConfiguration.IniFileRegExps.Where(exps => exps.AppliedTo.CompareTo("ContentCommentStart") == 0);
            
            if (comment.Count() > 0)
            {
                _commentStartValidator = comment.FirstOrDefault().Value;
            }

            comment = SnapshotConfiguration.IniFileRegExps.Where(exps => exps.AppliedTo.CompareTo("ContentCommentInside") == 0);

            if (comment.Count() > 0)
            {
                _commentInsideValidator = comment.FirstOrDefault().Value;
            }

            var section = SnapshotConfiguration.IniFileRegExps.Where(exps => exps.AppliedTo.CompareTo("ContentSection") == 0);

            if (section.Count() > 0)
            {
                _sectionValidator = section.FirstOrDefault().Value;
            }

            var key = SnapshotConfiguration.IniFileRegExps.Where(exps => exps.AppliedTo.CompareTo("ContentKey") == 0);

            if (key.Count() > 0)
            {
                _keyValidator = key.FirstOrDefault().Value;
            }

            var value = SnapshotConfiguration.IniFileRegExps.Where(exps => exps.AppliedTo.CompareTo("ContentValue") == 0);

            if (value.Count() > 0)
            {
                _valueValidator = value.FirstOrDefault().Value;
            }
        }

        /// <summary>
        /// Marked obsolete as an error, so any call from non-obsolete code fails to compile. It
        /// walks _fileContent character by character, ends a line at each CR or LF, passes that
        /// line to ProcessTextLine and stops at the first line that fails.
        /// </summary>
        [Obsolete("Old mechanism is not good for INI validation. It uses wrong encodings.\nUse ValidateAndFill insted.", true)]
        public static ParseResult Validate(List<IniContent> contents)
        {
            var builder = new StringBuilder(_fileContent);
            var i = 0;
            var resultBuilder = new StringBuilder();

            while (i < builder.Length)
            {
                // CR and LF each end a line. In CRLF text the line between them is empty, and
                // ProcessTextLine accepts it without adding anything.
                if (((byte)builder[i] == 13) || ((byte)builder[i] == 10))
                {
                    if ((byte)builder[i] == 13)
                    {
                        if ((builder.Length < (i + 1)) && ((byte)builder[i + 1] == 10))
                        {
                            ++i;
                        }
                    }
                    else if ((byte)builder[i] == 10)
                    {
                        if ((builder.Length < (i + 1)) && ((byte)builder[i + 1] == 13))
                        {
                            ++i;
                        }
                    }


                    if (ProcessTextLine(resultBuilder.ToString(), contents) == ParseResult.Failure)
                    {
                        return ParseResult.Failure;
                    }
                    resultBuilder = new StringBuilder();
                }
                else
                {
                    resultBuilder.Append(builder[i]);
                }
                ++i;
            }

            // Process last string of file
            return (ProcessTextLine(resultBuilder.ToString(), contents) == ParseResult.Failure) ? ParseResult.Failure : ParseResult.Success;
        }

        [Obsolete("Obsolete function", true)]
        public ParseResult Validate()
        {
            // Passes no target list, so lines are only checked, never collected.
            return (Validate(null));
        }

        /// <summary>
        /// Parses file1 as the first (old) file and file2 as the second (new) one, and appends
        /// every difference element to inifileElement when it is not null. Returns false if either
        /// file fails validation or any step throws. Only added entries are copied into values, in
        /// this order: section keys, root keys, then the keys of new sections.
        /// </summary>
        public static bool CompareIniFiles(string file1, string file2, XContainer inifileElement, string filetype, Encoding defaultEncoding = null, List<XElement> values = null)
        {
            _filetype = filetype;
            try
            {
                if (ValidateAndFill(file1, firstFileContent, defaultEncoding) == ParseResult.Failure)
                {
                    return false;
                }
                if (ValidateAndFill(file2, secondFileContent, defaultEncoding) == ParseResult.Failure)
                {
                    return false;
                }

                // The three added steps run first and their elements are collected. The changed
                // and deleted steps only write to inifileElement, so elements appear there in the
                // call order below.
                var addedRootKeys = ProcessAddedRootKeys(inifileElement);
                var allAddedSections = ProcessAddedSections(inifileElement);
                var addedKeys = ProcessAddedKeys(inifileElement);

                if (values != null)
                {
                    values.AddRange(addedKeys);
                    values.AddRange(addedRootKeys);
                    values.AddRange(allAddedSections);
                }

                ProcessRootChangedKeysValues(inifileElement);
                ProcessChangedKeysValues(inifileElement);
                ProcessDeletedRootKeys(inifileElement);
                ProcessDeletedSections(inifileElement);
                ProcessDeletedKeys(inifileElement);
            }
            catch (Exception ex)
            {
                // Any exception from parsing or XML building is logged and reported as false.
                // Elements already added to inifileElement stay there.
                Log.Error(ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports root keys of the second file, meaning key lines before the first section, whose
        /// key is absent from the first file's root keys, as "added" in section "Root". Here
        /// secondFileRootKeys holds the first file's root keys and firstFileRootKeys holds the
        /// second file's.
        /// </summary>
        private static List<XElement> ProcessAddedRootKeys(XContainer element)
        {
            var secondFileRootKeys = GetRootKeys(firstFileContent);
            var firstFileRootKeys = GetRootKeys(secondFileContent);

            var returnedValues = new List<XElement>();
            foreach (var item in firstFileRootKeys)
            {
                bool isFind = true;
                var parts = item.Content.Split(new[] { '=' }, 2);
                var itemKey = parts[0];
                foreach (var itemSecond in secondFileRootKeys)
                {
                    var secondParts = itemSecond.Content.Split(new[] { '=' }, 2);
                    var itemSecondKey = secondParts[0];
                    if (itemSecondKey.Equals(itemKey))
                    {
                        isFind = false;
                    }
                }
                if (isFind)
                {
                    returnedValues.Add(DoWriteAddedDeletedKey("Root", item.Content, "added", element));
                }
            }

            return returnedValues;
        }

        /// <summary>
        /// Mirror of ProcessAddedRootKeys: root keys of the first file with no same-named root key
        /// in the second are written as "deleted".
        /// </summary>
        private static void ProcessDeletedRootKeys(XContainer element)
        {
            var secondFileRootKeys = GetRootKeys(firstFileContent);
            var firstFileRootKeys = GetRootKeys(secondFileContent);

            foreach (var item in secondFileRootKeys)
            {
                bool isFind = true;
                var parts = item.Content.Split(new[] { '=' }, 2);
                var itemKey = parts[0];
                foreach (var itemSecond in firstFileRootKeys)
                {
                    var secondParts = itemSecond.Content.Split(new[] { '=' }, 2);
                    var itemSecondKey = secondParts[0];
                    if (itemSecondKey == itemKey)
                    {
                        isFind = false;
                    }
                }
                if (isFind)
                {
                    DoWriteAddedDeletedKey("Root", item.Content, "deleted", element);
                }
            }
        }

        /// <summary>
        /// For each section name, without brackets, that is in the second file but not in the
        /// first, every key line under it in the second file is written as "added" under that
        /// section name. firstFileSections holds the second file's sections.
        /// </summary>
        private static List<XElement> ProcessAddedSections(XContainer element)
        {
            var firstFileSections = GetSections(secondFileContent);
            var secondFileSections = GetSections(firstFileContent);

            var returnedValues = new List<XElement>();

            foreach (var item in firstFileSections)
            {
                bool isFind = true;
                foreach (var itemSecond in secondFileSections)
                {
                    if (item == itemSecond)
                    {
                        isFind = false;
                        break;
                    }
                }
                if (isFind)
                {
                    returnedValues.AddRange(WriteAddedDeletedSection(secondFileContent, item, "added", element));
                }
            }

            return returnedValues;
        }

        /// <summary>
        /// Pairs each section header of the second file (index i) with the identical header of the
        /// first file (index j) and collects the keys of that section that exist only in the second
        /// file. ValidateAndFill rejects duplicate headers, so each shared section is paired once.
        /// </summary>
        private static List<XElement> ProcessAddedKeys(XContainer element)
        {
            var returnedValues = new List<XElement>();
            for (int i = 0; i < secondFileContent.Count; ++i)
            {
                for (int j = 0; j < firstFileContent.Count; ++j)
                {
                    if (secondFileContent[i].ContentType == IniElement.Section
                        && firstFileContent[j].ContentType == IniElement.Section
                        && secondFileContent[i].Content == firstFileContent[j].Content)
                    {
                        returnedValues.AddRange(WriteAddedChangedKey(i, j, true, element));
                    }
                }
            }

            return returnedValues;
        }

        /// <summary>
        /// For every root key present in both files, writes a changed element from the first file's
        /// line (old) and the second file's line (new). Equal values produce an element that is not
        /// attached.
        /// </summary>
        private static void ProcessRootChangedKeysValues(XContainer element)
        {
            var secondFileRootKeys = GetRootKeys(firstFileContent);
            var firstFileRootKeys = GetRootKeys(secondFileContent);

            foreach (var itemFirst in secondFileRootKeys)
            {
                var firstParts = itemFirst.Content.Split(new[] { '=' }, 2);
                var itemFirstKey = firstParts[0];

                foreach (var itemSecond in firstFileRootKeys)
                {
                    var secondParts = itemSecond.Content.Split(new[] { '=' }, 2);
                    var itemSecondKey = secondParts[0];
                    if (itemSecondKey.Equals(itemFirstKey))
                    {
                        DoWriteChangedKey("Root", itemFirst.Content, itemSecond.Content, element);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same header pairing as ProcessAddedKeys but in changed mode, so only keys
        /// present in both sections are written, and only when their values differ.
        /// </summary>
        private static void ProcessChangedKeysValues(XContainer element)
        {
            for (int i = 0; i < secondFileContent.Count; ++i)
            {
                for (int j = 0; j < firstFileContent.Count; ++j)
                {
                    if (secondFileContent[i].ContentType == IniElement.Section
                        && firstFileContent[j].ContentType == IniElement.Section
                        && secondFileContent[i].Content == firstFileContent[j].Content)
                    {
                        WriteAddedChangedKey(i, j, false, element);
                    }
                }
            }
        }

        /// <summary>
        /// Sections of the first file that are missing from the second; their key lines are taken
        /// from the first file and written as "deleted".
        /// </summary>
        private static void ProcessDeletedSections(XContainer element)
        {
            var firstFileSections = GetSections(firstFileContent);
            var secondFileSections = GetSections(secondFileContent);

            foreach (var item in firstFileSections)
            {
                bool isFind = true;
                foreach (var itemSecond in secondFileSections)
                {
                    if (item == itemSecond)
                    {
                        isFind = false;
                        break;
                    }
                }
                if (isFind)
                {
                    WriteAddedDeletedSection(firstFileContent, item, "deleted", element);
                }
            }
        }

        /// <summary>
        /// Uses the same header pairing again; WriteDeletedKey reports keys of the first file's
        /// section that are absent from the second file's section.
        /// </summary>
        private static void ProcessDeletedKeys(XContainer element)
        {
            for (int i = 0; i < secondFileContent.Count; ++i)
            {
                for (int j = 0; j < firstFileContent.Count; ++j)
                {
                    if (secondFileContent[i].ContentType == IniElement.Section
                        && firstFileContent[j].ContentType == IniElement.Section
                        && secondFileContent[i].Content == firstFileContent[j].Content)
                    {
                        WriteDeletedKey(i, j, element);
                    }
                }
            }
        }

        /// <summary>
        /// Process text line.
        /// </summary>
        /// <param name="inTextLine">Source line.</param>
        /// <param name="contents">Needed item's list.</param>
        /// <returns>Parse result.</returns>
        private static ParseResult ProcessTextLine(string inTextLine, List<IniContent> contents)
        {
            // Skip empty lines
            var textLine = inTextLine.Trim();
            if (String.IsNullOrEmpty(textLine))
            {
                return ParseResult.Success;
            }

            // Check for comments
            var commentRegEx = new Regex(_commentStartValidator);
            // The comment test runs before the section and key tests, so with the default pattern
            // a line starting with ; or # is never a section or key. In every branch a null
            // contents means the line is only checked, not stored.
            if (commentRegEx.IsMatch(textLine) == true)
            {
                if (contents != null)
                {
                    var commentItem = new IniContent { Content = textLine, ContentType = IniElement.Comment };
                    contents.Add(commentItem);
                }
                return ParseResult.Success;
            }

            // Section name
            var sectionRegEx = new Regex(_sectionValidator);
            var regExResult = sectionRegEx.Match(textLine);
            if (regExResult.Success == true)
            {
                if (contents != null)
                {
                    // With the default pattern the Section group runs from the opening bracket to
                    // the last closing bracket before any ; or #, so "[a] x ;c" yields "[a]".
                    var sectionValue = (regExResult.Groups["Section"] != null) ? regExResult.Groups["Section"].Value : textLine;
                    var sectionItem = new IniContent { Content = sectionValue, ContentType = IniElement.Section };
                    contents.Add(sectionItem);
                }
                return ParseResult.Success;
            }

            // Parse key-value
            // Remove comment from value
            if (textLine.Contains("="))
            {
                // Splits at the first '=' only, so any further '=' stays in valueText. A line
                // without '=' falls through to Failure.
                var lineParts = textLine.Split(new[] { '=' }, 2);
                var keyText = lineParts[0];
                var valueText = lineParts[1];

                var keyRegEx = new Regex(_keyValidator);
                var keyRegExResult = keyRegEx.Match(keyText);
                if (keyRegExResult.Success == true)
                {
                    if (contents != null)
                    {
                        var isValueCommentFound = false;
                        var keyValue = (keyRegExResult.Groups["Key"] != null) ? keyRegExResult.Groups["Key"].Value : "";
                        string validatedValue;

                        #region Special characters
                        // Values containing double quotes are rebuilt piece by piece; this test
                        // runs before the single-quote one. Text outside each quoted run has any
                        // inline comment cut and its , and ; escaped, while the quoted run, quotes
                        // included, is copied unchanged. Nothing after a found comment is kept.
                        // With the default patterns, a,"b,c" ;x becomes a[~,]"b,c".
                        if (valueText.Contains('"'))
                        {
                            validatedValue = "";
                            int index = 0;
                            bool end = false;
                            do
                            {
                                int firstQ = valueText.IndexOf('"', index);
                                // secondQ is -1 when no closing quote follows, or when the opening
                                // quote is the last character.
                                int secondQ = (firstQ + 1) < valueText.Length ? valueText.IndexOf('"', firstQ + 1) : -1;
                                if (secondQ == -1)
                                {
                                    // With no closing quote, the whole value is treated as
                                    // unquoted text.
                                    validatedValue += ValueCommentValidation(valueText, ref isValueCommentFound).Replace(",", "[~,]").Replace(";", "[~;]");
                                    end = true;
                                }
                                else
                                {
                                    if (firstQ > index)
                                    {
                                        validatedValue += ValueCommentValidation(valueText.Substring(index, firstQ - index), ref isValueCommentFound).Replace(",", "[~,]").Replace(";", "[~;]");
                                    }
                                    // A comment found in the text before the quote ends the value
                                    // there, and the quoted run is dropped.
                                    if (!isValueCommentFound)
                                    {
                                        validatedValue += valueText.Substring(firstQ, secondQ - firstQ + 1);
                                        if (secondQ + 1 == valueText.Length)
                                        {
                                            end = true;

                                        }
                                        else
                                        {
                                            // After the closing quote, the rest is either empty,
                                            // unquoted text handled in one go, or text with
                                            // another quote, in which case the loop repeats from
                                            // index.
                                            index = secondQ + 1;
                                            firstQ = valueText.IndexOf('"', index);
                                            if (firstQ == -1 && index == valueText.Length)
                                            {
                                                end = true;
                                            }
                                            else if (firstQ == -1 && index < valueText.Length)
                                            {
                                                validatedValue += ValueCommentValidation(valueText.Substring(index), ref isValueCommentFound).Replace(",", "[~,]").Replace(";", "[~;]");
                                                end = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        end = true;
                                    }
                                }
                            }
                            while (!end);
                        }
                        else if (valueText.Contains("'"))
                        {
                            // Same algorithm for single quotes, used only when the value has no
                            // double quote.
                            validatedValue = "";
                            int index = 0;
                            bool end = false;
                            do
                            {
                                int firstQ = valueText.IndexOf("'", index);
                                int secondQ = (firstQ + 1) < valueText.Length ? valueText.IndexOf("'", firstQ + 1) : -1;
                                if (secondQ == -1)
                                {
                                    validatedValue += ValueCommentValidation(valueText, ref isValueCommentFound).Replace(",", "[~,]").Replace(";", "[~;]");
                                    end = true;
                                }
                                else
                                {
                                    if (firstQ > index)
                                    {
                                        validatedValue += ValueCommentValidation(valueText.Substring(index, firstQ - index), ref isValueCommentFound).Replace(",", "[~,]").Replace(";", "[~;]");
                                    }
                                    if (!isValueCommentFound)
                                    {
                                        validatedValue += valueText.Substring(firstQ, secondQ - firstQ + 1);
                                        if (secondQ + 1 == valueText.Length)
                                        {
                                            end = true;

                                        }
                                        else
                                        {
                                            index = secondQ + 1;
                                            firstQ = valueText.IndexOf("'", index);
                                            if (firstQ == -1 && index == valueText.Length)
                                            {
                                                end = true;
                                            }
                                            else if (firstQ == -1 && index < valueText.Length)
                                            {
                                                validatedValue += ValueCommentValidation(valueText.Substring(index), ref isValueCommentFound).Replace(",", "[~,]").Replace(";", "[~;]");
                                                end = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        end = true;
                                    }
                                }
                            }
                            while (!end);
                        }
                        else
                        {
                            // With no quotes, the whole value is comment-stripped and escaped at
                            // once.
                            validatedValue = ValueCommentValidation(valueText, ref isValueCommentFound)
                                .Replace(",", "[~,]").Replace(";", "[~;]");
                        }

                        #endregion

                        // Return full line
                        var fullText = (!String.IsNullOrEmpty(keyValue) && !String.IsNullOrEmpty(validatedValue)) 
                                ? keyValue + "=" + validatedValue : textLine;
                        // The stored text is key=escaped value. When the key or the value came out
                        // empty, for example a value that was only a comment, the trimmed original
                        // line is stored instead.
                        var keyValueItem = new IniContent { Content = fullText, ContentType = IniElement.Key };
                        contents.Add(keyValueItem);
                    }
                    return ParseResult.Success;
                }
            }

            // Reached when the line has no '=' or its key fails the key pattern.
            return ParseResult.Failure;
        }

        /// <summary>
        /// Cuts an inline comment from one unquoted piece of a value and reports through isFound
        /// whether it did; isFound is reset on every call. With the default patterns, "1 ;note"
        /// gives "1" with found set, while "1;note" has no whitespace before the ';' and stays
        /// whole.
        /// </summary>
        private static string ValueCommentValidation(string valueText, ref bool isFound)
        {
            var outValue = valueText;
            isFound = false;

            var valueRegEx = new Regex(_valueValidator);
            var valueRegExResult = valueRegEx.Match(valueText);

            if (valueRegExResult.Success == true)
            {
                // If the value pattern does not match, the input is returned unchanged; with the
                // default pattern an empty piece is such a case.
                outValue = (valueRegExResult.Groups["Value"] != null) ? valueRegExResult.Groups["Value"].Value : "";
                if (!String.IsNullOrEmpty(outValue))
                {
                    var cmtInsideRegEx = new Regex(_commentInsideValidator);
                    var cmtInsideResult = cmtInsideRegEx.Match(outValue);
                    if (cmtInsideResult.Success == true && cmtInsideResult.Groups["Data"] != null)
                    {
                        outValue = cmtInsideResult.Groups["Data"].Value;
                        isFound = true;
                    }
                }
            }
            return outValue;
        }

        /// <summary>
        /// Get section list from file content array.
        /// </summary>
        /// <param name="content">Files content.</param>
        private static List<string> GetSections(List<IniContent> content)
        {
            // Returns section names in file order with every '[' and ']' removed, so "[Main]"
            // becomes "Main". WriteAddedDeletedSection adds the brackets back to find the header.
            var returnVal = new List<string>();
            foreach (var item in content.Where(i => i.ContentType == IniElement.Section))
            {
                returnVal.Add(item.Content.Replace("[", "").Replace("]", ""));
            }

            return returnVal;
        }

        private static List<IniContent> GetRootKeys(List<IniContent> content)
        {
            // Root keys are the key entries before the first section entry; comments there are
            // skipped.
            return content.TakeWhile(element => element.ContentType != IniElement.Section).Where(element => element.ContentType == IniElement.Key).ToList();
        }

        /// <summary>
        /// Writes every non-comment entry between the header "[name]" and the next header as a key
        /// with the given action and section name, and returns the elements.
        /// </summary>
        private static List<XElement> WriteAddedDeletedSection(List<IniContent> content, string name, string action, XContainer element)
        {
            var returnedValues = new List<XElement>();
            for (int i = 0; i < content.Count; ++i)
            {
                if (content[i].Content == String.Format("[{0}]", name))
                {
                    for (int j = i + 1; ((j < content.Count) && (content[j].ContentType != IniElement.Section)); ++j)
                    {
                        if (content[j].ContentType != IniElement.Comment)
                        {
                            returnedValues.Add(DoWriteAddedDeletedKey(name, content[j].Content, action, element));
                        }
                    }
                }
            }

            return returnedValues;
        }

        /// <summary>
        /// secondCnt and firstCnt index the same header in the second and first file. For each key
        /// under that header in the second file, the first file's section is searched for the same
        /// key. In added mode, missing keys become "added" using the second file's line. Otherwise,
        /// found keys become changed elements, with the old value from the first file. Elements
        /// that DoWriteChangedKey builds for equal values are still returned, though they are not
        /// attached.
        /// </summary>
        private static List<XElement> WriteAddedChangedKey(int secondCnt, int firstCnt, bool addedMode, XContainer element)
        {
            var resultValues = new List<XElement>();

            // Starts just past the header and stops at the next header or at the end of the list.
            for (secondCnt++; ((secondCnt < secondFileContent.Count) && (secondFileContent[secondCnt].ContentType != IniElement.Section));
                 secondCnt++)
            {
                if (secondFileContent[secondCnt].ContentType != IniElement.Comment)
                {
                    var secondElement = secondCnt;
                    var i = firstCnt + 1;
                    var keyNotFound = true;
                    var firstElement = 0;
                    var secondGlobalElement = 0;

                    for (; ((i < firstFileContent.Count) && (firstFileContent[i].ContentType != IniElement.Section)); i++)
                    {
                        if (firstFileContent[i].ContentType != IniElement.Comment)
                        {
                            var firstParts = firstFileContent[i].Content.Split(new[] { '=' }, 2);
                            if (firstParts != null)
                            {
                                var firstKeyValue = firstParts[0];
                                var secondParts = secondFileContent[secondCnt].Content.Split(new[] { '=' }, 2);
                                if (secondParts != null)
                                {
                                    var secondKeyValue = secondParts[0];
                                    // Keys are compared as the text before the first '='.
                                    // ValidateAndFill allows no duplicate keys within a section,
                                    // so at most one line matches.
                                    if (firstKeyValue == secondKeyValue)
                                    {
                                        keyNotFound = false;
                                        firstElement = i;
                                        secondGlobalElement = secondElement;
                                    }
                                }
                            }
                        }
                    }
                    if (keyNotFound && (addedMode != false))
                    {
                        resultValues.Add(DoWriteAddedDeletedKey(firstFileContent[firstCnt].Content.Replace("[", "").Replace("]", ""),
                                                 secondFileContent[secondCnt].Content, "added", element));
                    }
                    else if (!addedMode && !keyNotFound)
                    {
                        resultValues.Add(DoWriteChangedKey(firstFileContent[firstCnt].Content.Replace("[", "").Replace("]", ""),
                                                firstFileContent[firstElement].Content,
                                                secondFileContent[secondGlobalElement].Content, element));
                    }
                }
            }

            return resultValues;
        }

        /// <summary>
        /// Mirror of WriteAddedChangedKey for deletions: keys under the first file's header with no
        /// same-named key under the second file's header become "deleted", using the first file's
        /// line for the value.
        /// </summary>
        private static void WriteDeletedKey(int secondCnt, int firstCnt, XContainer element)
        {
            // Moves past the header line to the section's first entry.
            firstCnt++;

            for (;
                 ((firstCnt < firstFileContent.Count) && (firstFileContent[firstCnt].ContentType != IniElement.Section));
                 firstCnt++)
            {
                if (firstFileContent[firstCnt].ContentType != IniElement.Comment)
                {
                    var i = secondCnt + 1;
                    var keyNotFound = true;

                    for (;
                         ((i < secondFileContent.Count) && (secondFileContent[i].ContentType != IniElement.Section));
                         i++)
                    {
                        if (secondFileContent[i].ContentType != IniElement.Comment)
                        {
                            var firstParts = firstFileContent[firstCnt].Content.Split(new[] { '=' }, 2);
                            var firstKeyValue = firstParts[0];
                            var secondParts = secondFileContent[i].Content.Split(new[] { '=' }, 2);
                            var secondKeyValue = secondParts[0];
                            if (firstKeyValue == secondKeyValue)
                            {
                                keyNotFound = false;
                            }
                        }
                    }
                    // The section name comes from the second file's header, which has the same
                    // text as the first file's.
                    if (keyNotFound)
                    {
                        DoWriteAddedDeletedKey(secondFileContent[secondCnt].Content.Replace("[", "").Replace("]", ""),
                                                firstFileContent[firstCnt].Content, "deleted", element);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a changed element for one key. firstData is the old line and secondData the new
        /// one, each split at the first '='. Values are compared after escaping , and ; so that
        /// list items can be matched by separator. Identical values return a bare "values" element
        /// that is not added to element.
        /// </summary>
        private static XElement DoWriteChangedKey(string sectionName, string firstData, string secondData, XContainer element)
        {
            var firstParts = firstData.Split(new[] { '=' }, 2);
            var firstKeyKey = firstParts[0];
            var firstValueKey = firstParts[1].Replace(",", "[~,]").Replace(";", "[~;]");

            var secondParts = secondData.Split(new[] { '=' }, 2);
            var secondValueKey = secondParts[1].Replace(",", "[~,]").Replace(";", "[~;]");

            if (firstValueKey == secondValueKey)
            {
                return new XElement("values");
            }

            var appended = false;
            var subtracted = false;
            var difference = string.Empty;
            // Subtracted means the old value is the new one with extra items in front or behind.
            // For old a,b,c and new c, the escaped old value "a[~,]b[~,]c" ends with "[~,]c", and
            // the prefix before it, "a[~,]b", is the difference, later written as "a,b".
            var endsWith = firstValueKey.EndsWith("[~,]" + secondValueKey) || firstValueKey.EndsWith("[~;]" + secondValueKey);
            var startsWith = firstValueKey.StartsWith(secondValueKey + "[~,]") || firstValueKey.StartsWith(secondValueKey + "[~;]");
            if (endsWith)
            {
                var index = firstValueKey.IndexOf("[~,]" + secondValueKey);

                if (index > 0)
                {
                    difference = firstValueKey.Substring(0, index);
                }
                else
                {
                    index = firstValueKey.IndexOf("[~;]" + secondValueKey);
                    if (index > 0)
                    {
                        difference = firstValueKey.Substring(0, index);
                    }
                }
                subtracted = true;
            }
            else if (startsWith)
            {
                // Both separators are four characters long, so this length fits either. For old
                // a,b and new a, "a[~,]" is skipped and the difference is "b".
                var diffStartIndex = (secondValueKey + "[~,]").Length;

                difference = firstValueKey.Substring(diffStartIndex);

                subtracted = true;
            }

            // Appended is the mirror case, where the new value is the old one with items added in
            // front or behind. For example, old b and new a,b gives the difference a.
            var firstIsSub = secondValueKey.EndsWith("[~,]" + firstValueKey) || secondValueKey.EndsWith("[~;]" + firstValueKey);
            var secondIsSub = secondValueKey.StartsWith(firstValueKey + "[~,]") || secondValueKey.StartsWith(firstValueKey + "[~;]");
            if (firstIsSub)
            {
                var index = secondValueKey.IndexOf("[~,]" + firstValueKey);

                if (index > 0)
                {
                    difference = secondValueKey.Substring(0, index);
                }
                else
                {
                    index = secondValueKey.IndexOf("[~;]" + firstValueKey);
                    if (index > 0)
                    {
                        difference = secondValueKey.Substring(0, index);
                    }
                }
                appended = true;
            }
            else if (secondIsSub)
            {
                var diffStartIndex = (firstValueKey + "[~,]").Length;

                difference = secondValueKey.Substring(diffStartIndex);

                appended = true;
            }

            var subAction = "";
            var differenceOut = "";
            if (subtracted || appended)
            {
                // actionType and difference stay empty when neither pattern fits, as for old 1 and
                // new 2.
                subAction = (appended ? AppendedAction : SubtractedAction);
                differenceOut = difference.Replace("[~,]", ",").Replace("[~;]", ";").Trim();
            }

            var returnedValues = new XElement("values");
            // Old and new values are written unescaped and trimmed, while the key keeps any spaces
            // written before '='.
            returnedValues.Add(new XAttribute("fileType", _filetype),
                               new XAttribute("section", sectionName),
                               new XAttribute("key", firstKeyKey),
                               new XAttribute("oldValue", firstValueKey.Replace("[~,]", ",").Replace("[~;]", ";").Trim()),
                               new XAttribute("newValue", secondValueKey.Replace("[~,]", ",").Replace("[~;]", ";").Trim()),
                               new XAttribute("action", "changed"),
                               new XAttribute("actionType", subAction),
                               new XAttribute("difference", differenceOut));
            if (element != null)
            {
                element.Add(returnedValues);
            }
            return returnedValues;
        }

        /// <summary>
        /// Builds an added or deleted element from one key line. The key and value are trimmed, and
        /// any [~,] or [~;] in the value is turned back into , or ;. The line must contain '=',
        /// which every key entry from ValidateAndFill does.
        /// </summary>
        private static XElement DoWriteAddedDeletedKey(string sectionName, string data, string action, XContainer element)
        {
            var parts = data.Split(new[] { '=' }, 2);
            var tokenText = parts[0].Trim();
            var firstValueKey = parts[1].Replace("[~,]", ",").Replace("[~;]", ";").Trim();
            var returnedValues = new XElement("values");
            returnedValues.Add(new XAttribute("fileType", _filetype), new XAttribute("section", sectionName),
                               new XAttribute("key", tokenText),
                               new XAttribute("value", firstValueKey),
                               new XAttribute("action", action));
            if (element != null)
            {
                element.Add(returnedValues);
            }
            return returnedValues;
        }
    }
}
