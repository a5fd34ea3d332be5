using System.ComponentModel;

namespace MSIGeneratorWPF.BAL
{
	#region Msi Property Data Container
	/// <summary>
	/// One property of a vendor package whose value the captured installation changed: its name,
	/// the new value and whether it goes into the transform. Each setter raises PropertyChanged
	/// under its own property name.
	/// </summary>
	public class MsiProperty : INotifyPropertyChanged
	{
		string	_name;
		string	_newValue;
		bool	_isChecked;

		#region Properties
		public string Name
		{
			get { return _name; }
			set
			{
				_name = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Name"));
			}
		}

		public string NewValue
		{
			get { return _newValue; }
			set
			{
				_newValue = value;
				OnPropertyChanged(new PropertyChangedEventArgs("NewValue"));
			}
		}

		/// <summary>
		/// Only checked properties are passed on to the transform.
		/// </summary>
		public bool IsChecked
		{
			get { return _isChecked; }
			set
			{
				_isChecked = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));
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
		/// A separate property with the same values, so a dialog can edit it and the original stays
		/// unchanged until the edits are accepted.
		/// </summary>
		public MsiProperty Copy()
		{
			return new MsiProperty { Name = Name, NewValue = NewValue, IsChecked = IsChecked };
		}
	}
	#endregion
}
