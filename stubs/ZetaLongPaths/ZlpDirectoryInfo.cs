// Replacement for ZetaLongPaths.ZlpDirectoryInfo (long-path file helpers): plain System.IO.DirectoryInfo underneath.
using System.IO;
using System.Linq;

namespace ZetaLongPaths
{
    /// <summary>
    /// Long paths work only as far as System.IO allows here, unlike ZetaLongPaths, which calls
    /// Win32 with long-path prefixes.
    /// </summary>
    public class ZlpDirectoryInfo
    {
        private readonly DirectoryInfo _info;

        public ZlpDirectoryInfo(string path)
        {
            _info = new DirectoryInfo(path);
        }

        public string Name => _info.Name;

        public string FullName => _info.FullName;

        public bool Exists
        {
            get
            {
                _info.Refresh();
                return _info.Exists;
            }
        }

        public Native.FileAttributes Attributes
        {
            get { return (Native.FileAttributes)_info.Attributes; }
            set { _info.Attributes = (System.IO.FileAttributes)value; }
        }

        public ZlpFileInfo[] GetFiles()
        {
            return _info.GetFiles().Select(f => new ZlpFileInfo(f.FullName)).ToArray();
        }

        public ZlpDirectoryInfo[] GetDirectories()
        {
            return _info.GetDirectories().Select(d => new ZlpDirectoryInfo(d.FullName)).ToArray();
        }

        public void Delete(bool recursive)
        {
            _info.Delete(recursive);
        }

        public override string ToString()
        {
            return FullName;
        }
    }
}
