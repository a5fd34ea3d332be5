/*
 * Matches "service" snapshot elements by their name attribute against the exclusion or inclusion
 * items. No path is tracked, so parentPath is never changed. Any other element is reported as
 * unknown.
 */
using System.Xml.Linq;
using System.Collections.Generic;
using BusinessLayer.Common.Messaging;
namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
	internal class ServicesNodeFilter : NodeFilterBase
	{
		public override bool IsExclusionItemApplicable(string exclItenType)
		{
			return exclItenType.ToLower().Equals("service");
		}
		public override string FilterNodeName
		{
			get
			{
				return "services";
			}
		}
		public override string StartLogMessage
		{
			get
			{
				return Messages.GetText("FILTERING_SERVICES");
			}
		}
		public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
		{
			List<ExclusionListFilterItem> list = action == ExlusionListItemType.Exclusion ? this._exclusionItems : this._inclusionItems;
			// The empty-list check comes first, so FilterEmpty is returned for any element,
			// including non-service ones.
			if (list.Count == 0)
			{
				return NodeFilterResult.FilterEmpty;
			}
			if (!element.Name.LocalName.Equals("service"))
			{
				return NodeFilterResult.ElementUnknown;
			}
			foreach (ExclusionListFilterItem exclusionListFilterItem in list)
			{
				// Items with an invalid name or a parent-ref name are ignored. A service with no
				// name attribute never matches.
				if (exclusionListFilterItem.Name.IsValid && !exclusionListFilterItem.Name.HasParentRef && element.Attribute("name") != null && exclusionListFilterItem.Name.IsMatch(element.Attribute("name").Value))
				{
					return NodeFilterResult.LeafMatch;
				}
			}
			return NodeFilterResult.LeafNotMatch;
		}
		public override void SetDescedantsInclusion(XElement element, bool isIncluded)
		{
			// Only "service" descendants are marked.
			base.SetDescedantsInclusion(element, isIncluded, new string[]
			{
				"service"
			});
		}
	}
}
