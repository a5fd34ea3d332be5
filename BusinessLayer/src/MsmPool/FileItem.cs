/*
 * File node of the pool tree, carrying its size, language, version and a list of module GUIDs. The
 * defaults are an empty list, an empty language and version 0.0.0.0.
 */
using System.Collections.Generic;
using System;
using BusinessLayer.MsiParser;

namespace BusinessLayer.MsmPool
{
	public class FileItem : FileSystemItem, Interfaces.IFileItem
	{
	    public FileItem()
	    {
            Msms = new List<Guid>();
            Language = string.Empty;
            Version = new MsiFileVersion("0.0.0.0");
        }

		public List<Guid> Msms { get; set; }
		public MsiFileVersion Version { get; set; }
		public uint Size { get; set; }
		public string Language { get; set; }
	}
}
