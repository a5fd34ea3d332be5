/*
 * Decides whether registry snapshot elements ("key" and "value") match the exclusion or inclusion
 * items held by the base class. Key paths are built by appending each key's path attribute to
 * parentPath. Because parentPath is passed by ref, the caller carries the key path down to nested
 * elements. Keys match only as containers. Values match as leaves on location, name and data
 * together, with encoded data decoded first.
 */
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System;
using System.Text;
using System.Collections.Generic;
using BusinessLayer.Common.Messaging;
namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
	internal class RegistryNodeFilter : NodeFilterBase
	{
		/// <summary>
		/// ToLower makes the type check case-insensitive.
		/// </summary>
		public override bool IsExclusionItemApplicable(string exclItenType)
		{
			return exclItenType.ToLower().Equals("registry");
		}
		public override string FilterNodeName
		{
			get
			{
				return "registry";
			}
		}
		public override RegexOptions LocationRegexOptions
		{
			get
			{
				return RegexOptions.IgnoreCase;
			}
		}
		public override RegexOptions NameRegexOptions
		{
			get
			{
				return RegexOptions.IgnoreCase;
			}
		}
		public override string StartLogMessage
		{
			get
			{
				return Messages.GetText("FILTERING_REGISTRY");
			}
		}
		public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
		{
			// The action picks which list is tested: the exclusion items or the inclusion items.
			List<ExclusionListFilterItem> list = action == ExlusionListItemType.Exclusion ? this._exclusionItems : this._inclusionItems;
			string nodePath = this.CreateNodePath(parentPath, element);
			// parentPath is still advanced here, so descendants of a key get the right path even
			// when the list is empty.
			if (list.Count == 0)
			{
				parentPath = nodePath;
				return NodeFilterResult.FilterEmpty;
			}
			foreach (ExclusionListFilterItem exclusionListFilterItem in list)
			{
				bool locationMatches = false;
				// An item whose location has a parent reference never matches by location.
				if (exclusionListFilterItem.Location.IsValid)
				{
					if (exclusionListFilterItem.Location.HasParentRef)
					{
						locationMatches = false;
					}
					else
					{
						locationMatches = exclusionListFilterItem.Location.IsMatch(nodePath);
					}
				}
				switch (element.Name.LocalName)
				{
				case "key":
					// Only keys advance parentPath. For a value, nodePath equals parentPath
					// because CreateNodePath returns it unchanged.
					parentPath = nodePath;
					// A key matches only items that have no name and have either no value or a
					// parent-ref value.
					if (locationMatches && !exclusionListFilterItem.Name.IsValid && (!exclusionListFilterItem.Value.IsValid || exclusionListFilterItem.Value.HasParentRef))
					{
						return NodeFilterResult.ContainerMatch;
					}
					break;
				case "value":
					// A value is skipped only when the item has a valid location that does not
					// match. Items with no valid location apply to values under any key.
					if (!locationMatches && exclusionListFilterItem.Location.IsValid)
					{
						continue;
					}
					bool nameMatches = !exclusionListFilterItem.Name.IsValid;
					if (exclusionListFilterItem.Name.IsValid)
					{
						if (exclusionListFilterItem.Name.HasParentRef)
						{
							// Resolution uses the current key path. If the name is no longer valid
							// afterwards, it counts as a match.
							exclusionListFilterItem.Name.ResolveParentRef(parentPath);
						}
						if (exclusionListFilterItem.Name.IsValid)
						{
							nameMatches = exclusionListFilterItem.Name.IsMatch(element.Attribute("name").Value);
						}
						else
						{
							nameMatches = true;
						}
					}
					bool dataMatches = !exclusionListFilterItem.Value.IsValid;
					if (exclusionListFilterItem.Value.IsValid)
					{
						if (exclusionListFilterItem.Value.HasParentRef)
						{
							dataMatches = true;
						}
						else if (exclusionListFilterItem.Value.IsBinPath)
						{
							// Binary-path items match only values that have a "cs" attribute or
							// type "3". Otherwise dataMatches stays false.
							if (element.Attribute("cs") != null || (element.Attribute("type") != null && element.Attribute("type").Value.Equals("3")))
							{
								dataMatches = true;
							}
						}
						else
						{
							// Plain value items skip values that have both "cs" and type "3".
							if (element.Attribute("cs") != null && element.Attribute("type") != null && element.Attribute("type").Value.Equals("3"))
							{
								continue;
							}
							string data = element.Value;
							if (element.Attribute("enc") != null)
							{
								// With "enc" present, the text is base64 of UTF-16LE bytes.
								data = Encoding.Unicode.GetString(Convert.FromBase64String(data));
							}
							dataMatches = exclusionListFilterItem.Value.IsMatch(data);
						}
					}
					if (nameMatches && dataMatches)
					{
						return NodeFilterResult.LeafMatch;
					}
					break;
				default:
					// With a non-empty list, any other element name returns on the first item.
					return NodeFilterResult.ElementUnknown;
				}
			}
			// This is reached only when no item matched.
			if (!element.Name.LocalName.Equals("key"))
			{
				return NodeFilterResult.LeafNotMatch;
			}
			return NodeFilterResult.ContainerNotMatch;
		}
		public override void SetDescedantsInclusion(XElement element, bool isIncluded)
		{
			// Only "key" and "value" descendants are marked.
			base.SetDescedantsInclusion(element, isIncluded, new string[]
			{
				"key",
				"value"
			});
		}
		/// <summary>
		/// Example: parentPath "HKLM\Software" and path "Vendor" give "HKLM\Software\Vendor". An
		/// empty parent gives "Vendor". Non-keys, or keys without a path, return parentPath
		/// unchanged.
		/// </summary>
		private string CreateNodePath(string parentPath, XElement e)
		{
			if (e.Name.LocalName.Equals("key") && e.Attribute("path") != null)
			{
				if (string.IsNullOrEmpty(parentPath))
				{
					return e.Attribute("path").Value;
				}
				return parentPath + "\\" + e.Attribute("path").Value;
			}
			else
			{
				return parentPath;
			}
		}
	}
}
