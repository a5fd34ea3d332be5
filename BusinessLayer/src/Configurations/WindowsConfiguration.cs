/*
 * Keeps named window placements (state, size, position) in a static list, loaded once from a
 * per-user XML file and written back on demand. The static constructor fills the list on first use
 * of the type. It requires the shipped file beside the application, copies it into per-user
 * storage when no per-user copy exists, then reads each "set" element. Callers look up or add
 * entries by name, then call Save to rewrite the per-user file.
 */
using System;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;
using System.Collections.Generic;

namespace BusinessLayer.Configurations
{
	public class WindowsConfiguration
	{
		public class WindowSet
		{
			public string Name { get; set; }
			public string State { get; set; }
			public double Height { get; set; }
			public double Width { get; set; }
			public double Left { get; set; }
			public double Top { get; set; }

			public WindowSet(string name, string state, double height, double width, double left, double top)
			{
				Name = name;
				State = state;
				Height = height;
				Width = width;
				Left = left;
				Top = top;
			}
		}

		/// <summary>
		/// Filled by the static constructor; lookups match names with string.CompareTo, a
		/// culture-sensitive comparison.
		/// </summary>
		public static List<WindowSet> WindowSets { get; set; }

		static WindowsConfiguration()
		{
			WindowSets = new List<WindowSet>();
			LoadConfiguration();
		}

		private static string PerUserConfig
		{
			get { return ZlpPathHelper.Combine(GeneralConfiguration.PerUserStorage, "windows.config"); }
		}

		private static void LoadConfiguration()
		{
			// The shipped file must exist even when a per-user copy already does; otherwise the
			// throw surfaces as a TypeInitializationException on first use of the class.
			var configPath = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "windows.config");
			if (!ZlpIOHelper.FileExists(configPath))
				throw new System.IO.FileNotFoundException(Messages.GetText("EXCEPTION_CONFFILE"), configPath);

			if (!ZlpIOHelper.FileExists(PerUserConfig))
			{
				if (!ZlpIOHelper.DirectoryExists(GeneralConfiguration.PerUserStorage))
					ZlpIOHelper.CreateDirectory(GeneralConfiguration.PerUserStorage);
				// This runs only when the per-user file is missing, so saved placements are not
				// replaced by the shipped defaults.
				ZlpIOHelper.CopyFile(configPath, PerUserConfig, false);
			}

			XDocument configXDoc = XDocument.Load(PerUserConfig);
			// An empty root leaves the list empty.
			if (configXDoc.Root == null) return;

			foreach (var setElement in configXDoc.Root.Descendants("set"))
			{
				XAttribute nameAttribute = setElement.Attribute("name");
				// Sets without a non-empty name are skipped, since every lookup is by name.
				if (nameAttribute == null || string.IsNullOrEmpty(nameAttribute.Value)) continue;

				XAttribute stateAttribute = setElement.Attribute("state");
				XAttribute heightAttribute = setElement.Attribute("height");
				XAttribute widthAttribute = setElement.Attribute("width");
				XAttribute leftAttribute = setElement.Attribute("left");
				XAttribute topAttribute = setElement.Attribute("top");

				string state = stateAttribute != null && !string.IsNullOrEmpty(stateAttribute.Value)
					? stateAttribute.Value
					: "Normal";
				// Missing or empty attributes take defaults: a set with only name="Main" becomes
				// Normal, 150 high, 732 wide, at 0,0.
				double height = heightAttribute != null && !string.IsNullOrEmpty(heightAttribute.Value)
					? Convert.ToDouble(heightAttribute.Value)
					: 150;
				double width = widthAttribute != null && !string.IsNullOrEmpty(widthAttribute.Value)
					? Convert.ToDouble(widthAttribute.Value)
					: 732;
				double left = leftAttribute != null && !string.IsNullOrEmpty(leftAttribute.Value)
					? Convert.ToDouble(leftAttribute.Value)
					: 0;
				double top = topAttribute != null && !string.IsNullOrEmpty(topAttribute.Value)
					? Convert.ToDouble(topAttribute.Value)
					: 0;

				WindowSets.Add(new WindowSet(nameAttribute.Value, state, height, width, left, top));
			}
		}

		public static WindowSet GetWindowSet(string name)
		{
			return GetWindowSet(name, false);
		}

		public static WindowSet GetWindowSet(string name, bool create)
		{
			WindowSet set = WindowSets.Where(s => s.Name.CompareTo(name) == 0).FirstOrDefault();
			if (create && set == null)
			{
				// New entries start with empty state and zero size and position until the caller
				// sets them.
				set = new WindowSet(name, string.Empty, 0, 0, 0, 0);
				WindowSets.Add(set);
			}
			return set;
		}

		public static void Save()
		{
			XmlDocument configXDoc = new XmlDocument();
			configXDoc.Load(PerUserConfig);
			// RemoveAll clears every child and attribute of the first "sets" element before one
			// "set" per list entry is appended.
			XmlNode sets = configXDoc.GetElementsByTagName("sets")[0];
			sets.RemoveAll();
			foreach (WindowSet item in WindowSets)
			{
				XmlElement windowsTag = configXDoc.CreateElement("set");
				windowsTag.SetAttribute("name", item.Name);
				windowsTag.SetAttribute("state", item.State);
				windowsTag.SetAttribute("height", item.Height.ToString());
				windowsTag.SetAttribute("width", item.Width.ToString());
				windowsTag.SetAttribute("left", item.Left.ToString());
				windowsTag.SetAttribute("top", item.Top.ToString());
				sets.AppendChild(windowsTag);
			}

			configXDoc.Save(PerUserConfig);
		}
	}
}
