using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BusinessLayer.DiffModel.AppSettings;

namespace BusinessLayer.TreeProcessing.ImportExport
{
	/// <summary>
	/// One "argument" element of a shortcut: its 1-based position on the command line and its
	/// text. Arguments can be bound to application settings like registry and ini values.
	/// </summary>
	public class TShortcutArgument : ICanHaveAppSettings
	{
		public TShortcutArgument()
		{
			ParamIDs = new HashSet<string>();
		}

		[XmlAttribute("pos")]
		public int Position { get; set; }

		[XmlAttribute("value")]
		public string Value { get; set; }

		/// <summary>
		/// "1" quotes the argument, "0" leaves it bare; without the attribute an argument holding a
		/// space is quoted. Kept as text so a loaded file is written back unchanged.
		/// </summary>
		[XmlAttribute("quotes")]
		public string Quotes { get; set; }

		[XmlIgnore]
		public TShortcut Shortcut { get; set; }

		[XmlAttribute("app_param_id")]
		public string ParamIDsString
		{
			// Joined with commas and omitted when empty, as for ini values.
			get { return ParamIDs == null || ParamIDs.Count == 0 ? null : string.Join(",", ParamIDs); }
			set { ParamIDs = String.IsNullOrEmpty(value) ? new HashSet<string>() : new HashSet<string>(value.Split(',')); }
		}

		[XmlIgnore]
		public HashSet<string> ParamIDs { get; set; }
	}
}
