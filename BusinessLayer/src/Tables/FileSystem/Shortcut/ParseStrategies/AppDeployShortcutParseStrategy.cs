/*
 * Turns the document's ShortcutList entries into ShortCutInfo records tagged with the AppDeploy
 * strategy, marked non-advertised and given an empty DirInfo.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Tables.Core.Directory;

namespace BusinessLayer.Tables.FileSystem.Shortcut.ParseStrategies
{
    internal class AppDeployShortcutParseStrategy : ShortcutBase, IShortcutParseStrategy
    {
        public void Parse(XDocument document)
        {
            // Without a root element, Parse returns early and leaves Shortcuts as it was.
            if (document.Root == null)
                return;

            // Descendants finds Shortcut elements at any depth under every top-level ShortcutList,
            // not only direct children.
            var shortCuts = document.Root.Elements("ShortcutList").Descendants("Shortcut");
            
            // The query is deferred, so attributes are read only when Shortcuts is enumerated, and
            // any errors appear then rather than in Parse.
            Shortcuts = from shortcut in shortCuts
                        select new ShortCutInfo
                                   {
                                       // Each Shortcut needs all five attributes. A missing one
                                       // makes Value throw, and a non-numeric IconIndex makes
                                       // Convert.ToInt32 throw.
                                       Name = shortcut.Attribute("Name").Value,
                                           ExeName = shortcut.Attribute("ExeName").Value,
                                           Directory = shortcut.Attribute("Directory").Value,
                                           Icon = shortcut.Attribute("Icon").Value,
                                           IconIndex = Convert.ToInt32(shortcut.Attribute("IconIndex").Value),
                                           Strategy = "AppDeploy",
                                           IsAdv = false,
                                           DirInfo = new DirInfo()
                                   };
        }
    }
}
