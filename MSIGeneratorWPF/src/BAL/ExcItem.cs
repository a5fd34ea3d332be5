/*
 * Bindable record of an action and a resource kind from the business layer, plus location, name
 * and value strings, each paired with its own text string. Each setter stores its field and then
 * raises PropertyChanged with the property's name. The constructor writes the fields directly, so
 * building an item raises no change events; only later assignments through the properties do.
 */
using System.ComponentModel;

using BusinessLayer.Common;

namespace MSIGeneratorWPF.BAL
{
	public class ExcItem : INotifyPropertyChanged
	{
		ActionType _action;
		ResourceType _resource;
		string _location;
		string _locationText;
		string _name;
		string _nameText;
		string _value;
		string _valueText;
		

		#region Props
		public ActionType Action
		{
			get { return _action; }
			set
			{
				_action = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Action"));
			}
		}

		public ResourceType Resource
		{
			get { return _resource; }
			set
			{
				_resource = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Resource"));
			}
		}

		public string Location
		{
			get { return _location; }
			set
			{
				_location = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Location"));
			}
		}

		public string LocationText
		{
			get { return _locationText; }
			set
			{
				_locationText = value;
				OnPropertyChanged(new PropertyChangedEventArgs("LocationText"));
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

		public string NameText
		{
			get { return _nameText; }
			set
			{
				_nameText = value;
				OnPropertyChanged(new PropertyChangedEventArgs("NameText"));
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

		public string ValueText
		{
			get { return _valueText; }
			set
			{
				_valueText = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ValueText"));
			}
		}


		#endregion

		#region Events
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Passes the event args through unchanged, so the caller chooses which property name is
		/// reported.
		/// </summary>
		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}
		#endregion

		/// <summary>
		/// The arguments come as location, name and value, then their three text counterparts, an
		/// order that differs from the field declarations; swapping two string arguments still
		/// compiles.
		/// </summary>
		public ExcItem(ActionType action, ResourceType resource, string location, string name, string value, string locationText, string nameText, string valueText)
		{
			_action = action;
			_resource = resource;
			_location = location;
			_name = name;
			_value = value;
			_locationText = locationText;
			_nameText = nameText;
			_valueText = valueText;
		}
	}
}
