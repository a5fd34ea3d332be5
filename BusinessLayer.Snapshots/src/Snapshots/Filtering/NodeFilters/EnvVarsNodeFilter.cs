/*
 * Filters the env_vars section of the diff: machine and user grouping nodes are passed through,
 * and each var element is matched against the name and value patterns of items whose resource is
 * variable. The result is the classification that FilterManager.FilterNode turns into incl
 * attributes.
 */
using System;
using System.Xml.Linq;

using BusinessLayer.Common.Messaging;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
    internal class EnvVarsNodeFilter : NodeFilterBase
    {
        #region INodeFilter Members

        public override bool IsExclusionItemApplicable(string exclItenType)
        {
            return exclItenType.ToLower().Equals("variable");
        }
        public override string FilterNodeName
        {
            get
            {
                return "env_vars";
            }
        }
        public override System.Text.RegularExpressions.RegexOptions NameRegexOptions
        {
            get
            {
                return System.Text.RegularExpressions.RegexOptions.IgnoreCase;
            }
        }

        public override string StartLogMessage
        {
            get
            {
                return Messages.GetText("FILTERING_ENVS");
            }
        }

        public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
        {
            var filterItems = action == ExlusionListItemType.Exclusion ? _exclusionItems : _inclusionItems;

            string elemName = element.Name.LocalName;
            // The grouping check comes before the empty-list check, so machine and user nodes
            // always pass through and their children are classified on their own.
            if (elemName.Equals("machine") || elemName.Equals("user"))
                return NodeFilterResult.ContinueNext;

            if (filterItems.Count == 0)
                return NodeFilterResult.FilterEmpty;

            if (!elemName.Equals("var") || element.Attribute("name") == null)
                return NodeFilterResult.ElementUnknown;
            // An item's name pattern applies only when it is valid and has no parent reference,
            // and its value pattern likewise; the value pattern succeeds if any case child's text
            // matches. An item matches when every applicable pattern matches, so one with neither
            // pattern applicable matches every var, and the first matching item gives LeafMatch.
            bool match, isValueRegExVaild, isMatch;
            foreach (ExclusionListFilterItem item in filterItems)
            {
                match = item.Name.IsValid && !item.Name.HasParentRef;
                isValueRegExVaild = item.Value.IsValid && !item.Value.HasParentRef;
                isMatch = false;                
                if (isValueRegExVaild)
                {
                    foreach (var e in element.Elements("case"))
                    {
                        if (item.Value.IsMatch(e.Value))
                        {
                            isMatch = true;
                            break;
                        }
                    }                    
                }
                if (!match || item.Name.IsMatch(element.Attribute("name").Value))
                {
                    if (!isValueRegExVaild || isMatch)
                        return NodeFilterResult.LeafMatch;
                }
            }
            return NodeFilterResult.LeafNotMatch;
        }

        public override void SetDescedantsInclusion(XElement element, bool isIncluded)
        {
            SetDescedantsInclusion(element, isIncluded, "var");
        }

        #endregion

    }
}
