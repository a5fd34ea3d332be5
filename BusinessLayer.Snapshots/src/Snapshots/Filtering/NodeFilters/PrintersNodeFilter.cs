/*
 * Filters the printers section by matching each printer element's name attribute against the name
 * patterns of printer items.
 */
using System;
using System.Xml.Linq;

using BusinessLayer.Common.Messaging;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
    class PrintersNodeFilter : NodeFilterBase
    {

        #region INodeFilter Members

        public override bool IsExclusionItemApplicable(string exclItenType)
        {
            return exclItenType.ToLower().Equals("printer");
        }
        public override string FilterNodeName
        {
            get
            {
                return "printers";
            }
        }

        public override string StartLogMessage
        {
            get
            {
                return Messages.GetText("FILTERING_PRINTERS");
            }
        }

        public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
        {
            var filterItems = action == ExlusionListItemType.Exclusion ? _exclusionItems : _inclusionItems;

            // The empty-list check comes before the element-name check, so with no items any node
            // yields FilterEmpty and FilterManager marks its whole subtree.
            if (filterItems.Count == 0)
            {
                return NodeFilterResult.FilterEmpty;
            }
            if (!element.Name.LocalName.Equals("printer"))
                return NodeFilterResult.ElementUnknown;
            foreach (ExclusionListFilterItem item in filterItems)
            {
                // Only items with a valid name pattern and no parent reference can match; a
                // printer without a name attribute gives LeafNotMatch.
                if (item.Name.IsValid && !item.Name.HasParentRef && element.Attribute("name") != null && item.Name.IsMatch(element.Attribute("name").Value))
                {
                    return NodeFilterResult.LeafMatch;
                }
            }
            return NodeFilterResult.LeafNotMatch;
        }

        public override void SetDescedantsInclusion(XElement element, bool isIncluded)
        {
            // Only printer descendants are marked.
            SetDescedantsInclusion(element, isIncluded, "printer");
        }

        #endregion


    }
}
