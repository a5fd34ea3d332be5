using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using BusinessLayer.Utils;
using log4net;
using System.Reflection;

namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// The exclusion and inclusion rules that the compare filters the diff with. Rules come from
    /// exclusion list files (.exl), from their XML, or one at a time from the caller; the order in
    /// which they were added is kept.
    /// </summary>
    public class ExclusionList : IEnumerable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly List<ExclusionListItem> _items = new List<ExclusionListItem>();

        /// <summary>
        /// One rule. Resource names what the rule applies to ("directory", "file", "registry",
        /// "variable", ...); Location, Name and Value are patterns; Action is "Inclusion" or
        /// "Exclusion".
        /// </summary>
        public class ExclusionListItem
        {
            public string Resource { get; set; }
            public string Location { get; set; }
            public string Name { get; set; }
            public string Value { get; set; }
            public string Action { get; set; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public void Add(string resource, ExlusionListItemType action, string location, string name, string value)
        {
            _items.Add(new ExclusionListItem
                           {
                               Resource = resource,
                               Action = action.ToString(),
                               Location = location ?? string.Empty,
                               Name = name ?? string.Empty,
                               Value = value ?? string.Empty
                           });
        }

        /// <summary>
        /// Adds the rules of an exclusion list file. A file that cannot be read is logged and adds
        /// nothing.
        /// </summary>
        public void AddFile(string path)
        {
            try
            {
                AddXml(FileSystemHelper.LoadXDocumentFromExistingFile(path));
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Can not read exclusion list '{0}': {1}", path, ex.Message), ex);
            }
        }

        /// <summary>
        /// Adds every "item" element below the given XML, written as in an exclusion list file:
        /// &lt;item resource="file" action="exclusion" location="..." name="..." value="..." /&gt;.
        /// The action is read without regard to case, and anything but "inclusion" excludes. Items
        /// without a resource are skipped; null adds nothing.
        /// </summary>
        public void AddXml(XContainer xml)
        {
            if (xml == null)
                return;

            foreach (var item in xml.Descendants("item"))
            {
                var resource = item.Attribute("resource");
                if (resource == null || string.IsNullOrEmpty(resource.Value))
                    continue;

                var action = item.Attribute("action");
                Add(resource.Value,
                    action != null && action.Value.Equals("inclusion", StringComparison.OrdinalIgnoreCase) ? ExlusionListItemType.Inclusion : ExlusionListItemType.Exclusion,
                    AttributeValue(item, "location"),
                    AttributeValue(item, "name"),
                    AttributeValue(item, "value"));
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        private static string AttributeValue(XElement element, string name)
        {
            var attribute = element.Attribute(name);
            return attribute != null ? attribute.Value : string.Empty;
        }
    }
}
