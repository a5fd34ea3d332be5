using System.Collections.Generic;
using System.Xml.Serialization;
using BusinessLayer.Utils.Interfaces;

namespace BusinessLayer.TreeProcessing.ImportExport
{
	/// <summary>
	/// The "shortcut" element under a ".lnk" file: what the shortcut starts and how. Short attribute
	/// names are the stored XML format read by the shortcut parse strategy, so renaming them breaks
	/// existing files.
	/// </summary>
	[XmlRoot("shortcut")]
	public class TShortcut : IPostDeserialize
	{
		public TShortcut()
		{
			Arguments = new List<TShortcutArgument>();
			WindowStyle = ShortcutWindowStyle.Normal;
		}

		[XmlAttribute("target")]
		public string Target { get; set; }

		[XmlAttribute("work_dir")]
		public string WorkingDirectory { get; set; }

		/// <summary>
		/// Icon file and index as "path,index".
		/// </summary>
		[XmlAttribute("icon_path")]
		public string IconPath { get; set; }

		/// <summary>
		/// Icon file extracted next to the diff file, relative to its folder.
		/// </summary>
		[XmlAttribute("icon_extracted")]
		public string IconExtracted { get; set; }

		[XmlAttribute("wnd_style")]
		public ShortcutWindowStyle WindowStyle { get; set; }

		/// <summary>
		/// "true" or "false"; without the attribute the profile decides whether the shortcut is
		/// advertised. Kept as text so a missing attribute stays missing.
		/// </summary>
		[XmlAttribute("advertised")]
		public string Advertised { get; set; }

		[XmlElement("argument")]
		public List<TShortcutArgument> Arguments { get; set; }

		/// <summary>
		/// The ".lnk" file this shortcut was read from; set by TFile, not serialized.
		/// </summary>
		[XmlIgnore]
		public TFile LnkFile { get; set; }

		/// <summary>
		/// The back links of the arguments are not serialized, so they are restored here.
		/// </summary>
		public void PostDeserialized()
		{
			foreach ( var argument in Arguments )
			{
				argument.Shortcut = this;
			}
		}
	}
}
