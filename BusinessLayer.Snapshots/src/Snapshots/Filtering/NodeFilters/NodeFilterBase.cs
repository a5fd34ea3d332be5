/*
 * Shared base for section filters: it keeps the converted exclusion-list items split into
 * exclusion and inclusion lists, which each subclass's Filter chooses between by action. It also
 * supplies default regex options and a helper that marks a subtree's incl attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using ZetaLongPaths;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
    abstract class NodeFilterBase : INodeFilter
    {

        /// <summary>
        /// Items accumulate across calls to the Add methods; nothing here clears them.
        /// </summary>
        protected List<ExclusionListFilterItem> _exclusionItems = new List<ExclusionListFilterItem>();
        protected List<ExclusionListFilterItem> _inclusionItems = new List<ExclusionListFilterItem>();

        #region INodeFilter Members

        public abstract bool IsExclusionItemApplicable(string exclItenType);

        public abstract string FilterNodeName
        {
            get;
        }

        public abstract string StartLogMessage
        {
            get;
        }

        public abstract NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action);

        public abstract void SetDescedantsInclusion(XElement element, bool isIncluded);

        public virtual RegexOptions LocationRegexOptions
        {
            get
            {
                return RegexOptions.None;
            }
        }

        public virtual RegexOptions NameRegexOptions
        {
            get
            {
                return RegexOptions.None;
            }
        }

        public virtual RegexOptions ValueRegexOptions
        {
            get
            {
                return RegexOptions.None;
            }
        }

        public void AddExclusionListItems(List<ExclusionListFilterItem> items)
        {          
            // Items of Exclusion type go to the exclusion list and those of Inclusion type to the
            // inclusion list, keeping their order.
            var exclItems = items.Where(fi => fi.Type == ExlusionListItemType.Exclusion);
            _exclusionItems.AddRange(exclItems);
            var inclItems = items.Where(fi => fi.Type == ExlusionListItemType.Inclusion);
            _inclusionItems.AddRange(inclItems);
        }

        public void AddExclusionListItem(ExclusionListFilterItem filterItem)
        {
            if (filterItem.Type == ExlusionListItemType.Exclusion)
                _exclusionItems.Add(filterItem);
            else
                _inclusionItems.Add(filterItem);
        }

        #endregion

        #region Protected

        /// <summary>
        /// Sets incl on descendants at any depth whose local name is in elementNames, or on all
        /// descendants when null is passed; the element itself is left for the caller to mark.
        /// </summary>
        protected void SetDescedantsInclusion(XElement element, bool isIncluded, params string[] elementNames)
        {
            if (elementNames != null)
            {
                foreach (string elemName in elementNames)
                {
                    foreach (XElement elem in element.Descendants(elemName))
                    {
                        elem.SetAttributeValue("incl", isIncluded ? 1 : 0);
                    }
                }
            }
            else
            {
                foreach (XElement elem in element.Descendants())
                {
                    elem.SetAttributeValue("incl", isIncluded ? 1 : 0);
                }
            }
        }

        #endregion

    }
}
