/*
 * Loads the snapshot diff XML from GeneralConfiguration.DiffFileLocation and turns one section of
 * it into a tree of TreeViewItem objects, then writes the user's include/exclude choices back.
 * FormType picks the section: files, registry, environment variables, network drives, services,
 * printers or network connections. FillTvItems must run first, because it loads _xmlDocument and
 * builds _tvItems, which Persist later walks to set each matching element's incl attribute to "1"
 * or "0". Persist then saves the file and refreshes the section's enabled flag and included count
 * on the CreateMSI wrapper taken from Pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common;
using System.Xml;
using BusinessLayer.Configurations;
using System.Xml.Linq;
using BusinessLayer.Snapshots.Snapshots;
using System.IO;
using System.Windows;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class IncExcFormWrapper : BasicWrapper
    {
        /// <summary>
        /// Diff document loaded by FillTvItems. Persist rewrites it from the edited copy and saves
        /// it, and does nothing while it is null or has no root element.
        /// </summary>
        private XmlDocument _xmlDocument;


        public bool IsUpChecked;
        /// <summary>
        /// Chooses the section through GetXmlNodeName and which CreateMSI counters
        /// SetResultsToCreateMSIWrapper updates, so set it before calling FillTvItems or Persist.
        /// </summary>
        public DiffType FormType { get; set; }
        /// <summary>
        /// Heading text that FillTvItems builds from the INCL message and the section's label. It
        /// is left unchanged when FormType matches no case.
        /// </summary>
        public string IncludedText { get; set; }
        private DispatchedObservableCollection<TreeViewItem> _tvItems;
        /// <summary>
        /// Setting the property raises PropertyChanged, but FillTvItems writes the backing field
        /// directly, so loading raises no notification of its own.
        /// </summary>
        public DispatchedObservableCollection<TreeViewItem> TvItems
        {
            get { return _tvItems; }
            set { _tvItems = value; OnPropertyChanged(new PropertyChangedEventArgs("TvItems")); }
        }

        /// <summary>
        /// Recursively maps XML child nodes to tree items; parents is the path built so far for the
        /// enclosing node, and each item gets an uppercased path made of parents plus its own path
        /// or name. Nodes with other names (text, comments, unknown elements) are skipped. The id,
        /// si and name or path attributes are read without null checks, so they must be present on
        /// every handled element.
        /// </summary>
        private static DispatchedObservableCollection<TreeViewItem> GetTreeViewItems(XmlNodeList nodes, string parents)
        {
            DispatchedObservableCollection<TreeViewItem> items = new DispatchedObservableCollection<TreeViewItem>();
            foreach (XmlNode node in nodes)
            {
                // Matching is case-insensitive here, but node.Name keeps its original case for the
                // item and for the later lookup in SaveTreeViewItem.
                string nodeName = node.Name.ToLower();
                if (nodeName == "dir" || nodeName == "key")
                {
                    // The child path adds a backslash only when parents is non-empty and does not
                    // already end in one, and a path ending in ":" gets one appended: path "C:" at
                    // top level gives "C:\", and a child "Windows" under it gives "C:\WINDOWS".
                    // The raw incl integer is cast straight to ActionType, and a missing incl
                    // means Inclusion.
                    items.Add(new TreeViewItem(node.Name,
                        node.Attributes["id"].Value,
                        node.Attributes["path"].Value,
                        node.Attributes["path"].Value ,
                        (ActionType)(node.Attributes["incl"] != null ? Convert.ToInt32(node.Attributes["incl"].Value) : (int)ActionType.Inclusion),
                        "",
                        node.Attributes["si"].Value,
                        GetTreeViewItems(node.ChildNodes, (parents + (string.IsNullOrEmpty(parents) ? "" : (parents.EndsWith(@"\") ? "" : @"\"))
                                                                    + (node.Attributes["path"].Value.EndsWith(":") ? node.Attributes["path"].Value + @"\" : node.Attributes["path"].Value)).ToUpper()),
                                                                    (parents + (string.IsNullOrEmpty(parents) ? "" : (parents.EndsWith(@"\") ? "" : @"\"))
                                                                    + (node.Attributes["path"].Value.EndsWith(":") ? node.Attributes["path"].Value + @"\" : node.Attributes["path"].Value)).ToUpper()
                        ));
                }
                else if (nodeName == "netadapter" || nodeName == "drive" || nodeName == "printer" || nodeName == "netconnection" || nodeName == "printer_driver") 
                {
                    // Builds "  :: mac - serviceName - productName" from whichever attributes
                    // exist, with " - " only between present parts; mac "AA" with productName "P"
                    // gives "  :: AA - P". Drives, printers, printer drivers, and any node with
                    // neither mac nor productName get an empty suffix, even if serviceName exists.
                    string additionalInfo = (nodeName == "netadapter" || nodeName == "netconnection") ? (node.Attributes["mac"] != null || node.Attributes["productName"] != null ? "  :: "
                        + (node.Attributes["mac"] != null ? node.Attributes["mac"].Value : "")
                        + ((node.Attributes["mac"] != null && (node.Attributes["serviceName"] != null || node.Attributes["productName"] != null)) ? " - " : "")
                        + (node.Attributes["serviceName"] != null ? node.Attributes["serviceName"].Value : "")
                        + ((node.Attributes["serviceName"] != null && node.Attributes["productName"] != null) ? " - " : "")
                        + (node.Attributes["productName"] != null ? node.Attributes["productName"].Value : "") : "") : "";
                    
                    // Any incl value other than the Inclusion value maps to Exclusion, and a
                    // missing incl means Inclusion.
                    items.Add(new TreeViewItem(node.Name,
                        node.Attributes["id"].Value,
                        node.Attributes["name"].Value,
                        additionalInfo,
                        "",node.Attributes["incl"] != null ? ((ActionType)Convert.ToInt32(node.Attributes["incl"].Value) == ActionType.Inclusion ? ActionType.Inclusion : ActionType.Exclusion) : ActionType.Inclusion,
                        "",
                        node.Attributes["si"].Value,
                        null,
                        (parents + (string.IsNullOrEmpty(parents) ? "" : @"\")
                                    + node.Attributes["name"].Value).ToUpper()
                        ));
                }
                else if (nodeName == "service")
                {
                    // A ServiceControl entry shows "  :: SC", plus "  (si_name)" when si_name is
                    // non-empty. Any other service shows "  :: " and its description when that is
                    // non-empty, and nothing otherwise.
                    string descr = node.Attributes["type"] != null && node.Attributes["type"].Value == "ServiceControl" ?
                                (node.Attributes["type"].Value == "ServiceControl" ?
                                    "  :: SC"
                                    + ( node.Attributes["si_name"] != null && !string.IsNullOrEmpty(node.Attributes["si_name"].Value) ? 
                                       ("  (" + node.Attributes["si_name"].Value + ")") : ""
                                       )
                                    : "" )
                                    : node.Attributes["description"] != null && !string.IsNullOrEmpty(node.Attributes["description"].Value) ? 
                                        "  :: " + node.Attributes["description"].Value 
                                        : "";

                    
                    items.Add(new TreeViewItem(node.Name,
                        node.Attributes["id"].Value,
                        node.Attributes["name"].Value,
                        descr,
                        "", node.Attributes["incl"] != null ? ((ActionType)Convert.ToInt32(node.Attributes["incl"].Value) == ActionType.Inclusion ? ActionType.Inclusion : ActionType.Exclusion) : ActionType.Inclusion,
                        "",
                        node.Attributes["si"].Value,
                        null,
                        (parents + (string.IsNullOrEmpty(parents) ? "" : @"\")
                                    + node.Attributes["name"].Value).ToUpper()));

                }
                else if (nodeName == "value" || nodeName == "var")
                {
                    string val = "";
                    if (!string.IsNullOrEmpty(node.InnerText))
                    {
                        // For var, only the literal CDATA marker strings are removed from the
                        // text. A value with an enc attribute holds Base64 of UTF-8 bytes and is
                        // decoded before display, so its text must be valid Base64.
                        if (nodeName == "var")
                        {
                            val = "  :: " + node.InnerText.Replace("<![CDATA[", "").Replace("]]>", "");
                        }
                        else 
                        { 
                            val = "  :: " + (node.Attributes["enc"] != null ? 
                                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText)) : node.InnerText); 
                        }
                    }
                
                    items.Add(new TreeViewItem(node.Name,
                        node.Attributes["id"].Value,
                        node.Attributes["name"].Value,
                        val,
                        "", node.Attributes["incl"] != null ? ((ActionType)Convert.ToInt32(node.Attributes["incl"].Value) == ActionType.Inclusion ? ActionType.Inclusion : ActionType.Exclusion) : ActionType.Inclusion,
                        "",
                        node.Attributes["si"].Value,
                        null,
                        (parents + (string.IsNullOrEmpty(parents) ? "" : @"\")
                                    + node.Attributes["name"].Value).ToUpper()));
                }
                else if (nodeName == "file")
                {
                    
                    // cp is optional and defaults to "". As with dirs, the separator is skipped
                    // when parents already ends in a backslash, so a file "a.txt" under "C:\"
                    // gives "C:\A.TXT".
                    items.Add(new TreeViewItem(node.Name,
                        node.Attributes["id"].Value,
                        node.Attributes["name"].Value,
                        "",
                        node.Attributes["incl"] != null ? ((ActionType)Convert.ToInt32(node.Attributes["incl"].Value) == ActionType.Inclusion ? ActionType.Inclusion : ActionType.Exclusion) : ActionType.Inclusion,
                        node.Attributes["cp"] != null ? node.Attributes["cp"].Value : "",
                        node.Attributes["si"].Value,
                        null,
                        (parents + (string.IsNullOrEmpty(parents) ? "" : (parents.EndsWith(@"\") ? "" : @"\"))
                                    + node.Attributes["name"].Value).ToUpper()));
                }
                else if (nodeName == "machine" || nodeName == "user") 
                {
                    // machine and user only group their children and are always marked Inclusion.
                    // The children receive the bare lowercase node name as parents, so a key
                    // "Software" under machine gets "MACHINE\SOFTWARE".
                    items.Add(new TreeViewItem(node.Name, ActionType.Inclusion, GetTreeViewItems(node.ChildNodes, nodeName), 
                        (parents + (string.IsNullOrEmpty(parents) ? "" : @"\") + nodeName).ToUpper()));
                }

            }
            return items;
        }



        /// <summary>
        /// Reloads the diff file on every call and rebuilds the tree from the first element named
        /// after the section. Any exception, including a missing file, is swallowed and leaves the
        /// previous tree and text in place. After a failed load, _xmlDocument is an empty document,
        /// so Persist then does nothing.
        /// </summary>
        public void FillTvItems()
        {
            try
            {
                IsUpChecked = false;
                string type = ""; 
                _xmlDocument = new XmlDocument();
                _xmlDocument.Load(GeneralConfiguration.DiffFileLocation);

                // GetXmlNodeName also fills type with the localized section label. If the name
                // occurs more than once, only the first matching element is used.
                XmlNodeList nodeList = _xmlDocument.GetElementsByTagName(GetXmlNodeName(ref  type));
                if (nodeList.Count > 0)
                {
                    _tvItems = GetTreeViewItems(nodeList[0].ChildNodes, "");
                }

                if (!string.IsNullOrEmpty(type))
                {
                    IncludedText = Messages.GetText("INCL") + " " + type + " :"; 
                }
                
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Maps FormType to the section element name and, through the ref parameter, to its
        /// localized label. An unlisted FormType returns "" and leaves type unchanged.
        /// </summary>
        private string GetXmlNodeName(ref string type)
        {
            string name = "";
            switch (FormType)
            {
                case DiffType.File: name = "localdrives"; type = Messages.GetText("DIRS_FILES"); break;
                case DiffType.Registry: name = "registry"; type = Messages.GetText("REGISTRY"); break;
                case DiffType.EnvVar: name = "env_vars"; type = Messages.GetText("ENVS"); break;
                case DiffType.NetworkDrive: name = "mappedNetworkDrives"; type = Messages.GetText("NET_DRIVES"); break;
                case DiffType.Service: name = "services"; type = Messages.GetText("SERVICES"); break;
                case DiffType.Printer: name = "printers"; type = Messages.GetText("PRINTERS"); break;
                case DiffType.NetworkCon: name = "networkConnectionsAndAdapters"; type = Messages.GetText("NET_CONNS"); break;
            }
            return name;
        }


        /// <summary>
        /// Sets incl on each element in the section that matches this item, then recurses into its
        /// children. Each child is searched for across the whole section again, not just under the
        /// matched element. Candidates are first narrowed to elements with the item's node name and
        /// id, then confirmed by the per-type rule below.
        /// </summary>
        private static void SaveTreeViewItem(TreeViewItem tv, IEnumerable<XElement> parent)
        {
            var list = parent.Descendants(tv.NodeName).Where(element =>
            {
                XAttribute id = element.Attribute("id");
                return id != null && id.Value == tv.Id;
            });

            foreach (XElement element in list)
            {
                var found = false; 
                var name = "";
                switch (tv.NodeName.ToLower())
                {
                    // A key is confirmed when its chain of key ids, from the outermost down, each
                    // stripped of trailing backslashes and joined with "\", equals tv.Parent after
                    // uppercasing.
                    case "key": name = string.Join("\\", element.AncestorsAndSelf("key").Select(e => e.Attribute("id").Value.TrimEnd(new char[] { '\\' })).Reverse().ToArray()).ToUpper(); found = name.CompareTo(tv.Parent) == 0; break;
                    case "dir":
                        name = string.Join("\\", element.AncestorsAndSelf("dir").Select(e => e.Attribute("id").Value.TrimEnd(new char[] { '\\' })).Reverse().ToArray()).ToUpper(); 
                        // A single-level dir id such as "C:\" is trimmed to "C:", so a backslash
                        // is appended again to give "C:\", the same form GetTreeViewItems built.
                        if (!name.Contains('\\'))
                        {
                            name += '\\';
                        }
                        found = name.CompareTo(tv.Parent) == 0; 
                        break;
                    // Grouping nodes have no incl of their own here, so found stays false and only
                    // their children are processed.
                    case "machine":
                    case "user":
                        break;
                    default:
                        {
                            

                            // A value or file is confirmed by the enclosing key or dir chain plus
                            // its name; dir ids "C:\" and "Temp" with file "a.txt" give
                            // "C:\TEMP\A.TXT". A var needs only the id it was already filtered on,
                            // and any other type compares its name attribute case-sensitively with
                            // tv.Name.
                            if (element.Name.ToString().CompareTo("value") == 0)
                            {
                                name = (string.Join("\\", element.AncestorsAndSelf("key").Select(e => e.Attribute("id").Value.TrimEnd(new char[] { '\\' })).Reverse().ToArray()) + 
                                    "\\" +
                                    element.Attribute("name").Value).ToUpper();
                                found = name.CompareTo(tv.Parent) == 0;
                            }
                            else if (element.Name.ToString().CompareTo("file") == 0)
                            {
                                name = (string.Join("\\", element.AncestorsAndSelf("dir").Select(e => e.Attribute("id").Value.TrimEnd(new char[] { '\\' })).Reverse().ToArray()) +
                                    "\\" +
                                    element.Attribute("name").Value).ToUpper();
                                found = name.CompareTo(tv.Parent) == 0;
                            }
                            else if (element.Name.ToString().CompareTo("var") == 0)
                            {
                                found = element.Attribute("id").Value.CompareTo(tv.Id) == 0;
                            }
                            else
                                found = element.Attribute("name").Value.CompareTo(tv.Name) == 0; 
                            
                            break;   
                        }
                }

                // Only existing incl attributes are rewritten. An element without one is left as
                // it is and still counts as included in the summaries.
                if (found && element.Attribute("incl") != null)
                {
                    element.Attribute("incl").Value = tv.Incl == ActionType.Inclusion ? "1" : "0";
                }
            }

            if (tv.Children == null)
                return;

            foreach (TreeViewItem sub in tv.Children)
            {
                SaveTreeViewItem(sub, parent);
            }
        }

        /// <summary>
        /// Checks only top-level items whose direct Children contain tv, and only when tv itself is
        /// checked. Deeper ancestors are not reached, and unchecking never propagates.
        /// </summary>
        public void SetParentsChecked(TreeViewItem tv)
        {
            if (!tv.IsChecked)
                return;

            foreach (TreeViewItem item in this.TvItems)
            {
                if (item.Children != null && item.Children.Contains(tv))
                {
                    if (!item.IsChecked)
                        item.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// The write goes through XDocument and then back into _xmlDocument, so the file on disk
        /// and the in-memory document stay identical. It does nothing if FillTvItems never loaded
        /// the document or built no items.
        /// </summary>
        override public void Persist()
        {
            if (_xmlDocument == null || _xmlDocument.DocumentElement == null || _tvItems == null)
                return;
            // Edits are made on an XDocument copy parsed from the current XML. GetXmlNodeName is
            // called here only for the element name, and Elements finds only sections that are
            // direct children of the root.
            XDocument file = XDocument.Parse(_xmlDocument.OuterXml);
            string nodeType = "";
            var restult = file.Root.Elements(GetXmlNodeName(ref nodeType));

            if (restult == null)
                return;

            foreach (TreeViewItem item in this._tvItems)
            {
               SaveTreeViewItem( item, restult);
            }

            // Counts are taken from the edited copy before saving and across the whole root, so
            // they already reflect the new incl values.
            SetResultsToCreateMSIWrapper(file.Root);

            // Reloading from the edited copy before Save makes the saved file carry the incl
            // changes.
            _xmlDocument.LoadXml(file.ToString());
            _xmlDocument.Save(GeneralConfiguration.DiffFileLocation);

            // For printers, RegPrintersNodesIncl works on the file just saved. The registry
            // summary is then recounted from the file as read back, not from _xmlDocument.
            if (FormType == DiffType.Printer)
            {
                CreateMSIWrapper createMSIWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
                SnapshotManager snapManager = new SnapshotManager();
                    snapManager.RegPrintersNodesIncl(GeneralConfiguration.DiffFileLocation);

                    if (createMSIWrapper == null) return;
                    if (!File.Exists(GeneralConfiguration.DiffFileLocation)) return;
                    
                    using (XmlTextReader reader = new XmlTextReader(GeneralConfiguration.DiffFileLocation))
                    {
                        XDocument file1 = XDocument.Load(reader);
                        var regValues = file1.Root.Descendants("value");
                        createMSIWrapper.IsEnableRegistry = regValues.Count() > 0;
                        // A value element without an incl attribute counts as Yes, as in the tree.
                        createMSIWrapper.InclRegistry = "(" + regValues.Where(el => el.Attribute("incl") == null || el.Attribute("incl").Value.CompareTo(((int)ActionType.Inclusion).ToString()) == 0).Count() + ")"; 
                    }
             }
        }

        /// <summary>
        /// Refreshes the CreateMSI summary for the current section. Enabled means at least one
        /// entry exists, and the count is entries with incl equal to Yes or absent, for example "(3)".
        /// </summary>
        private void SetResultsToCreateMSIWrapper(XContainer root)
        {
                 // Does nothing when the CreateMSI wrapper is not in Pools.
                 CreateMSIWrapper createMSIWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;

                 if (createMSIWrapper == null)
                     return;

                 switch (FormType)
                 {
                     case DiffType.File:
                         var files = root.Descendants("file");
                         createMSIWrapper.IsEnableFile = files.Count() > 0;
                         createMSIWrapper.InclFile = "(" + files.Where(el => el.Attribute("incl") == null || el.Attribute("incl").Value.CompareTo(((int)ActionType.Inclusion).ToString()) == 0).Count() + ")"; ;
                         break;
                     case DiffType.Registry:
                         var regValues = root.Descendants("value");
                         createMSIWrapper.IsEnableRegistry = regValues.Count() > 0;
                         createMSIWrapper.InclRegistry = "(" + regValues.Where(el => el.Attribute("incl") == null || el.Attribute("incl").Value.CompareTo(((int)ActionType.Inclusion).ToString()) == 0).Count() + ")"; ;
                         break;
                     case DiffType.EnvVar:
                         var envVars = root.Descendants("var");
                         createMSIWrapper.IsEnableEnvVars = envVars.Count() > 0;
                         createMSIWrapper.InclEnvVars = "(" + envVars.Where(el => el.Attribute("incl") == null || el.Attribute("incl").Value.CompareTo(((int)ActionType.Inclusion).ToString()) == 0).Count() + ")"; ;
                         break;
                     case DiffType.NetworkDrive:
                         var drives = root.Descendants("drive");
                         createMSIWrapper.IsEnableNetDrives = drives.Count() > 0;
                         createMSIWrapper.InclNetDrives = "(" + drives.Where(el => el.Attribute("incl") == null || el.Attribute("incl").Value.CompareTo(((int)ActionType.Inclusion).ToString()) == 0).Count() + ")"; ;
                         break;
                     case DiffType.Service:
                         var services = root.Descendants("service");
                         createMSIWrapper.IsEnableServices = services.Count() > 0;
                         createMSIWrapper.InclServices = "(" + services.Where(el => el.Attribute("incl") == null || el.Attribute("incl").Value.CompareTo(((int)ActionType.Inclusion).ToString()) == 0).Count() + ")"; ;
                         break;
                     // Printers and printer drivers share one flag and one count. Two printers,
                     // one with incl "0", plus one driver without incl give an enabled flag and
                     // "(2)".
                     case DiffType.Printer:
                         var printers = root.Descendants("printer");
                         var printersDrivers = root.Descendants("printer_driver");

                         createMSIWrapper.IsEnablePrinters = printers.Count() + printersDrivers.Count() > 0;
                         int inclPrinters = printers.Where(el => el.Attribute("incl") == null || el.Attribute("incl").Value.CompareTo(((int)ActionType.Inclusion).ToString()) == 0).Count();
                         int inclPrintDrivers = printersDrivers.Where(el => el.Attribute("incl") == null || el.Attribute("incl").Value.CompareTo(((int)ActionType.Inclusion).ToString()) == 0).Count();
                         createMSIWrapper.InclPrinters = "(" + (inclPrinters + inclPrintDrivers) + ")"; ;
                         break;
                     case DiffType.NetworkCon:
                         // These element names are matched case-sensitively as written, unlike the
                         // lowercased comparison in GetTreeViewItems.
                         var netConnections = root.Descendants("netConnection");
                         var netAdapters = root.Descendants("netAdapter");

                         createMSIWrapper.IsEnableNetConns = netConnections.Count() + netAdapters.Count() > 0;
                         createMSIWrapper.InclNetConns = "(" + (netConnections.Where(el => el.Attribute("incl") == null || el.Attribute("incl").Value.CompareTo(((int)ActionType.Inclusion).ToString()) == 0).Count()
                             + netAdapters.Where(el => el.Attribute("incl") == null || el.Attribute("incl").Value.CompareTo(((int)ActionType.Inclusion).ToString()) == 0).Count()) + ")"; ;
                         break;   
                 }
        }       
        
    }
}
