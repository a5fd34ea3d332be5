/*
 * Marks each node of a snapshot diff XDocument with an "incl" attribute (1 kept, 0 dropped)
 * according to exclusion-list rules. The constructor registers one node filter per kind of
 * top-level diff section. Before each pass, ByExclusionLists groups the list's items by resource,
 * turns their location, name and value texts into regex patterns through
 * EnvironmentVariableParsing, and hands them to each filter that accepts that resource. Filter
 * then sends each child of a matching section into the recursive FilterNode, which asks the filter
 * to classify the node, turns the result into attributes and recurses into containers.
 * ExpresionTest is a standalone helper that applies the same placeholder expansion to one location
 * and name pair.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using log4net;

using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters;

namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    public class FilterManager
    {
        /// <summary>
        /// Regex for a GUID wrapped in braces, with groups of 8, 4, 4, 4 and 12 hex digits; it
        /// replaces the {guid} placeholder in EnvironmentVariableParsing.
        /// </summary>
        private const string GuidPattern = @"\{[a-fA-F0-9]{8,8}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{12,12}\}";

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Section filters are tried in list order: Filter uses the first one whose FilterNodeName
        /// equals a section's local name, and ByExclusionLists feeds items to every filter that
        /// accepts a resource.
        /// </summary>
        private readonly List<INodeFilter> _filters = new List<INodeFilter>();
        private readonly ExclusionList _exclusionList;

        public FilterManager(ExclusionList exclusionList)
        {
            _exclusionList = exclusionList;
            _filters.Add(new LocaldrivesNodeFilter());
            _filters.Add(new RegistryNodeFilter());
            _filters.Add(new ServicesNodeFilter());
            _filters.Add(new PrintersNodeFilter());
            _filters.Add(new EnvVarsNodeFilter());
            _filters.Add(new NetConnectionNodeFilter());
        }

        public string CmePath
        {
            get;
            set;
        }


        /// <summary>
        /// Changes diffFile in place; sections with no registered filter get no incl attributes.
        /// </summary>
        public void Filter(XDocument diffFile)
        {
            // Items are appended to the filters' lists, so each call to Filter adds the exclusion
            // list's items again on top of those from earlier calls.
            PrepareFilters();
            foreach (XElement element in diffFile.Root.Elements())
            {
                XElement current = element;
                INodeFilter filter = _filters.Where(f => current.Name.LocalName.Equals(f.FilterNodeName)).FirstOrDefault();
                if (filter != null)
                {
                    Log.Info(filter.StartLogMessage);
                    foreach (var node in element.Elements())
                    {
                        // Each top-level node starts with an empty parent path in exclusion mode;
                        // inclusion mode is entered only below a container matched by an exclusion
                        // item.
                        FilterNode(filter, node, String.Empty, ExlusionListItemType.Exclusion);
                    }
                }
            }
            Log.Info(Messages.GetText("DIFFFILE_FILTERED"));
        }

        /// <summary>
        /// Recursively classifies elem and writes its incl attribute. action selects which item
        /// list the filter checks: in Exclusion mode a match means drop, in Inclusion mode a match
        /// means keep. The returned value lets the caller decide whether this subtree keeps its
        /// parent container included.
        /// </summary>
        private static NodeFilterResult FilterNode(INodeFilter filter, XElement elem, string parentPath, ExlusionListItemType action)
        {
            // parentPath is a by-value parameter, so a path the filter writes back through ref
            // reaches only this node's children, never its siblings.
            NodeFilterResult filterResult = filter.Filter(elem, ref parentPath, action);
            switch (filterResult)
            {
                #region Leaves

                // A leaf matched by an exclusion item gets incl 0 and one matched by an inclusion
                // item gets 1; LeafNotMatch gives the reverse.
                case NodeFilterResult.LeafMatch:
                    elem.SetAttributeValue("incl", action == ExlusionListItemType.Inclusion ? 1 : 0);
                    break;
                case NodeFilterResult.LeafNotMatch:
                    elem.SetAttributeValue("incl",
                                        action == ExlusionListItemType.Inclusion ? 0 : 1);
                    break;

                #endregion

                #region Containers

                // A container matched by an exclusion item is rechecked child by child against
                // inclusion items, so an inclusion rule can rescue parts of an excluded directory.
                // The container keeps incl 1 and reports ContainerIncluded when at least one child
                // comes back included; otherwise it gets incl 0.
                case NodeFilterResult.ContainerMatch:
                    if (action == ExlusionListItemType.Exclusion)
                    {
                        bool childrenIncluded = false;
                        foreach (XElement childElem in elem.Elements())
                        {
                            NodeFilterResult childFilterResult = FilterNode(filter, childElem, parentPath,
                                                                            ExlusionListItemType.Inclusion);
                            if (childFilterResult == NodeFilterResult.ContainerIncluded ||
                                childFilterResult == NodeFilterResult.LeafMatch)
                            {
                                childrenIncluded = true;
                            }
                            else if (childFilterResult == NodeFilterResult.FilterEmpty)
                            {
                                // FilterEmpty here means the filter has no inclusion items, so
                                // nothing below can be rescued: all descendants are marked
                                // excluded and the remaining children are skipped.
                                filter.SetDescedantsInclusion(elem, false);
                                break;
                            }
                        }
                        elem.SetAttributeValue("incl", childrenIncluded ? 1 : 0);
                        if (childrenIncluded)
                        {
                            filterResult = NodeFilterResult.ContainerIncluded;
                        }
                    }
                    else
                    {
                        // A container matched by an inclusion item keeps itself and all its
                        // descendants without checking them.
                        filter.SetDescedantsInclusion(elem, true);
                        elem.SetAttributeValue("incl", 1);
                        filterResult = NodeFilterResult.ContainerIncluded;
                    }
                    break;
                // An unmatched container is kept if any child is kept under the same action:
                // ContainerIncluded, a LeafMatch in inclusion mode or a LeafNotMatch in exclusion
                // mode. For example, in exclusion mode a directory holding one excluded file and
                // one unmatched file stays included, while one whose files are all excluded gets
                // incl 0.
                case NodeFilterResult.ContainerNotMatch:
                    bool atLeastOneDesc2IsIncluded = false;
                    if (elem.HasElements)
                    {
                        foreach (XElement child in elem.Elements())
                        {
                            var res = FilterNode(filter, child, parentPath, action);
                            if (
                                res == NodeFilterResult.ContainerIncluded ||
                                (res == NodeFilterResult.LeafMatch &&
                                 action == ExlusionListItemType.Inclusion) ||
                                (res == NodeFilterResult.LeafNotMatch &&
                                 action == ExlusionListItemType.Exclusion)
                                )
                            {
                                atLeastOneDesc2IsIncluded = true;
                            }
                        }
                    }
                    else
                    {
                        // A container with no child elements counts as kept.
                        atLeastOneDesc2IsIncluded = true;
                    }
                    if (atLeastOneDesc2IsIncluded)
                    {
                        elem.SetAttributeValue("incl", 1);
                        filterResult = NodeFilterResult.ContainerIncluded;
                    }
                    else
                    {
                        elem.SetAttributeValue("incl",
                                            0);
                    }
                    break;

                #endregion

                #region Else

                // No items for this action: in exclusion mode nothing is dropped, so the whole
                // subtree is included; in inclusion mode nothing is rescued, so it is all
                // excluded.
                case NodeFilterResult.FilterEmpty:
                    bool isExcluded = action == ExlusionListItemType.Exclusion;
                    filter.SetDescedantsInclusion(elem, isExcluded);
                    elem.SetAttributeValue("incl", isExcluded ? 1 : 0);
                    break;
                // Grouping nodes are passed through: each child restarts in exclusion mode with an
                // empty path. Returning ElementUnknown keeps this node from affecting its parent's
                // inclusion, and the node itself gets no incl attribute.
                case NodeFilterResult.ContinueNext:
                    foreach (var child in elem.Elements())
                    {
                        FilterNode(filter, child, String.Empty, ExlusionListItemType.Exclusion);
                    }
                    filterResult = NodeFilterResult.ElementUnknown;
                    break;

                    #endregion
            } //switch

            // ElementUnknown falls through the switch without setting any attribute on elem.
            return filterResult;
        }

        private void PrepareFilters()
        {
            ByExclusionLists();
        }

        /// <summary>
        /// Converts the exclusion list into per-filter pattern items. An item reaches every filter
        /// whose IsExclusionItemApplicable accepts its resource, and the conversion runs once per
        /// such filter, so each filter gets its own Pattern objects built with its own regex
        /// options.
        /// </summary>
        private void ByExclusionLists()
        {
            // Exclusion list items are grouped by resource (directory, file)
            var byResource = _exclusionList.Cast<ExclusionList.ExclusionListItem>().GroupBy(item => item.Resource).Select(g => new { Resource = g.Key, Items = g });
            // iterating thru exlusion list's groups
            foreach (var itemGroup in byResource)
            {
                foreach (var filter in _filters.Where(f => f.IsExclusionItemApplicable(itemGroup.Resource)))
                {
                    //delegate exclusion list items to each appropriate filter
                    filter.AddExclusionListItems(itemGroup.Items.Select(item =>
                          {
                              string convertedLocation = EnvironmentVariableParsing(item.Location);
                              string convertedName = EnvironmentVariableParsing(item.Name);
                              string convertedValue = EnvironmentVariableParsing(item.Value);

                              // Only an Action exactly equal to "Inclusion" (case-sensitive) makes
                              // an inclusion item; any other value makes an exclusion item.
                              return new ExclusionListFilterItem
                              {
                                  Type = item.Action.Equals("Inclusion") ? ExlusionListItemType.Inclusion : ExlusionListItemType.Exclusion,
                                  Location = new ExclusionListFilterItem.Pattern(convertedLocation, filter.LocationRegexOptions),
                                  Name = new ExclusionListFilterItem.Pattern(convertedName, filter.NameRegexOptions),
                                  Value = new ExclusionListFilterItem.Pattern(convertedValue, filter.ValueRegexOptions),
                                  FilterItemType = item.Resource
                              };
                          }).ToList()
                        );
                }
            }
        }

        /// <summary>
        /// Expands a rule text into a regex: MSI directory references are resolved first, then
        /// %name% variables, then the {ext}, {guid}, {local_path}, {path} and {progid}
        /// placeholders. Null or empty input, an empty MSI result, an undefined variable or a
        /// leftover % character all yield an empty string, which ExpresionTest treats as an unused
        /// pattern.
        /// </summary>
        public static string EnvironmentVariableParsing(string ret)
        {
            if (string.IsNullOrEmpty(ret))
                return string.Empty;

            ret = MsiTemplateVariableParsing(ret);

            if (string.IsNullOrEmpty(ret))
                return string.Empty;

            // Variable names may contain word characters and parentheses.
            Regex rex = new Regex(@"%(?<name>[\w()]+)%");

            MatchCollection matches = rex.Matches(ret);
            foreach (Match match in matches)
            {
                if (match.Success && !string.IsNullOrEmpty(match.Value))
                {
                    string matchStr = Environment.GetEnvironmentVariable(match.Groups["name"].Value);
                    // Variable values are regex-escaped. With windir=C:\Windows, "%windir%"
                    // becomes "C:\\Windows". An undefined variable empties the whole field.
                    if (matchStr == null)
                        return string.Empty;
                    ret = ret.Replace(match.Value, Regex.Escape(matchStr));
                }
            }

            // A % left after substitution, such as the lone one in "100%", empties the whole
            // field.
            if (ret.Contains("%"))
                return string.Empty;

            // ".{ext}" is replaced before "{ext}" so the literal dot becomes the escaped dot of
            // the extension pattern: "setup.{ext}" becomes "setup\.[A-z0-9_]+$", anchored at the
            // end.
            if (ret.Contains(".{ext}"))
            {
                ret = ret.Replace(".{ext}", @"\.[A-z0-9_]+$");
            }
            if (ret.Contains("{ext}"))
            {
                ret = ret.Replace("{ext}", @"\.[A-z0-9_]+$");
            }
            if (ret.Contains("{guid}"))
            {
                ret = ret.Replace("{guid}", GuidPattern);
            }
            if (ret.Contains("{local_path}"))
            {
                // {local_path} anchors the pattern at the start of the system drive, giving "^C:\"
                // when SystemDrive is C:.
                ret = ret.Replace("{local_path}", "^" + Environment.GetEnvironmentVariable("SystemDrive") + @"\");
            }
            if (ret.Contains("{path}"))
            {
                // {path} accepts any drive letter from C to Z, anchored at the start.
                ret = ret.Replace("{path}", @"^[C-Z]:\");
            }
            if (ret.Contains("{progid}"))
            {
                // {progid} is anchored with ^ only when it opens the text; elsewhere it can match
                // anywhere.
                if (ret.StartsWith("{progid}"))
                {
                    ret = ret.Replace("{progid}", @"^[A-Z][A-z0-9\.]+[a-z0-9]");
                }
                else
                {
                    ret = ret.Replace("{progid}", @"[A-Z][A-z0-9\.]+[a-z0-9]");
                }
            }

            return ret;
        }

        /// <summary>
        /// Replaces each [$DirId] or [$DirId,N] reference with the path of the msi_dir element
        /// whose Directory_id equals DirId in SystemData.MsiTemplate. Candidate path children are
        /// filtered by system type and OS version; a given N picks the candidate at that zero-based
        /// index, otherwise the first one is used. A reference with no usable path stays in the
        /// text unchanged.
        /// </summary>
        private static string MsiTemplateVariableParsing(string ret)
        {
            Regex rex = new Regex(@"\[\$([A-Za-z0-9]+)\x2C?(\d{0,})\]");


            MatchCollection matches = rex.Matches(ret);

            // With no template loaded, any reference empties the whole text, while text without
            // references passes through.
            if (SystemData.MsiTemplate == null)
            {
                if (matches.Count > 0)
                    return string.Empty;
                else
                    return ret;
            }

            foreach (Match match in matches)
            {
                string dirId = match.Groups[1].Value.ToLower();
                // The lowercased Directory_id is compared with the lowercased id from the rule, so
                // ids match regardless of case.
                var msiDir =
                    from dir in SystemData.MsiTemplate.Descendants("msi_dir")
                    where dir.Attribute("Directory_id") != null && dir.Attribute("Directory_id").Value.ToLower().CompareTo(dirId) == 0
                    select dir;

                // A path applies when its SystemType (x86 if absent) equals the current system
                // type and the OS version lies strictly between os_min_ver and os_max_ver, which
                // default to 0 and Int64.MaxValue. A path whose computed minimum equals
                // SystemData.OsVersion is therefore skipped.
                var paths =
                    from path in msiDir.Descendants("path")
                    where (path.Attribute("SystemType") != null ? path.Attribute("SystemType").Value : "x86").CompareTo(SystemData.SystemType) == 0 &&
                    ((path.Attribute("os_min_ver") != null) ? SystemData.OsVersionCalc(path.Attribute("os_min_ver").Value, 0) : 0) < SystemData.OsVersion &&
                    ((path.Attribute("os_max_ver") != null) ? SystemData.OsVersionCalc(path.Attribute("os_max_ver").Value, Int64.MaxValue) : Int64.MaxValue) > SystemData.OsVersion
                    select path;

                // pos stays -1 when no index is given or it fails to parse; -1, like an index past
                // the last candidate, selects the first candidate.
                int pos = -1;
                if (match.Groups[2].Success && !string.IsNullOrEmpty(match.Groups[2].Value))
                    pos = int.TryParse(match.Groups[2].Value, out pos) ? pos : -1;

                XElement msiPathElement = null;
                if (paths.Count() > 0)
                {
                    if (pos != -1 && pos < paths.Count())
                    {
                        IEnumerator<XElement> enumPath = paths.GetEnumerator();
                        bool newVal = true;
                        // MoveNext runs pos + 1 times to land on the candidate at index pos; for
                        // "[$Dir,1]" with three candidates it stops on the second.
                        for (int i = 0; i <= pos && newVal != false; i++)
                        {
                            newVal = enumPath.MoveNext();
                        }

                        if (newVal)
                            msiPathElement = enumPath.Current;
                    }
                    else
                    { msiPathElement = paths.First(); }
                }
                // A found path replaces every occurrence of this reference after passing through
                // PathUtils.ReplaceRegexSpecialSymbols; without one the reference text is left in
                // place.
                if ( msiPathElement != null && msiPathElement.Attribute("path") != null )
                {
                    string temp = msiPathElement.Attribute("path").Value;
                    ret = ret.Replace(match.Value, PathUtils.ReplaceRegexSpecialSymbols(temp));                        
                }
            }

            return ret;
        }

        /// <summary>
        /// Check wether pattern in exlusion list item matches file path
        /// </summary>
        /// <param name="usedLoc">True if locationExp was used</param>
        /// <param name="locExp">Pattern for location</param>
        /// <param name="locTest">File path to test</param>
        /// <param name="usedName">True if nameExp was used</param>
        /// <param name="nameExp">Pattern for name</param>
        /// <param name="nameTest">File name to test</param>
        /// <param name="isMatch">True if file path matches nameExp or locationExp</param>
        /// <returns>True if check was successfull, False otherwise</returns>
        public static bool ExpresionTest(bool usedLoc, string locExp, string locTest, bool usedName, string nameExp,
            string nameTest, ref bool isMatch)
        {
            // Returns false only when a pattern fails to compile as a regex, and then isMatch is
            // left unchanged; otherwise it returns true with isMatch set. Both patterns are
            // lowercased before expansion and compiled case-insensitively.
            Regex locationRegex = null;
            Regex namePatternRegex = null;
            string locEnvConv = "";
            string nameEnvConv = "";
            if (usedLoc && !String.IsNullOrEmpty(locExp))
            {
                locEnvConv = EnvironmentVariableParsing(locExp.ToLower());
                try
                {
                    locationRegex = new Regex(locEnvConv, RegexOptions.IgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            if (usedName && !String.IsNullOrEmpty(nameExp))
            {
                nameEnvConv = EnvironmentVariableParsing(nameExp.ToLower());
                // {parent} becomes the last folder name of the directory holding locTest: for
                // "C:\a\b\f.txt" the text before the last backslash is "C:\a\b", trailing
                // backslashes are trimmed, and "b" is substituted.
                if (nameEnvConv.Contains("{parent}") && locTest != null && locTest.Contains(@"\"))
                {
                    string hlpStr = locTest.Substring(0, locTest.LastIndexOf(@"\"));
                    if (hlpStr.EndsWith(@"\"))
                    {
                        do
                        {
                            hlpStr = hlpStr.Substring(0, hlpStr.Length - 1);
                        } while (hlpStr.EndsWith(@"\"));
                    }
                    string toReplace = hlpStr.Substring(hlpStr.LastIndexOf(@"\") + 1).ToLower();
                    nameEnvConv = nameEnvConv.Replace("{parent}", toReplace);
                }
                try 
                {
                    namePatternRegex = new Regex(nameEnvConv, RegexOptions.IgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            // A pattern that expands to empty, for example one naming an undefined variable,
            // counts as not given.
            bool locationUsed = !String.IsNullOrEmpty(locEnvConv);
            bool nameUsed = !String.IsNullOrEmpty(nameEnvConv);

            //exlusion list item has been applied for location or name
            bool isSuccess = false;
            //Resource has been matched with location pattern from exlusion list
            if (locationUsed && locationRegex != null && !String.IsNullOrEmpty(locTest) && locationRegex.IsMatch(locTest))
            {
                isSuccess = true;
                if (!nameUsed)
                {
                    isMatch = true;
                    return true;
                }
            }
            // A given location must match: a failed location gives isMatch false whatever the name
            // is. When both are given and the location matches, the name decides.
            if (locationUsed && !isSuccess)
            {
                isMatch = false;
                return true;
            }
            if (nameUsed && namePatternRegex != null)
            {
                if (!String.IsNullOrEmpty(nameTest) && namePatternRegex.IsMatch(nameTest))
                {
                    isSuccess = true;
                }
                else
                {
                    isSuccess = false;
                }
            }

            // With neither pattern given, isMatch ends false.
            isMatch = isSuccess;
            return true;
        }
    }
}
