/*
 * Builds 8.3-style short names for files and directories and keeps, per directory id, the set of
 * short names already taken. AddNameToCounter reserves names that already exist.
 * GetComplexFileName and GetComplexDirectoryName decide whether a long name breaks the short-name
 * rules and, if so, return "SHORT|long" wrapped in a Filename or DefaultDir. The short part comes
 * from GetShortNameWithCounter, which picks the first free "~N" suffix in the directory's set and
 * records it. The sets are static and outlive each call, so earlier names stay reserved until
 * ResetShortFileNamesCounter clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.Utils;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;

namespace BusinessLayer.Tables.FileSystem
{
    public static class ShortNamesHelper
    {
        /// <summary>
        /// Maps a directory id (a directory name on the obsolete path) to the uppercase short names
        /// reserved in it; AddNameToCounter and GetShortNameWithCounter share these keys.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> shortNamesCounters = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Characters barred from a short name: + , ; = [ ] whitespace and the period. They are
        /// removed when a short name is built, and their presence forces one to be built.
        /// </summary>
        private static readonly Regex shortNameInvalidCharsRe = new Regex(@"[+,;=\[\]\s.]", RegexOptions.Compiled);

        public static void ResetShortFileNamesCounter()
        {
            shortNamesCounters.Clear();
        }

        /// <summary>
        /// Reserves an existing name in dirID's set; an empty dirID or the name "." is ignored. For
        /// "x:Abc~1.txt|Abcdefghij.txt" the colon step keeps "Abc~1.txt|Abcdefghij.txt", the bar
        /// step keeps "Abc~1.txt", and "ABC~1.TXT" is stored.
        /// </summary>
        public static void AddNameToCounter(string dirID, string fileName)
        {
            if (string.IsNullOrEmpty(dirID)) return;

            string name = fileName;
            if (name.Contains(":")) name = name.Split(':')[1];
            if (name.Equals(@".",StringComparison.Ordinal)) return;
            if (name.Contains("|")) name = name.Split('|')[0];
            name = name.ToUpper(CultureInfo.InvariantCulture);

            if (!shortNamesCounters.ContainsKey(dirID))
            {
                shortNamesCounters.Add(dirID, new HashSet<string> {name});
            }
            else if (!shortNamesCounters[dirID].Contains(name))
            {
                shortNamesCounters[dirID].Add(name);
            }
        }

        [Obsolete("This function is used by old deprecated strategies. Do not use it.")]
        public static string GetShortFileName(ZlpFileInfo info)
        {
            // Keeps at most the first four characters of the extension, dot included.
            string extensionShort = info.Extension.Length > 4 ? info.Extension.Substring(0, 4) : info.Extension;
            // info.Name still includes the extension here, so its dot is stripped with the other
            // barred characters before the cut to eight.
            string shortName = shortNameInvalidCharsRe.Replace(info.Name, string.Empty);
            string shortNameWithCounter = GetShortNameWithCounter(shortName.Substring(0, shortName.Length > 8 ? 8 : shortName.Length), extensionShort, info.DirectoryName);
            string res = shortNameWithCounter;
            return res;
        }

        public static Filename GetComplexFileName(string longFileName, string parentDirID)
        {
            // Gives the bare long name when it fits the short-name rules, otherwise "SHORT|long".
            return new Filename(GetComplexName(parentDirID, longFileName, isDirectory:false), compressed:true);
        }

        public static DefaultDir GetComplexDirectoryName(string longDirectoryName, string parentDirID)
        {
            return new DefaultDir(GetComplexName(parentDirID, longDirectoryName, isDirectory: true), compressed:true);
        }

        [Obsolete("This function is used by old deprecated strategies. Do not use it.")]
        public static string GetShortFileNameNoExt(ZlpFileInfo info)
        {
            string shortName = shortNameInvalidCharsRe.Replace(info.Name, string.Empty);
            return GetShortNameWithCounter(shortName.Substring(0, shortName.Length > 8 ? 8 : shortName.Length),
                                           string.Empty, info.DirectoryName);
        }

        private static string GetComplexName(string parentDirID, string fullName, bool isDirectory = false)
        {
            // Directories get no extension; for files the name and extension are split so each can
            // be checked against its own limit.
            string name = isDirectory ? fullName : FileSystemHelper.GetFileNameWithoutExtension(fullName) ?? string.Empty;
            string extension = (isDirectory ? string.Empty : ZlpPathHelper.GetExtension(fullName)) ?? string.Empty;
            // When splitting leaves only an extension, that text is checked as the name instead.
            if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(extension))
            {
                name = extension;
                extension = string.Empty;
            }

            // The extension limit of 4 counts the dot. "ReadMe.txt" (6 and 4 characters, nothing
            // barred) stays as it is; the directory "Program Files" has 13 characters and a space,
            // so it needs a short name.
            bool needShortName = shortNameInvalidCharsRe.IsMatch(name) || shortNameInvalidCharsRe.IsMatch(extension.TrimStart('.')) || name.Length > 8 || extension.Length > 4;

            // The generated short name comes first and the original name second, joined by a bar.
            return needShortName ? string.Format("{0}|{1}", GetShortFileName(parentDirID, fullName, isDirectory), fullName) : fullName;
        }

        private static string GetShortFileName(string dirId, string fileName, bool isDirectory)
        {
            string extension = isDirectory ? string.Empty : ZlpPathHelper.GetExtension(fileName);
            if (!string.IsNullOrEmpty(extension))
            {
                // ".html" is five characters, so the regex strips its dot, the rest is cut to
                // "htm" and the dot is put back, giving ".htm"; ".txt" comes back as ".txt".
                extension = extension.Length > 4 ? "." + shortNameInvalidCharsRe.Replace(extension, string.Empty).Substring(0, 3) : "." + shortNameInvalidCharsRe.Replace(extension, string.Empty);
            }
            else
            {
                extension = string.Empty;
            }

            string name = isDirectory ? fileName : FileSystemHelper.GetFileNameWithoutExtension(fileName);
            // The name loses its barred characters and is cut to eight; the counter step shortens
            // it again.
            string shortName = shortNameInvalidCharsRe.Replace(name ?? string.Empty, string.Empty);
            string shortNameWithCounter = GetShortNameWithCounter(shortName.Substring(0, shortName.Length > 8 ? 8 : shortName.Length), extension, dirId);
            return shortNameWithCounter;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "Stream.Dispose")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Int16.ToString", Justification = "Is is a culture invariant value")]
        private static string GetShortNameWithCounter(string shortName, string extensionShort, string dirName)
        {
            // Uppercasing matches the uppercase entries that AddNameToCounter stores.
            string shortNameUpper = shortName.ToUpper(CultureInfo.InvariantCulture);
            string extensionUpper = extensionShort.ToUpper(CultureInfo.InvariantCulture);
            if (!shortNamesCounters.ContainsKey(dirName))
            {
                shortNamesCounters.Add(dirName, new HashSet<string>());
            }
            HashSet<string> namesDictionary = shortNamesCounters[dirName];

            short counter = 0;
            do
            {
                int maxShortLen = 8;
                // Room for the name is eight minus the length of "~N": counter 1 leaves 6, counter
                // 10 leaves 5.
                int maxNameLen = maxShortLen - (((short)++counter).ToString(CultureInfo.InvariantCulture).Length + 1);
                // Shorter names are not padded; an empty name yields "~1" plus the extension.
                maxNameLen = maxNameLen > shortNameUpper.Length ? shortNameUpper.Length : maxNameLen;
                // For "LONGFILE" with ".TXT" the attempts run "LONGFI~1.TXT", "LONGFI~2.TXT", and
                // then at counter 10 "LONGF~10.TXT".
                string res = String.Concat(shortNameUpper.Substring(0, maxNameLen), "~", counter).ToUpperInvariant() + extensionUpper;
                if (!namesDictionary.Contains(res))
                {
                    // Storing the result reserves it, so the next request for the same directory
                    // moves on to a higher number.
                    namesDictionary.Add(res);
                    return res;
                }
            } while (counter <= Int16.MaxValue);

            throw new OverflowException("Short name counter overflow");
        }
    }
}
