/*
 * Bindable record of a shortcut entry: an inclusion flag plus name, folder and CP strings. Each
 * setter stores its field and then raises PropertyChanged with the property's name.
 */
using System.ComponentModel;

namespace MSIGeneratorWPF.BAL
{
	#region Shortcut Item Data Container
	public class Shortcut : INotifyPropertyChanged
	{
		bool isIncluded;
		string name;
		string folder;
		string cp;

		#region Properties
		public bool IsIncluded
		{
			get { return isIncluded; }
			set
			{
				isIncluded = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsIncluded"));
			}
		}

		public string Name
		{
			get { return name; }
			set
			{
				name = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Name"));
			}
		}

		public string Folder
		{
			get { return folder; }
			set
			{
				folder = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Folder"));
			}
		}

		public string CP
		{
			get { return cp; }
			set
			{
				cp = value;
				OnPropertyChanged(new PropertyChangedEventArgs("CP"));
			}
		}
		#endregion

		#region Events
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Does nothing when no listener is attached.
		/// </summary>
		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}
		#endregion

		/// <summary>
		/// Assigns through the properties, so construction also runs every change notification,
		/// before any listener can have subscribed.
		/// </summary>
		public Shortcut(bool isIncluded, string name, string folder, string cp)
		{
			IsIncluded = isIncluded;
			Name = name;
			Folder = folder;
			CP = cp;
		}
	}
	#endregion
}
