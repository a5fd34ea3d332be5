/*
 * Directory node of the pool tree, holding child files and subdirectories. Both lists start empty,
 * so callers can add to them without null checks.
 */
using System.Collections.Generic;
using BusinessLayer.MsmPool;
using BusinessLayer.MsmPool.Interfaces;

namespace BusinessLayer.MsmPool
{
    public class DirectoryItem : FileSystemItem, IDirectoryItem
	{
	    public DirectoryItem() 
	    {
	        Files = new List<IFileItem>();
	        Directories = new List<IDirectoryItem>();
	    }

	    public List<IFileItem> Files { get; set; }
		public List<IDirectoryItem> Directories { get; set; }
	}
}
