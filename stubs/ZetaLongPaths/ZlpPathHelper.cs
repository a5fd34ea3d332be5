// Replacement for ZetaLongPaths.ZlpPathHelper (long-path file helpers): plain System.IO.Path underneath.
using System.IO;
using System.Linq;

namespace ZetaLongPaths
{
    public static class ZlpPathHelper
    {
        public static string Combine(params string[] paths)
        {
            return Path.Combine(paths.Select(p => p ?? string.Empty).ToArray());
        }

        public static string GetFileNameFromFilePath(string filePath)
        {
            return Path.GetFileName(filePath);
        }

        public static string GetDirectoryPathNameFromFilePath(string filePath)
        {
            return Path.GetDirectoryName(filePath);
        }

        public static string GetExtension(string path)
        {
            return Path.GetExtension(path);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }

        public static string GetPathRoot(string path)
        {
            return Path.GetPathRoot(path);
        }

        public static string ChangeExtension(string path, string extension)
        {
            return Path.ChangeExtension(path, extension);
        }
    }
}
