/*
 * Bindable record of a program's name, publisher and display version string, plus three integer
 * version fields and an integer language. Each setter stores its field and raises PropertyChanged
 * with the property's name, and the constructor assigns through those setters.
 */
using System.ComponentModel;


namespace MSIGeneratorWPF.BAL
{
	#region Program Properties Data Container
	public class ProgrammProperty : INotifyPropertyChanged
	{
		string _name;
		string _publisher;
		string _displayVersion;
		/// <summary>
		/// Version, VersionMajor and VersionMinor are separate integers; nothing here keeps them in
		/// step with DisplayVersion or with each other.
		/// </summary>
		int _version;
		int _versionMajor;
		int _versionMinor;
		int _language;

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

		public string Publisher
		{
			get { return _publisher; }
			set
			{
				_publisher = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Publisher"));
			}
		}

		public string DisplayVersion
		{
			get { return _displayVersion; }
			set
			{
				_displayVersion = value;
				OnPropertyChanged(new PropertyChangedEventArgs("DisplayVersion"));
			}
		}

		public int Version
		{
			get { return _version; }
			set
			{
				_version = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Version"));
			}
		}

		public int VersionMajor
		{
			get { return _versionMajor; }
			set
			{
				_versionMajor = value;
				OnPropertyChanged(new PropertyChangedEventArgs("VersionMajor"));
			}
		}

		public int VersionMinor
		{
			get { return _versionMinor; }
			set
			{
				_versionMinor = value;
				OnPropertyChanged(new PropertyChangedEventArgs("VersionMinor"));
			}
		}

		public int Language
		{
			get { return _language; }
			set
			{
				_language = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Language"));
			}
		}
		#endregion

		#region Events
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Called by every setter, so each assignment notifies listeners even when the value is
		/// unchanged.
		/// </summary>
		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}
		#endregion

		/// <summary>
		/// verMajor and verMinor map to VersionMajor and VersionMinor; the integer arguments are
		/// stored as given, with no range check.
		/// </summary>
		public ProgrammProperty(string name, string publisher, string displayVersion, int version, int verMajor, int verMinor, int language)
		{
			Name = name;
			Publisher = publisher;
			DisplayVersion = displayVersion;
			Version = version;
			VersionMajor = verMajor;
			VersionMinor = verMinor;
			Language = language;
		}
	}
	#endregion
}
