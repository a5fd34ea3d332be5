/*
 * Holds one application setting as an inclusion flag plus type, name, value and id strings, for
 * data binding. Every property setter stores its field and then raises PropertyChanged with the
 * property's own name. A bound view therefore refreshes on each assignment, even when the value is
 * unchanged.
 */
using System.ComponentModel;

namespace MSIGeneratorWPF.BAL
{
	#region App Settings Data Container
	public class AppSetting : INotifyPropertyChanged
	{
		bool	_isIncluded;
		string	_type;
		string	_name;
		string	_value;
		string	_id;

		#region Properties
		public bool IsIncluded
		{
			get { return _isIncluded; }
			set
			{
				_isIncluded = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsIncluded"));
			}
		}

		public string Type
		{
			get { return _type; }
			set
			{
				_type = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Type"));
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

		public string Value
		{
			get { return _value; }
			set
			{
				_value = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Value"));
			}
		}

		public string Id
		{
			get { return _id; }
			set
			{
				_id = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Id"));
			}
		}
		#endregion

		#region Events
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged with this object as sender; when no listener is attached, nothing
		/// happens.
		/// </summary>
		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}
		#endregion

		/// <summary>
		/// Assigns through the properties rather than the fields, so construction also runs each
		/// change notification, before any listener can have subscribed.
		/// </summary>
		public AppSetting(bool isIncluded, string type, string name, string value, string id)
		{
			IsIncluded = isIncluded;
			Type = type;
			Name = name;
			Value = value;
			Id = id;
		}
	}
	#endregion
}
