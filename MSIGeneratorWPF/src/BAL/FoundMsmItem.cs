using System.ComponentModel;

namespace MSIGeneratorWPF.BAL
{
	#region Found Merge Module Data Container
	/// <summary>
	/// One merge module of a pool that the merge-module search matched against the capture, with
	/// its files and registry entries. Only enabled modules are applied to the package and have
	/// their captured resources left out of it.
	/// </summary>
	public class FoundMsmItem : INotifyPropertyChanged
	{
		bool _isEnabled;

		#region Properties
		/// <summary>
		/// The module's file name in the pool.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The folder of the pool that holds the module.
		/// </summary>
		public string PoolPath { get; set; }

		/// <summary>
		/// The module's files from the pool, then the captured files that match them.
		/// </summary>
		public DispatchedObservableCollection<FoundMsmFile> Files { get; set; }

		/// <summary>
		/// The module's registry entries from the pool, then the captured entries that match them.
		/// </summary>
		public DispatchedObservableCollection<FoundMsmReg> Registries { get; set; }

		public bool IsEnabled
		{
			get { return _isEnabled; }
			set
			{
				_isEnabled = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsEnabled"));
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
	}
	#endregion
}
