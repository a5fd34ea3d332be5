/*
 * Represents one exclusion list file in a checkable list: its full path, a name derived from that
 * path and a description read from the file itself. Both constructors set all four properties and
 * take the description from GetDescription. GetDescription opens the file through the long-path
 * library, parses it as XML and returns the root element's description attribute. A failure at any
 * step is logged and yields an empty description rather than an exception.
 */
using System;
using System.ComponentModel;

using ZetaLongPaths;
using Microsoft.Win32.SafeHandles;
using System.Xml.Linq;
using System.IO;
using PACE.Common.Logging;
using BusinessLayer.Utils;

namespace MSIGeneratorWPF.BAL
{
	public class ExcList : INotifyPropertyChanged
	{
		bool _isChecked;
		string _name;
		string _path;
		string description;

		#region Properties
		public bool IsChecked
		{
			get { return _isChecked; }
			set
			{
				_isChecked = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));
			}
		}

		public string Name
		{
			get { return _name; }
			set
			{
				_name = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Name"));
			}
		}

		public string Path
		{
			get { return _path; }
			set
			{
				_path = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Path"));
			}
		}

		public string Description
		{
			get { return description; }
			set
			{
				description = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Description"));
			}
		}
		#endregion

		#region Events
		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}
		#endregion

		/// <summary>
		/// Checked by default; the second constructor lets the caller choose the starting state.
		/// </summary>
		public ExcList(string path)
		{
			IsChecked = true;
			Path = path;
			// For example, a file named Default.xml gives the name Default.
			Name = FileSystemHelper.GetFileNameWithoutExtension(path);
			Description = GetDescription(path);
		}

		public ExcList(string path, bool isChecked)
		{
			IsChecked = isChecked;
			Path = path;
			Name = FileSystemHelper.GetFileNameWithoutExtension(path);
			Description = GetDescription(path);
		}

		private string GetDescription(string path)
		{
			ZlpFileInfo fi = new ZlpFileInfo(path);
			SafeFileHandle handle;
			FileStream fs;
			XDocument xDoc = null;

			try
			{
				// Opens an existing file only, so a missing path fails here and ends in an empty
				// description; the share flags let others keep reading and writing the file
				// meanwhile.
				handle = fi.CreateHandle(ZetaLongPaths.Native.CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read | ZetaLongPaths.Native.FileShare.Write);
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Error, "Eror creating handle for file:", ex);
				return string.Empty;
			}

			using (fs = new FileStream(handle, FileAccess.Read))
			{
				try
				{
					// A parse error is logged and leaves xDoc null, which falls through to the
					// empty result below.
					xDoc = XDocument.Load(fs);
				}
				catch (Exception ex)
				{
					Logger.Log(LogLevel.Error, "Eror loading exclusion list:", ex);
				}
			}

			if (xDoc != null && xDoc.Root != null)
			{
				XAttribute xDescription = xDoc.Root.Attribute("description");

				if (xDescription != null)
				{
					return xDescription.Value;
				}	
			}

			return string.Empty;
		}

		public void Persist()
		{
		}
	}
}
