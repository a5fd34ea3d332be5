using System;
using BusinessLayer.MsiParser.Interfaces;
using ZetaLongPaths;

namespace BusinessLayer.MsiParser
{
    public class MsiFileItem : IMsiFileItem
    {
        private string dirPath = string.Empty;
        /// <summary>
        /// Gives the string properties empty defaults, so the path-based constructor leaves FileId
        /// and ComponentId empty rather than null.
        /// </summary>
        private MsiFileItem() 
        {
            Name = string.Empty;
            Version = string.Empty;
            Language = string.Empty;
            Size = 0;
            Attributes = 0;
            ComponentId = string.Empty;
            FileId = string.Empty;
        }

        public MsiFileItem(string fileId, string componentId, MsiDirectory dir, string msiName, uint fileSize, string fileVersion, string fileLanguage, uint fileAttributes)
            : this()
        {
            FileId = fileId;
            ComponentId = componentId;
            Directory = dir;
            Name = msiName;
            Size = fileSize;
            Version = fileVersion;
            Language = fileLanguage;
            Attributes = fileAttributes;
        }

        /// <summary>
        /// Builds an item with no Directory and zero Attributes. MsiFullPath then comes from the
        /// directory part of the given path.
        /// </summary>
        public MsiFileItem(string fullMsiPath, uint fileSize, string fileVersion, string fileLanguage)
            : this()
        {
            dirPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(fullMsiPath);
            Name = ZlpPathHelper.GetFileNameFromFilePath(fullMsiPath);
            Size = fileSize;
            Version = fileVersion;
            Language = fileLanguage;
        }

        public string MsiFullPath
        {
            get 
            {
                // Directory takes precedence over dirPath. Example: dirPath "A\B" and Name "f.dll"
                // give "A\B\f.dll". With neither, the result is empty.
                if (Directory != null)
                {
                    return Directory.MsiPath + "\\" + (string)Name; 
                }
                if (!string.IsNullOrEmpty(dirPath))
                {
                    return dirPath + "\\" + (string)Name;
                }
                return string.Empty;
            }
        }

        public MsiDirectory Directory { get; private set; }

        public MsiName Name { get; private set; }

        public MsiFileVersion Version { get; private set; }

        public string Language { get; private set; }

        public uint Size { get; private set; }

        public uint Attributes { get; private set; }

        public string ComponentId { get; private set; }

        public string FileId { get; private set; }
    }
}
