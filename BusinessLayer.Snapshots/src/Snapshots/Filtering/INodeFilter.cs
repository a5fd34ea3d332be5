using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    /// <summary>
    /// Outcome of filtering a single node, telling the caller how to carry on.
    /// </summary>
    enum NodeFilterResult
    {
        ContainerMatch, ContainerNotMatch, LeafMatch, LeafNotMatch, FilterEmpty, ElementUnknown, ContinueNext, ContainerIncluded
    }

    /// <summary>
    /// Filters one kind of snapshot node against exclusion list items using regex options for
    /// location, name and value.
    /// </summary>
    interface INodeFilter
    {
        bool IsExclusionItemApplicable(string exclItenType);
        string FilterNodeName { get; }
        RegexOptions LocationRegexOptions { get; }
        RegexOptions NameRegexOptions { get; }
        RegexOptions ValueRegexOptions { get; }
        string StartLogMessage { get; }

        void AddExclusionListItems(List<ExclusionListFilterItem> items);
        void AddExclusionListItem(ExclusionListFilterItem filterItem);

        /// <summary>
        /// parentPath is passed by ref so the filter can build on the path of the parent as it
        /// walks down.
        /// </summary>
        NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action);
        /// <summary>
        /// Sets the inclusion of everything below the element.
        /// </summary>
        void SetDescedantsInclusion(XElement element, bool isIncluded);
    }
}
