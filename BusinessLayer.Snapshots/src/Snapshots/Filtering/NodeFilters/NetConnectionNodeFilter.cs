/*
 * Filters the networkConnectionsAndAdapters section by matching each node's name attribute against
 * the name patterns of networkconnection items.
 */
using System.Xml.Linq;

using BusinessLayer.Common.Messaging;
using System;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
    class NetConnectionNodeFilter : NodeFilterBase
    {
        #region INodeFilter Members

        public override bool IsExclusionItemApplicable(string exclItenType)
        {
            return exclItenType.ToLower().Equals("networkconnection");
        }
        public override string FilterNodeName
        {
            get
            {
                return "networkConnectionsAndAdapters";
            }
        }

        public override string StartLogMessage
        {
            get
            {
                return Messages.GetText("FILTERING_NET_CONNS");
            }
        }

        public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
        {
            var filterItems = action == ExlusionListItemType.Exclusion ? _exclusionItems : _inclusionItems;

            if (filterItems.Count == 0)
            {
                return NodeFilterResult.FilterEmpty;
            }
            foreach (ExclusionListFilterItem item in filterItems)
            {
                // Elements are checked whatever their name. One without a name attribute, or
                // matched by no item whose name pattern is valid and has no parent reference,
                // gives LeafNotMatch.
                if (item.Name.IsValid && !item.Name.HasParentRef && element.Attribute("name") != null && item.Name.IsMatch(element.Attribute("name").Value))
                {
                    return NodeFilterResult.LeafMatch;
                }
            }
            return NodeFilterResult.LeafNotMatch;
        }

        public override void SetDescedantsInclusion(XElement element, bool isIncluded)
        {
            // Passing null marks every descendant, not only elements with one name.
            SetDescedantsInclusion(element, isIncluded, null);
        }

        #endregion

    }
}
