/*
 * Helpers that report whether a string holds characters the platform forbids in paths or in file
 * names. Each returns at the first match and throws on a null argument.
 */
using System.IO;

namespace MSIGeneratorWPF.BAL.ValidationRules
{
    public static class PathAndFileNameValidator
    {
        /// <summary>
        /// Return true if invalid chars are found.
        /// </summary>
        public static bool HasInvalidPathChars(string path)
        {
            // Scans once per forbidden character, so the cost is the string length times the size
            // of this set.
            char[] chars = Path.GetInvalidPathChars();
            for (var i = 0; i < chars.Length; i++)
            {
                if (path.IndexOf(chars[i]) != -1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Return true if invalid chars are found.
        /// </summary>
        public static bool HasInvalidFileNameChars(string fileName)
        {
            // This set is larger than the path set and includes the separators, so any full path
            // returns true.
            char[] chars = Path.GetInvalidFileNameChars();
            for (var i = 0; i < chars.Length; i++)
            {
                if (fileName.IndexOf(chars[i]) != -1)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
