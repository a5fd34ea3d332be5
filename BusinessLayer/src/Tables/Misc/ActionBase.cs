/*
 * Describes one standard installer action by Name and an optional Condition, together with the
 * actions that come before and after it in a reference order. Each subclass supplies that order
 * through ListOfActionsSuggestedbyMicrosoft, usually loaded by GetListFromTemplate from the shared
 * XML template. Subclasses then fill ActionsBefore and ActionsAfter by finding Name in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common.Utils;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc
{
    public abstract class ActionBase
    {
        public string Name { get; set; }
        public string Condition { get; set; }
        public Identifier[] ActionsBefore { get; set; }
        public Identifier[] ActionsAfter { get; set; }

        public abstract List<Identifier> ListOfActionsSuggestedbyMicrosoft { get; }

        /// <summary>
        /// Reads Actions/listName/elementName entries from SystemData.MsiTemplate and turns each
        /// "name" attribute into an Identifier. Entries without the attribute are skipped, and a
        /// missing Actions or list element yields an empty list; only a missing template throws.
        /// </summary>
        public static List<Identifier> GetListFromTemplate(string listName, string elementName)
        {
            List<Identifier> res = new List<Identifier>();

            var root = SystemData.MsiTemplate;

            if (ReferenceEquals(null, root))
            {
                throw new ApplicationException("SystemData.MsiTemplate is not initialized");
            }

            XElement actions = root.Element("Actions");
            if (actions != null)
            {
                XElement element = actions.Element(listName);
                if (element != null)
                {
                    res.AddRange(element.Elements(elementName).Select(action => action.Attribute("name")).Where(x => !ReferenceEquals(null, x)).Select(y => new Identifier(y.Value, false)));
                }
            }

            return res;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The search uses the Name property, which must appear in the list. For [A, B, C, D] and
        /// Name C, FindLastIndex gives 2 and the result is [A, B].
        /// </summary>
        public Identifier[] GetActionsBefore(string name)
        {
            return ListOfActionsSuggestedbyMicrosoft.GetRange(0, ListOfActionsSuggestedbyMicrosoft.FindLastIndex(identifier => identifier.ToString().Equals(Name))).ToArray();
        }

        public Identifier[] GetActionsAfter(string name)
        {
            // For the same list, position 2 and count 3 give GetRange(3, 1), which is [D].
            int position = ListOfActionsSuggestedbyMicrosoft.FindLastIndex(identifier => identifier.ToString().Equals(Name));
            int count = ListOfActionsSuggestedbyMicrosoft.Count - 1;
            return ListOfActionsSuggestedbyMicrosoft.GetRange(position + 1, count - position).ToArray();
        }
    }
}
