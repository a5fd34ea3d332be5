/*
 * Filters the localdrives section, a tree of dir elements with path attributes and file elements
 * with name attributes. Each node's full path is built from its parent's path and handed back
 * through parentPath, so FilterManager passes it on to that node's children. A dir whose path
 * matches the location of a directory item gives ContainerMatch, and a file whose folder and name
 * satisfy an item gives LeafMatch.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZetaLongPaths;
using BusinessLayer.Common.Messaging;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
    class LocaldrivesNodeFilter : NodeFilterBase
    {
        public override bool IsExclusionItemApplicable(string exclItenType)
        {
            string resType = exclItenType.ToLower();
            // Accepts directory, file and appendedfilescontent resources, compared
            // case-insensitively.
            return resType.Equals("directory") || resType.Equals("file") || resType.Equals("appendedfilescontent");
        }

        public override string FilterNodeName
        {
            get { return "localdrives"; }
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
            get { return Messages.GetText("FILTERING_DIR_FILES"); }
        }

        public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
        {
            var filterItems = action == ExlusionListItemType.Exclusion ? _exclusionItems : _inclusionItems;

            // For a file, nodePath is its containing directory's path, so an item's location
            // pattern is tested against the folder, not the file name.
            string nodePath = CreateNodePath(parentPath, element);
            if (filterItems.Count == 0)
            {
                parentPath = nodePath;
                return NodeFilterResult.FilterEmpty;
            }
            foreach (ExclusionListFilterItem item in filterItems)
            {
                bool locationMatch = false;
                // A location pattern holding a parent reference is never matched here, so such an
                // item cannot match a dir, and files are skipped for it.
                if (item.Location.IsValid)
                {
                    if (item.Location.HasParentRef)   // Do not filter yet
                        locationMatch = false; 
                    else
                        locationMatch = item.Location.IsMatch(nodePath);
                }
                switch (element.Name.LocalName)
                {
                    // A matching location gives ContainerMatch only for a directory item; a file
                    // item whose location matches this folder lets the loop move on to the next
                    // item.
                    case "dir":
                        parentPath = nodePath;
                        if (locationMatch && item.FilterItemType.ToLower().Equals("directory"))
                            return NodeFilterResult.ContainerMatch;
                        break;
                    // A file needs a folder match when the item has a location, plus a valid name
                    // pattern that matches the name attribute after any parent reference is
                    // resolved against parentPath.
                    case "file":
                        if (!locationMatch && item.Location.IsValid) continue;
                        var pattern = item.Name;
                        if (!pattern.IsValid) continue;
                        if (pattern.HasParentRef) pattern.ResolveParentRef(parentPath);
                        if (pattern.IsValid && !pattern.IsMatch(element.Attribute("name").Value))
                            continue;
                        return NodeFilterResult.LeafMatch;                        
                    // Any other element ends the check on the first item.
                    default:
                        return NodeFilterResult.ElementUnknown;
                }
            }
            return element.Name.LocalName.Equals("dir") ? NodeFilterResult.ContainerNotMatch : NodeFilterResult.LeafNotMatch;

        }

        public override void SetDescedantsInclusion(XElement element, bool isIncluded)
        {
            SetDescedantsInclusion(element, isIncluded, "dir", "file");
        }

        #region Private

        /// <summary>
        /// Paths are built only for dir elements with a path attribute: a top-level "C:" becomes
        /// "C:\", and a nested "Temp" under "C:\" becomes "C:\Temp". Other elements inherit
        /// parentPath unchanged.
        /// </summary>
        private string CreateNodePath(string parentPath, XElement node)
        {
            if (node.Name.LocalName.Equals("dir") && node.Attribute("path") != null)
            {
                string path = node.Attribute("path").Value;
                if (String.IsNullOrEmpty(parentPath))
                {
                    if (path.EndsWith(":"))
                    {
                        path += Path.DirectorySeparatorChar;
                    }
                    return path;
                }
                return ZlpPathHelper.Combine(parentPath, path);
            }
            return parentPath;
        }
        #endregion
    }
}
