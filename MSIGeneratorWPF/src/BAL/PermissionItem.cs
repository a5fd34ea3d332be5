/*
 * Adapts permission-difference objects from the business layer for display and editing.
 * PermissionItem derives a display path, name and extension from the wrapped object and wraps each
 * of its rules in a PermissionRuleItem that keeps a reference back to it. Its IsInclude is a
 * tri-state summary of the visible rules, and setting it pushes a choice down to the editable
 * ones. Setting a rule's IsIncl writes straight through to the underlying rule and raises an
 * IsInclude change so the summary is read again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.ComponentModel;

using BusinessLayer;
using BusinessLayer.Permissions;
using BusinessLayer.Permissions.Interfaces;

namespace MSIGeneratorWPF.BAL
{
	public class PermissionItem : INotifyPropertyChanged
	{
		/// <summary>
		/// Shortens a leading hive name to its captured letters: HKEY_LOCAL_MACHINE\Software
		/// becomes HKLM\Software, and HKEY_USERS, which has no second letter, becomes HKU.
		/// ExplicitCapture leaves only the named groups, so l1 and l2 are groups 1 and 2.
		/// </summary>
		private static readonly Regex longKeyToShort = new Regex(
		@"^HKEY_((?<l1>L)OCAL_(?<l2>M)ACHINE|(?<l1>C)URRENT_(?<l2>U)SER|(?<l1>U)SERS|(?<l1>C)LASSES_(?<l2>R)OOT|(?<l1>C)URRENT_(?<l2>C)ONFIG)",
		RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		public PermissionItem(IPermissionDifferenceObject baseEl)
		{
			baseElement = baseEl;
			var rulest = new List<PermissionRuleItem>();

			// Gathers each distinct account SID across all of the rules.
			SIDList = new HashSet<string>();
			foreach (var rule in baseElement.IRules)
			{
				var item = new PermissionRuleItem(rule, this);
				rulest.Add(item);
				if (!SIDList.Contains(item.SID))
					SIDList.Add(item.SID);
			}
			rules = rulest;
		}

		private readonly IPermissionDifferenceObject baseElement;
		private List<PermissionRuleItem> rules;

		public event PropertyChangedEventHandler PropertyChanged;

		public PermissonType Type { get { return baseElement.Type; } }
		public string Path
		{
			get
			{
				switch (Type)
				{
					case PermissonType.File:
						// For files the displayed path is the containing folder, while Name and
						// Extension below carry the file part.
						return System.IO.Path.GetDirectoryName(baseElement.Path);
					case PermissonType.RegKey:
						return longKeyToShort.Replace(baseElement.Path, "HK$1$2");
					default:
						return baseElement.Path;
				}
			}
		}
		public string Name
		{
			get
			{
				if (Type != PermissonType.File)
					return string.Empty;
				return System.IO.Path.GetFileNameWithoutExtension(baseElement.Path);
			}
		}
		public string Extension
		{
			get
			{
				if (Type != PermissonType.File)
					return string.Empty;
				return System.IO.Path.GetExtension(baseElement.Path);
			}
		}

		public List<PermissionRuleItem> Rules
		{
			get { return rules; }
			set { rules = value; OnPropertyChanged(new PropertyChangedEventArgs("Rules")); }
		}

		public HashSet<string> SIDList { get; set; }

		private bool? isInclude;
		public bool? IsInclude
		{
			get
			{
				// Only rules with IsShowed count. Example: two visible rules, one included and one
				// excluded, clear both flags and give null; with no visible rules both flags stay
				// true, and the later check leaves the result false.
				var allincluded = true;
				var allexcluded = true;
				foreach (var item in Rules)
					if (item.IsShowed)
					{
						allincluded &= item.IsIncl;
						allexcluded &= !item.IsIncl;
					}

				// Each result is stored in isInclude, which the setter reads when it is given
				// null.
				if (allincluded)
					isInclude = true;

				if (allexcluded)
					isInclude = false;

				if (!allincluded && !allexcluded)
					isInclude = null;

				return isInclude;
			}
			// Only enabled (not NA) and visible rules change. A null value includes them if the
			// last stored state was null, and excludes them otherwise.
			set
			{
				if (!value.HasValue)
				{
					foreach (var item in Rules)
						if(item.IsEnabled && item.IsShowed)
							item.IsIncl = isInclude == null ;
				}
				else
				{
					foreach (var item in Rules)
						if (item.IsEnabled && item.IsShowed)
							item.IsIncl = (value == true);
				}
				isInclude = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsInclude"));
				OnPropertyChanged(new PropertyChangedEventArgs("Rules"));
			}
		}

		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}
	}
	public class PermissionRuleItem : INotifyPropertyChanged
	{
		private readonly IPermissionDifferenceRule baseElement;
		private readonly PermissionItem parentElement;

		public PermissionRuleItem(IPermissionDifferenceRule baseEl, PermissionItem parent)
		{
			baseElement = baseEl;
			parentElement = parent;
			// New rules start visible, so they count in the parent's IsInclude summary.
			IsShowed = true;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public bool IsShowed { get; set; }

		public bool IsIncl
		{
			// Reads and writes the underlying rule directly; no separate local copy of the state
			// is kept.
			get { return baseElement.IsIncluded == IncExcl.Include; }
			set
			{
				baseElement.IsIncluded = value ? IncExcl.Include : IncExcl.Exclude;
				OnPropertyChanged(new PropertyChangedEventArgs("IsIncl"));
				// Raised through this rule's own event with the parent as sender, so a listener on
				// the rule receives it; the parent's PropertyChanged is not raised.
				OnPropertyChanged(parentElement, new PropertyChangedEventArgs("IsInclude"));
			}
		}
		/// <summary>
		/// Rules in State.NA (unchanged) are never changed by the parent's IsInclude setter.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				return baseElement.State != State.NA;
			}
		}
		public string Permissions
		{
			get
			{
				// A Changed rule shows its current rights, a line break, then the old ones, as in
				// "current\n(Old: old)".
				if (baseElement.State != State.Changed)
					return baseElement.RightsString();
				else
					return string.Format("{0}\n({2}: {1})", baseElement.RightsString(), baseElement.OldRightsString(), "Old");
			}
		}
		public string Inherit
		{
			get
			{
				return baseElement.Inherit.ToString();
			}
		}
		public string Propagate
		{
			get
			{
				return baseElement.Propagate.ToString();
			}
		}
		public string Account
		{
			get
			{
				return baseElement.Account;
			}
		}
		public string SID
		{
			get
			{
				return baseElement.SID;
			}
		}
		public State State { get { return baseElement.State; } }

		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}

		public void OnPropertyChanged(object sourse, PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(sourse, e);
		}
	}
}
