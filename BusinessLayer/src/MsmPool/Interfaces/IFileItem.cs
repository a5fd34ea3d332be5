/*
 * File node that joins the file-system tree shape with pool membership, adding version, size and
 * language.
 */
using BusinessLayer.MsiParser;
using BusinessLayer.MsiParser.Interfaces;

namespace BusinessLayer.MsmPool.Interfaces
{
    public interface IFileItem : IFileSystemItem, IMsmPoolItem
    {
        MsiFileVersion Version { get; set; }

        uint Size { get; set; }

        string Language { get; set; }
    }
}
