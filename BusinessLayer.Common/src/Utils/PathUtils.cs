/*
 * Path helpers: resolve a possibly relative path against a default root, express a path relative
 * to a base directory, and escape some regex characters. A path counts as absolute if it is rooted
 * or starts with "\\".
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZetaLongPaths;

namespace BusinessLayer.Common.Utils
{
    // Utils class
    public static class PathUtils
    {
        // Create normail path from path and default path
        public static string NormilizePath(string path, string defaultRelative, string defaultRoot)
        {
            // For an empty path, defaultRelative is combined with defaultRoot only when
            // defaultRoot is absolute. Otherwise the current directory is returned and
            // defaultRelative is ignored.
            if (string.IsNullOrEmpty(path))
            {
                if (!string.IsNullOrEmpty(defaultRoot))
                {
                    if (Path.IsPathRooted(defaultRoot) || defaultRoot.StartsWith(@"\\"))
                        path = ZlpPathHelper.Combine(defaultRoot, defaultRelative);
                    else
                        path = Environment.CurrentDirectory;
                }
                else
                    path = Environment.CurrentDirectory;
            }
            else
            {
                // An absolute path is returned as given, without being expanded or normalized.
                if (Path.IsPathRooted(path) || path.StartsWith(@"\\"))
                {
                    return path;
                }
                else
                {
                    // A relative path is resolved against defaultRoot by switching the
                    // process-wide current directory to it and switching back afterwards. If
                    // defaultRoot is not absolute, the path resolves against the current
                    // directory.
                    var currDir = Environment.CurrentDirectory;
                    if (!string.IsNullOrEmpty(defaultRoot))
                    {
                        if (Path.IsPathRooted(defaultRoot) || defaultRoot.StartsWith(@"\\"))
                            Environment.CurrentDirectory = defaultRoot;
                    }

                    path = ZlpPathHelper.GetFullPath(path);
                    Environment.CurrentDirectory = currDir;
                }
            }
            return path;
        }

        // Get relative path from basepath
        public static string GetRelativePath(string path, string basePath)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }
            if (string.IsNullOrEmpty(basePath))
            {
                basePath = Environment.CurrentDirectory;
            }
            // When exactly one of the two starts with a backslash, or their roots differ, they
            // share nothing and the path is returned unchanged.
            if ((path.StartsWith(@"\") && !basePath.StartsWith(@"\")) || (!path.StartsWith(@"\") && basePath.StartsWith(@"\")))
            {
                return path;
            }
            if (ZlpPathHelper.GetPathRoot(path)!= ZlpPathHelper.GetPathRoot(basePath))
            {
                return path;
            }
            // Components are split on the directory separator and compared case-sensitively. For
            // C:\a\b\f.txt against C:\a\c, 2 parts match, the tail is "b\f.txt" and one ".." is
            // added, giving "..\b\f.txt".
            string[] pathParts = path.Split(new char[] { Path.DirectorySeparatorChar });
            string[] baseParts = basePath.Split(new char[] { Path.DirectorySeparatorChar });
            int pathCount = pathParts.Length;
            int baseCount = baseParts.Length;
            int commonCount = (pathCount > baseCount) ? baseCount : pathCount;
            int index = 0;
            for (index = 0; index < commonCount; index++)
            {
                if (!pathParts[index].Equals(baseParts[index]))
                {
                    break;
                }
            }
            // Every component of path matched the start of basePath; a deeper basePath, e.g. C:\a
            // against C:\a\c, gives one ".." for each extra component.
            if (index == pathCount)
            {
                if (index == baseCount)
                {
                    // Identical component lists mean the path is the base itself.
                    return ".";
                }
                return new StringBuilder().Insert(0, @"..\", baseCount - index).ToString().TrimEnd('\\');
            }
            StringBuilder builder = new StringBuilder();
            for (int i = index; i < (pathCount - 1); i++)
            {
                builder.AppendFormat(@"{0}\", pathParts[i]);
            }
            builder.Append(pathParts[pathCount - 1]);
            string pathTail = builder.ToString();
            builder = new StringBuilder();
            for (int j = index; j < baseCount; j++)
            {
                builder.Append(@"..\");
            }
            return (builder.ToString() + pathTail);
        }

        [Obsolete("Use Regex.Escape() instead")]
        public static string ReplaceRegexSpecialSymbols(string path)
        {
            // Only backslash, dot, dollar and square and curly brackets are escaped, e.g. "a.b"
            // becomes "a\.b". Adding 2 steps past the inserted backslash and the escaped
            // character.
            char[] specialSymbols = new char[] { '\\', '.', '$', '[', ']', '{', '}' };
            int index = path.IndexOfAny(specialSymbols);
            while (index != -1)
            {
                path = path.Insert(index, @"\");
                index += 2;
                if (index > path.Length)
                {
                    break;
                }
                index = path.IndexOfAny(specialSymbols, index);
            }
            return path;
        }

    }
}
