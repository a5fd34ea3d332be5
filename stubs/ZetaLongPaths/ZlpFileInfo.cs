// Replacement for ZetaLongPaths.ZlpFileInfo (long-path file helpers): plain System.IO.FileInfo underneath.
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace ZetaLongPaths
{
    public class ZlpFileInfo
    {
        private readonly FileInfo _info;

        public ZlpFileInfo(string path)
        {
            _info = new FileInfo(path);
        }

        public string Name => _info.Name;

        public string FullName => _info.FullName;

        public long Length => _info.Length;

        public string Extension => _info.Extension;

        public string NameWithoutExtension => Path.GetFileNameWithoutExtension(_info.Name);

        public string DirectoryName => _info.DirectoryName;

        public ZlpDirectoryInfo Directory => new ZlpDirectoryInfo(_info.DirectoryName);

        public bool Exists
        {
            get
            {
                _info.Refresh();
                return _info.Exists;
            }
        }

        public DateTime LastWriteTime
        {
            get { return _info.LastWriteTime; }
            set { _info.LastWriteTime = value; }
        }

        public DateTime CreationTime => _info.CreationTime;

        public Native.FileAttributes Attributes
        {
            get { return (Native.FileAttributes)_info.Attributes; }
            set { _info.Attributes = (System.IO.FileAttributes)value; }
        }

        public void Delete()
        {
            _info.Delete();
        }

        public SafeFileHandle CreateHandle(Native.CreationDisposition creationDisposition, Native.FileAccess fileAccess, Native.FileShare fileShare)
        {
            return ZlpIOHelper.CreateFileHandle(FullName, creationDisposition, fileAccess, fileShare);
        }

        public override string ToString()
        {
            return FullName;
        }
    }
}
