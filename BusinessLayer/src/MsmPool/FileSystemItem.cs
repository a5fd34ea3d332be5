/*
 * Common base for pool files and directories, holding the full path, the MSI path, the parent link
 * and the owning pool.
 */
using System;
using BusinessLayer.MsmPool;
using BusinessLayer.MsmPool.Interfaces;

namespace BusinessLayer.MsmPool
{
	[Serializable]
	public abstract class FileSystemItem : IFileSystemItem
	{
		private string name;
		public string Name 
		{
			get
			{
				// Name is derived once from FullPath and then cached. Trailing backslashes are
				// dropped and the last segment is kept, so C:\a\b\ gives b. FullPath must be set
				// before Name is first read.
				if (string.IsNullOrEmpty(name))
				{
					var trimmedPath = FullPath.TrimEnd(new[] { '\\' });
					var pathSplitted = trimmedPath.Split(new[] { '\\' });
					name = pathSplitted[pathSplitted.Length - 1];
				}

				return name;
			}
		}

		public string FullPath { get; set; }
		public string MsiPath { get; set; }
		public IDirectoryItem Parrent { get; set; }

		public bool HasParrent
		{
			get { return Parrent != null; }
		}

		public IMsmPool Pool { get; set; }
	}
}
