using System.Collections.Generic;
using System.ComponentModel;
using BusinessLayer.TreeProcessing.ImportExport;
using PACE.Common.Logging;

namespace MSIGeneratorWPF.BAL
{
	#region Locked File Data Container
	/// <summary>
	/// One row of the locked-file list: a captured file that could not be read or copied into the
	/// package folder, with the path it was to be copied to. IsIncl marks it for another try.
	/// </summary>
	public class LockedFile : INotifyPropertyChanged
	{
		readonly TFile	_file;
		readonly string	_target;
		bool	_isIncl;

		/// <summary>
		/// Takes an entry of the scan's error list: the file and the path the copy was to go to
		/// (the file's own path when it was only checked).
		/// </summary>
		public LockedFile(KeyValuePair<TFile, string> item)
		{
			_file = item.Key;
			_target = item.Value;
			IsIncl = true;
		}

		#region Properties
		/// <summary>
		/// The captured path of the file.
		/// </summary>
		public string Path
		{
			get { return _file.FullPath; }
		}

		public bool IsIncl
		{
			get { return _isIncl; }
			set
			{
				_isIncl = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsIncl"));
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
		/// Copies the file to its target again, as the first pass did; true when it worked. The
		/// processed-files counter rises either way.
		/// </summary>
		public bool Retry()
		{
			return _file.MoveTo(_target, true);
		}

		/// <summary>
		/// Whether the file still cannot be opened for reading; counts it as processed.
		/// </summary>
		public bool IsLocked()
		{
			return _file.IsLocked(true);
		}

		/// <summary>
		/// Logs that the file is still locked or could not be copied.
		/// </summary>
		public void Info()
		{
			Logger.Log(LogLevel.Info, "Locked or not copied: {0}", Path);
		}
	}
	#endregion
}
