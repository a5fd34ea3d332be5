/*
 * Writes one setting into a profile XML file. It loads the file, finds or creates the Profile
 * element and the element named after the property, sets that element's text and saves the result
 * back to the same path.
 */
using System.Xml;

namespace MSIGeneratorWPF.BAL.Wrappers.Helpers
{
    public class ProfileSettingsHelper
    {
        public static void SaveOneProperty(string profileConfigPath, string propertyName, string propertyValue)
        {
            // Any failure, such as a missing file, malformed XML or a write error, is swallowed,
            // and the caller gets no signal.
            try
            {
                var xdoc = new XmlDocument();
                xdoc.Load(profileConfigPath);

                XmlNode root;
                var rootNodesList = xdoc.GetElementsByTagName("Profile");
                if (rootNodesList.Count == 0)
                {
                    var rootNode = xdoc.CreateElement("Profile");
                    xdoc.AppendChild(rootNode);
                    root = rootNode;
                }
                else
                {
                    root = rootNodesList[0];
                }

                // The lookup searches the whole document, not only the Profile element, and the
                // first match anywhere is the one updated.
                var propertyNodeList = xdoc.GetElementsByTagName(propertyName);
                XmlNode propertyNode;
                if (propertyNodeList.Count == 0)
                {
                    propertyNode = xdoc.CreateElement(propertyName);
                    root.AppendChild(propertyNode);
                }
                else
                {
                    propertyNode = propertyNodeList[0];
                }

                propertyNode.InnerText = propertyValue;

                xdoc.Save(profileConfigPath);
            }
            catch
            {
                // Unable to save profile property.
                return;
            }
        }
    }
}
