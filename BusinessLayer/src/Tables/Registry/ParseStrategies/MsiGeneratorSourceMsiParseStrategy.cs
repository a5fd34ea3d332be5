/*
 * Collects the local MSI package paths recorded in a registry diff document. It scans registry
 * value elements and keeps those named LocalPackage, with si equal to "2", whose enclosing key
 * chain matches the Installer UserData InstallProperties pattern. Each such value that names an
 * existing file is added to the list that SourceMsiPackages returns. ParseRegistry must run before
 * that list is read, and every call appends to the same list without removing duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Registry.ParseStrategies
{
    class MsiGeneratorSourceMsiParseStrategy : ISourceMsiParseStrategy
    {
        public void ParseRegistry(XDocument diffFile)
        {
            var registryElement = diffFile.Root.Element("registry");
            if (registryElement != null)
            {
                // The key path is rebuilt from the path attribute of every enclosing key element:
                // trailing backslashes are dropped, the parts are ordered outermost first, joined
                // with backslashes and lowercased.
                IEnumerable<XElement> localPackagesValue =
                    registryElement.Descendants("value").Where(val =>
                    {
                        var nameAttribute = val.Attribute("name");
                        var siAttribute = val.Attribute("si");
                        return
                           (nameAttribute != null && nameAttribute.Value.ToLower().CompareTo("localpackage") == 0)
                           &&
                           (siAttribute != null && siAttribute.Value.CompareTo("2") == 0)
                           &&
                           localPackagePathRegEx.IsMatch(string.Join(@"\", val.AncestorsAndSelf("key")
                                .Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()).ToLower());
                    }
                    );
                foreach (var localPackageValue in localPackagesValue)
                {
                    string originalPackagePath = localPackageValue.Value;
                    if (!string.IsNullOrEmpty(originalPackagePath) && ZlpIOHelper.FileExists(originalPackagePath))
                    {
                        _originalMsiPackages.Add(originalPackagePath);
                    }
                }
            }
        }

        public List<string> SourceMsiPackages
        {
            get
            {
                return _originalMsiPackages;
            }
        }
        private List<string> _originalMsiPackages = new List<string>();

        private readonly Regex localPackagePathRegEx = new Regex(@"hkey_local_machine\\software\\microsoft\\windows\\currentversion\\installer\\userdata\\s-[0-9]-[0-9]-[0-9]+-?.*\\products\\[0-9a-f]+\\installproperties");
    }
}
