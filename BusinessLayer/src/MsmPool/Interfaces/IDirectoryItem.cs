/*
 * Directory node in a file-system tree, holding settable lists of child files and child
 * directories.
 */
using BusinessLayer.MsiParser;
using System.Collections.Generic;

namespace BusinessLayer.MsmPool.Interfaces
{
    public interface IDirectoryItem : IFileSystemItem
    {
        List<IFileItem> Files { get; set; }

        List<IDirectoryItem> Directories { get; set; }
    }
}
