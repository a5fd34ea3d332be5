using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using BusinessLayer.Utils;
using MSILayer;
using PACE.Common.Logging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL
{
	/// <summary>
	/// A vendor package or an installer log found while an installation was captured, as the wait
	/// screen lists it and found_files.xml keeps it. A package whose log was found too carries both.
	/// From the package and its log come the properties the installation changed and the features
	/// it left out, which a transform of the package takes over.
	/// </summary>
	public class MonitoringFile : INotifyPropertyChanged
	{
		/// <summary>
		/// Matches the feature lines of a verbose installer log, such as
		/// "Feature: Help; Installed: Absent;   Request: Null;   Action: Null".
		/// </summary>
		static readonly Regex rxFeature = new Regex(@"Feature: (?<name>[^;]+); Installed: (?<installed>\w+);\s+Request: (?<request>\w+);\s+Action: (?<action>\w+)",
			RegexOptions.Compiled | RegexOptions.CultureInvariant);

		bool _isChecked;
		MsiState _state;
		FileSystemMonitor.FoundFile _foundMsiFile;
		FileSystemMonitor.FoundFile _foundLogFile;
		DispatchedObservableCollection<MsiProperty> _modifiedProperties;
		List<string> _disabledFeatures = new List<string>();

		/// <summary>
		/// How far the installation of a found package got.
		/// </summary>
		public enum MsiState
		{
			Found,
			Installing,
			Installed
		}

		#region Properties
		public bool IsChecked
		{
			get { return _isChecked; }
			set
			{
				_isChecked = value;
				OnPropertyChanged("IsChecked");
			}
		}

		public MsiState State
		{
			get { return _state; }
			set
			{
				_state = value;
				OnPropertyChanged("State");
			}
		}

		public FileSystemMonitor.FoundFile FoundMsiFile
		{
			get { return _foundMsiFile; }
			set
			{
				_foundMsiFile = value;
				OnPropertyChanged("FoundMsiFile");
			}
		}

		public FileSystemMonitor.FoundFile FoundLogFile
		{
			get { return _foundLogFile; }
			set
			{
				_foundLogFile = value;
				OnPropertyChanged("FoundLogFile");
			}
		}

		/// <summary>
		/// Whether the entry was found while monitoring, not chosen by the user.
		/// </summary>
		public bool IsAddedDuringMonitoring { get; set; }

		/// <summary>
		/// The properties the installation set to other values than the package has; filled by
		/// LoadProperties. Only the checked ones go into a transform.
		/// </summary>
		public DispatchedObservableCollection<MsiProperty> ModifiedProperties
		{
			get { return _modifiedProperties; }
			set
			{
				_modifiedProperties = value;
				OnPropertyChanged("ModifiedProperties");
			}
		}

		/// <summary>
		/// The features of the package that the installation did not install; filled by
		/// LoadProperties.
		/// </summary>
		public List<string> DisabledFeatures
		{
			get { return _disabledFeatures; }
			set { _disabledFeatures = value; }
		}

		[XmlIgnore]
		public bool IsMsi
		{
			get { return FoundMsiFile != null; }
		}

		/// <summary>
		/// A log without a package it belongs to.
		/// </summary>
		[XmlIgnore]
		public bool IsLog
		{
			get { return FoundMsiFile == null && FoundLogFile != null; }
		}

		[XmlIgnore]
		public bool HasLog
		{
			get { return FoundLogFile != null; }
		}

		[XmlIgnore]
		public bool IsCopied
		{
			get { return IsMsi ? FoundMsiFile.IsCopied : HasLog && FoundLogFile.IsCopied; }
		}

		/// <summary>
		/// A package whose copy is there but cannot be opened as an installer database.
		/// </summary>
		[XmlIgnore]
		public bool IsCorrupted
		{
			get
			{
				if (!IsMsi || !FoundMsiFile.IsCopied || !ZlpIOHelper.FileExists(TempMsiPath))
				{
					return false;
				}
				using (var facade = Facade.CreateFacade(TempMsiPath, true))
				{
					return facade == null;
				}
			}
		}

		[XmlIgnore]
		public string MsiName
		{
			get { return IsMsi ? FoundMsiFile.OriginalName : null; }
		}

		[XmlIgnore]
		public string OriginalMsiPath
		{
			get { return IsMsi ? FoundMsiFile.OriginalPath : null; }
		}

		[XmlIgnore]
		public string TempMsiPath
		{
			get { return IsMsi ? FoundMsiFile.TempPath : null; }
		}

		[XmlIgnore]
		public string OriginalLogPath
		{
			get { return HasLog ? FoundLogFile.OriginalPath : null; }
		}
		#endregion

		#region Events
		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		/// <summary>
		/// Reads the changed properties and the left-out features from the package copy and its
		/// log. Values read before, with the user's choices among them, are kept unless reload is
		/// set. Without a readable log nothing changed is known and both lists stay empty.
		/// </summary>
		public void LoadProperties(bool reload)
		{
			if (!reload && ModifiedProperties != null)
			{
				return;
			}

			var properties = new DispatchedObservableCollection<MsiProperty>();
			var disabledFeatures = new List<string>();
			string logPath = HasLog ? FoundLogFile.TempPath : null;
			if (IsMsi && !string.IsNullOrEmpty(logPath) && ZlpIOHelper.FileExists(logPath))
			{
				Dictionary<string, string> packageProperties = ReadPackageProperties();
				foreach (KeyValuePair<string, string> logProperty in MsiLogParser.GetMsiProperties(logPath))
				{
					string packageValue;
					// Only public properties (all capitals) are set from outside a package.
					if (logProperty.Key != logProperty.Key.ToUpperInvariant() ||
						(packageProperties.TryGetValue(logProperty.Key, out packageValue) && packageValue == logProperty.Value) ||
						!MsiLogParser.IsIncludePropertyMst(logProperty.Key, logProperty.Value))
					{
						continue;
					}
					properties.Add(new MsiProperty { Name = logProperty.Key, NewValue = logProperty.Value, IsChecked = true });
				}
				disabledFeatures = ReadDisabledFeatures(logPath);
			}

			ModifiedProperties = properties;
			DisabledFeatures = disabledFeatures;
		}

		/// <summary>
		/// The changed properties by name, read while the package copy and its log are still where
		/// the monitor put them; see LoadProperties for reload. With onlyChecked the properties the
		/// user left out are left out.
		/// </summary>
		public SortedDictionary<string, string> GetPropertiesBeforeCopying(bool reload, bool onlyChecked)
		{
			LoadProperties(reload);
			var result = new SortedDictionary<string, string>();
			foreach (MsiProperty property in ModifiedProperties.Where(property => property.IsChecked || !onlyChecked))
			{
				result[property.Name] = property.NewValue;
			}
			return result;
		}

		/// <summary>
		/// The Property table of the package copy; empty when it cannot be opened.
		/// </summary>
		Dictionary<string, string> ReadPackageProperties()
		{
			var result = new Dictionary<string, string>();
			try
			{
				using (var facade = Facade.CreateFacade(TempMsiPath, true))
				{
					if (facade == null)
					{
						Logger.Log(LogLevel.Error, "Can't open package {0}", TempMsiPath);
						return result;
					}
					foreach (MsiRecord record in facade.Select("Property", null))
					{
						result[record["Property"].StringData] = record["Value"].StringData;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Error, ex, "Can't read the properties of {0}", TempMsiPath);
			}
			return result;
		}

		/// <summary>
		/// The features whose last state in the log is not installed: the action removes them or
		/// leaves absent ones as they are.
		/// </summary>
		static List<string> ReadDisabledFeatures(string logPath)
		{
			var states = new Dictionary<string, bool>();
			try
			{
				using (var reader = new System.IO.StreamReader(new System.IO.FileStream(logPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite), true))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						Match match = rxFeature.Match(line);
						if (match.Success)
						{
							string action = match.Groups["action"].Value;
							states[match.Groups["name"].Value.Trim()] = action == "Absent" || (action == "Null" && match.Groups["installed"].Value == "Absent");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Error, ex, "Can't read the features from {0}", logPath);
			}
			return states.Where(state => state.Value).Select(state => state.Key).ToList();
		}
	}
}
