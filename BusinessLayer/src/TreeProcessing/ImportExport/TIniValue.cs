/*
 * Holds one INI section/key/value entry with its change state and a set of parameter IDs,
 * serialized as XML attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.DiffModel.AppSettings;

namespace BusinessLayer.TreeProcessing.ImportExport
{
	public class TIniValue : ICanHaveAppSettings
	{

		public TIniValue()
		{
			ParamIDs = new HashSet<string>();
		}

		[XmlAttribute("section")]
		public string Section { get; set; }

		[XmlAttribute("key")]
		public string Key { get; set; }

		[XmlAttribute("value")]
		public string Value { get; set; }

		/// <summary>
		/// Shares storage with Value, so both attributes read and write the same string.
		/// </summary>
		[XmlAttribute("newValue")]
		public string NewValue { get { return Value; } set { Value = value; } }

		[XmlAttribute("oldValue")]
		public string OldValue { get; set; }
		
		[XmlAttribute("action")]
		public IniValueState State { get; set; }

		[XmlIgnore]
		public TFile File { get; set; }

		[XmlAttribute("app_param_id")]
		public string ParamIDsString
		{
			// An empty set yields null, so the attribute is left out of the XML. "a,b,a" reads
			// back as the set {a, b}, and the join order follows the HashSet.
			get { return ParamIDs == null || ParamIDs.Count == 0 ? null : string.Join(",", ParamIDs); }
			set { ParamIDs = String.IsNullOrEmpty(value) ? new HashSet<string>() : new HashSet<string>(value.Split(',')); }
		}

		[XmlIgnore]
		public HashSet<string> ParamIDs { get; set; }
	}
}
