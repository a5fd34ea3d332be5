using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Utils;
using PACE.Common.Logging;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The editor of one exclusion list (.exl), the list selected in the settings. The file is an
    /// excl_incl root (priority, description) with item elements: resource, action ("exclusion" or
    /// "inclusion") and the location, name and value patterns, as the snapshot filters read them.
    /// A file that cannot be read shows no items and is not written. The window shows the items of one resource at a time; saving writes them back and keeps the
    /// items of resources the editor does not know.
    /// </summary>
    public class StandardExclusionFileAddEditWrapper : BasicWrapper
    {
        private readonly List<XElement> otherItems = new List<XElement>();
        private readonly XDocument document;
        private ResourceType selectedResource;
        private ExcItem selectedItem;

        public StandardExclusionFileAddEditWrapper()
        {
            Items = new DispatchedObservableCollection<ExcItem>();

            var configuration = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper;
            ExcList = configuration != null ? configuration.SelectedExcList : null;
            if (ExcList == null)
            {
                return;
            }

            try
            {
                document = FileSystemHelper.LoadXDocumentFromExistingFile(ExcList.Path);
            }
            catch (Exception ex)
            {
                // The window then shows no items and saves nothing.
                Logger.Log(LogLevel.Error, ex, "Can't read the exclusion list {0}", ExcList.Path);
                return;
            }

            foreach (XElement element in document.Descendants("item"))
            {
                ResourceType resource;
                if (!Enum.TryParse((string)element.Attribute("resource"), true, out resource)
                    || !Enum.IsDefined(typeof(ResourceType), resource))
                {
                    otherItems.Add(new XElement(element));
                    continue;
                }

                var action = string.Equals((string)element.Attribute("action"), "inclusion", StringComparison.OrdinalIgnoreCase)
                    ? ActionType.Inclusion
                    : ActionType.Exclusion;
                Items.Add(new ExcItem(action, resource,
                    (string)element.Attribute("location") ?? string.Empty,
                    (string)element.Attribute("name") ?? string.Empty,
                    (string)element.Attribute("value") ?? string.Empty,
                    (string)element.Attribute("locationText") ?? string.Empty,
                    (string)element.Attribute("nameText") ?? string.Empty,
                    (string)element.Attribute("valueText") ?? string.Empty));
            }
        }

        /// <summary>
        /// The edited list; null when the settings have no list selected.
        /// </summary>
        public ExcList ExcList { get; private set; }

        /// <summary>
        /// Every item of a known resource, in the order of the file.
        /// </summary>
        public DispatchedObservableCollection<ExcItem> Items { get; private set; }

        /// <summary>
        /// The resource whose items are shown, as the index of the window's tab (a ResourceType
        /// value).
        /// </summary>
        public int SelectedResourceIndex
        {
            get { return (int)selectedResource; }
            set
            {
                selectedResource = (ResourceType)value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedResourceIndex"));
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentItems"));
            }
        }

        /// <summary>
        /// The items of the selected resource.
        /// </summary>
        public DispatchedObservableCollection<ExcItem> CurrentItems
        {
            get { return new DispatchedObservableCollection<ExcItem>(Items.Where(item => item.Resource == selectedResource)); }
        }

        public ExcItem SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedItem"));
            }
        }

        /// <summary>
        /// Adds an item with the patterns; an item without any pattern would match nothing and is
        /// not added.
        /// </summary>
        public void Add(ResourceType resource, ActionType action, string location, string name, string value)
        {
            if (string.IsNullOrEmpty(location) && string.IsNullOrEmpty(name) && string.IsNullOrEmpty(value))
            {
                return;
            }

            Items.Add(new ExcItem(action, resource, location ?? string.Empty, name ?? string.Empty, value ?? string.Empty, string.Empty, string.Empty, string.Empty));
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentItems"));
        }

        /// <summary>
        /// Puts the edited copy of an item in the item's place.
        /// </summary>
        public void Replace(ExcItem item, ExcItem changed)
        {
            int index = Items.IndexOf(item);
            if (index < 0)
            {
                return;
            }

            Items[index] = changed;
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentItems"));
        }

        public void Remove(ExcItem item)
        {
            Items.Remove(item);
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentItems"));
        }

        /// <summary>
        /// Writes the items into the list's file: the items of other resources first, as they
        /// were, then the edited ones, in the file's items element.
        /// </summary>
        public override void Persist()
        {
            if (ExcList == null || document == null)
            {
                return;
            }

            document.Descendants("item").Remove();
            XElement root = document.Root;
            XElement items = root.Element("items");
            if (items == null)
            {
                items = new XElement("items");
                root.Add(items);
            }

            items.Add(otherItems.Select(element => new XElement(element)));
            foreach (ExcItem item in Items)
            {
                var element = new XElement("item",
                    new XAttribute("resource", item.Resource.ToString().ToLowerInvariant()),
                    new XAttribute("action", item.Action == ActionType.Inclusion ? "inclusion" : "exclusion"));
                AddPattern(element, "location", item.Location);
                AddPattern(element, "name", item.Name);
                AddPattern(element, "value", item.Value);
                AddPattern(element, "locationText", item.LocationText);
                AddPattern(element, "nameText", item.NameText);
                AddPattern(element, "valueText", item.ValueText);
                items.Add(element);
            }

            document.Save(ExcList.Path);
        }

        private static void AddPattern(XElement element, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                element.Add(new XAttribute(name, value));
            }
        }
    }
}
