/*
 * Builds the list of program properties for the properties form, either from "product" elements
 * already saved in the diff settings XML or, when there are none, from Windows registry uninstall
 * entries that are listed under that document's "registry" element. The constructor first makes
 * sure the shared list of uninstall paths in GeneralConfiguration is filled, from a template file
 * or a default HKLM Uninstall path, and then loads the XML at
 * GeneralConfiguration.DiffFileLocation. Persist writes the form's text boxes back as one product
 * element that replaces any existing ones, saves the file and updates the product count on the
 * CreateMSI wrapper. IsLockPanel records whether the values were filled in automatically, and
 * GetVersion pulls major and minor numbers out of a dotted display version when the registry does
 * not supply them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using BusinessLayer.Configurations;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Wrapper for the program properties form; the constructor gathers the candidate values and
    /// Persist, which overrides the BasicWrapper member, stores the form's edited values.
    /// </summary>
    public class ProgrammPropertiesWrapper : BasicWrapper
    {
        #region Fields (1) 

        /// <summary>
        /// Logger named after the declaring type; only the constructor's catch block writes to it.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Flag. if true, then wrapper fills values automaticaly, 
        /// and set locking text panel on the form
        /// </summary>
        public bool IsLockPanel;

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Default constructor
        /// </summary>
        public ProgrammPropertiesWrapper()
            : base()
        {
            // Every exception in the constructor is logged and not rethrown, so a caller can get a
            // wrapper whose ProgrammProperties is still null if the failure happens before the
            // collection is created, or a list that is only partly filled.
            try
            {
                // check paths to a program propery - if empty then run on a setup * templat
                if (GeneralConfiguration.ProgramPropertyPath.Count == 0)
                {
                    // SetPropertiesPath adds to the shared static path list, so only the first
                    // construction with an empty list reads the template; later instances reuse
                    // the paths already stored.
                    SetPropertiesPath();
                }
                // A fresh collection is created for each wrapper, so nothing carries over from an
                // earlier instance.
                ProgrammProperties = new DispatchedObservableCollection<ProgrammProperty>();
                IsLockPanel = false;

                XDocument xDoc;
                // The settings file is read in full before any branch is chosen; if it is missing
                // or malformed, the load throws and control goes to the outer catch.
                using (XmlTextReader reader = new XmlTextReader(GeneralConfiguration.DiffFileLocation))
                {
                    xDoc = XDocument.Load(reader, LoadOptions.None);
                    reader.Close();
                }

                // at fisrst check origin product of uninstall attributes, and then the registry
                if (xDoc.Root.Descendants("product").Count() > 0)
                {
                    // Saved product elements take priority over the registry, and the panel is
                    // locked because the values come from earlier saved settings.
                    IsLockPanel = true;
                    // get the values from a xml document, all of them, not only the first one
                    foreach (XElement item in xDoc.Root.Descendants("product"))
                    {
                        // name of programm
                        string name = string.Empty;
                        // display version of programm
                        string displayVersion = string.Empty;
                        // publisher of programm
                        string pubisher = string.Empty;
                        // major version
                        int major = 0;
                        // minor version
                        int minor = 0;
                        // version
                        int version = 0;
                        // language code
                        int lang = 0;

                        // Attributes are matched by exact lowercase name and any others are
                        // ignored; if an attribute name repeats, the later value overwrites the
                        // earlier one.
                        foreach (XAttribute attr in item.Attributes())
                        {
                            if (attr.Name != null && attr.Value != null)
                            {
                                switch (attr.Name.ToString())
                                {
                                    case "name":
                                        name = attr.Value;
                                        break;
                                    case "publisher":
                                        pubisher = attr.Value;
                                        break;
                                    case "displayversion":
                                        displayVersion = attr.Value;
                                        break;
                                    case "version":
                                        // Convert.ToInt32 throws on non-numeric text such as "1a",
                                        // and the value then falls back to 0.
                                        try
                                        {
                                            version = Convert.ToInt32(attr.Value);
                                        }
                                        catch (Exception)
                                        {
                                            version = 0;
                                        }
                                        break;
                                    case "versionmajor":
                                        try
                                        {
                                            major = Convert.ToInt32(attr.Value);
                                        }
                                        catch (Exception)
                                        {
                                            major = 0;
                                        }
                                        break;
                                    // The fallback for a bad minor value depends on the major
                                    // value parsed so far, so attribute order matters: if
                                    // versionminor comes before versionmajor, major is still 0 and
                                    // a bad minor becomes 1.
                                    case "versionminor":
                                        try
                                        {
                                            minor = Convert.ToInt32(attr.Value);
                                        }
                                        catch (Exception)
                                        {
                                            minor = (major == 0) ? 1 : 0;
                                        }
                                        break;
                                    case "language":
                                        try
                                        {
                                            lang = Convert.ToInt32(attr.Value);
                                        }
                                        catch (Exception)
                                        {
                                            // Unparsable language text falls back to 1033, the
                                            // same default that the registry path and the empty
                                            // placeholder use, while a missing language attribute
                                            // leaves the value at 0.
                                            lang = 1033;
                                        }
                                        break;
                                }
                            }
                        }
                        // One entry is added for every product element, even one with no
                        // attributes, which gives empty strings and zero numbers.
                        ProgrammProperties.Add(new ProgrammProperty(name, pubisher, displayVersion, version, major, minor, lang));
                    }
                }
                else
                {
                    // at first time it should be situation, when DiffSetting.xml document is new created, and empty
                    // in this case there should be base from registry
                    bool isEmpty = true;

                    // get the registry key
                    XElement regKey = xDoc.Root.Element("registry");
                    // Without a registry element nothing is added here, isEmpty stays true and the
                    // default placeholder below is used.
                    if (regKey != null)
                    {
                        // get all "sub keys, then check the every program, getting number of subkeys
                        IEnumerable<XElement> keys = regKey.Descendants("key").Where(element =>
                        {
                            // Only key elements whose id attribute equals "uninstall" exactly are
                            // kept; the comparison is case-sensitive, so "Uninstall" does not
                            // match.
                            XAttribute id = element.Attribute("id");
                            return id != null && id.Value.CompareTo("uninstall") == 0;
                        });
                        
                        foreach (XElement element in keys)
                        {
                            string val = string.Join("\\", element.AncestorsAndSelf("key")
                                .Select(e => { return e.Attribute("id").Value.TrimEnd('\\'); })
                                .Reverse().ToArray()).ToLower();

                            // we are searching only for the "Windows 32bit" and "Windows 32bit on windows 64 bit", but not for "Windows 32 bit*_ClassesRoot"
                            if (GeneralConfiguration.ProgramPropertyPath.Contains(val))
                            {
                                // Only uninstall keys that contain child key elements can name
                                // programs to look up.
                                if (element.HasElements)
                                {
                                    // get number of subkeys for the HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
                                    foreach (XElement subElement in element.Elements("key"))
                                    {
                                        // The program's subkey name comes from the "path"
                                        // attribute, then from "id"; if it has neither, the name
                                        // is empty and the child is skipped.
                                        string path = (subElement.Attribute("path") != null) ? subElement.Attribute("path").Value :
                                                      (subElement.Attribute("id") != null) ? subElement.Attribute("id").Value : string.Empty;

                                        if (!string.IsNullOrEmpty(path))
                                        {
                                            // The lookup always opens from HKEY_LOCAL_MACHINE,
                                            // whatever hive name the configured path begins with.
                                            RegistryKey uninstKey = Registry.LocalMachine;

                                            // if base key exists
                                            if (uninstKey != null)
                                            {
                                                // if its exists check all keys in it
                                                // for the 32bit OS we will have only one search in HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
                                                foreach (string progr in GeneralConfiguration.ProgramPropertyPath)
                                                {
                                                    RegistryKey subKey = uninstKey.OpenSubKey(progr.Substring(progr.IndexOf("\\") + 1) + "\\" + path + "\\");
                                                    // if needed programm exists add it to programm properties
                                                    if (subKey != null && subKey.GetValueNames().Count() > 0)
                                                    {
                                                        // Without a DisplayName value the subkey name is
                                                        // shown as the program name.
                                                        string name = path;
                                                        string pubisher = string.Empty;
                                                        // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall gives a Display version
                                                        bool isDispVer = false;
                                                        string displayVersion = string.Empty;
                                                        int major = 0;
                                                        // Minor 1 and language 1033 are the same defaults
                                                        // used by the empty placeholder entry further down.
                                                        int minor = 1;
                                                        int version = 0;
                                                        int lang = 1033;
                                                        if (subKey.GetValueNames().Contains("DisplayName"))
                                                        {
                                                            name = (string)subKey.GetValue("DisplayName");
                                                        }
                                                        if (subKey.GetValueNames().Contains("Publisher"))
                                                        {
                                                            pubisher = (string)subKey.GetValue("Publisher");
                                                            if (string.IsNullOrEmpty(pubisher))
                                                            {
                                                                // An empty Publisher value is replaced by "<no
                                                                // manufacturer>", but a missing Publisher value
                                                                // leaves the field empty.
                                                                pubisher = "<no manufacturer>";
                                                            }
                                                        }
                                                        if (subKey.GetValueNames().Contains("DisplayVersion"))
                                                        {
                                                            displayVersion = (string)subKey.GetValue("DisplayVersion");
                                                            if (!string.IsNullOrEmpty(displayVersion))
                                                            {
                                                                // isDispVer marks that a real display version exists
                                                                // from which major and minor can be derived later.
                                                                isDispVer = true;
                                                            }
                                                            else
                                                            {
                                                                displayVersion = "0.1.0.0";
                                                            }
                                                        }
                                                        if (subKey.GetValueNames().Contains("Version"))
                                                        {
                                                            try
                                                            {
                                                                // The unboxing cast works only for a DWORD value; a
                                                                // string or QWORD value throws and the fallback
                                                                // applies.
                                                                version = (int)subKey.GetValue("Version");
                                                            }
                                                            catch (Exception)
                                                            {
                                                                version = 0;
                                                            }
                                                        }
                                                        if (subKey.GetValueNames().Contains("VersionMajor"))
                                                        {
                                                            try
                                                            {
                                                                major = (int)subKey.GetValue("VersionMajor");
                                                            }
                                                            catch (Exception)
                                                            {
                                                                // When VersionMajor is not a DWORD, major is derived
                                                                // from the display version if one exists; "12.4.1"
                                                                // gives 12.
                                                                major = (isDispVer == true) ? GetVersion(displayVersion, "Major") : 0;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (isDispVer == true)
                                                            {
                                                                // With no VersionMajor value at all, major still
                                                                // comes from a real display version, otherwise it
                                                                // keeps its default of 0.
                                                                major = GetVersion(displayVersion, "Major");
                                                            }
                                                        }
                                                        if (subKey.GetValueNames().Contains("VersionMinor"))
                                                        {
                                                            try
                                                            {
                                                                minor = (int)subKey.GetValue("VersionMinor");
                                                            }
                                                            catch (Exception)
                                                            {
                                                                // The fallback for a bad VersionMinor is the display
                                                                // version's second part, or else 1 when major is 0
                                                                // and 0 otherwise.
                                                                minor = (isDispVer == true) ? GetVersion(displayVersion, "Minor") : ((major == 0) ? 1 : 0);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (isDispVer == true)
                                                            {
                                                                // With no VersionMinor value, a display version such
                                                                // as "12.4.1" gives minor 4; without one, minor
                                                                // keeps its default of 1.
                                                                minor = GetVersion(displayVersion, "Minor");
                                                            }
                                                        }
                                                        if (subKey.GetValueNames().Contains("Language"))
                                                        {
                                                            try
                                                            {
                                                                lang = (int)subKey.GetValue("Language");
                                                            }
                                                            catch (Exception)
                                                            {
                                                                // Only a non-DWORD Language value ends up here; a
                                                                // missing one already keeps the default of 1033.
                                                                lang = 1033;
                                                            }
                                                        }

                                                        // at least one programm property was found
                                                        isEmpty = false;
                                                        // Only subkeys that exist and hold at least one
                                                        // value get this far, so empty or absent keys add
                                                        // nothing.
                                                        ProgrammProperties.Add(new ProgrammProperty(name, pubisher, displayVersion, version, major, minor, lang));

                                                        // closing registry key, because wrapper in not stored
                                                        subKey.Close();
                                                    }
                                                }
                                                // closing registry key, because wrapper in not stored
                                                uninstKey.Close();
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // When the registry gave several programs, IsLockPanel is left false.
                        if (ProgrammProperties.Count > 1)
                        {
                            IsLockPanel = false;
                        }
                    }

                    // If nothing was found in the registry, or there was no registry element, a
                    // single placeholder entry is added and the panel is locked.
                    if (isEmpty == true)
                    {
                        // if no program property finded then we need to set default
                        ProgrammProperties.Add(new ProgrammProperty(string.Empty, "<no manufacturer>", "0.1.0.0", 0, 0, 1, 1033));
                        IsLockPanel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is formatted from the EXCEPTION_FORMATED text with a newline, the
                // exception message and the stack trace.
                Log.ErrorFormat(Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, ex.Message, ex.StackTrace);
            }
        }

        #endregion Constructors 

        #region Properties (1) 

        /// <summary>
        /// Filled by the constructor; its items come either from the saved product elements or from
        /// the registry scan.
        /// </summary>
        public DispatchedObservableCollection<ProgrammProperty> ProgrammProperties { get; set; }

        #endregion Properties 

        #region Methods (3) 

        // Public Methods (1) 

        /// <summary>
        /// Persist data
        /// </summary>
        public override void Persist()
        {
            // The file is read again here and the constructor's copy is not reused, so whatever is
            // currently on disk is the base for the update.
            XDocument xDoc;
            using (XmlTextReader reader = new XmlTextReader(GeneralConfiguration.DiffFileLocation))
            {
                xDoc = XDocument.Load(reader, LoadOptions.None);
                reader.Close();
            }

            // If the properties form is not in the pool, Persist returns without changing or
            // saving the file.
            ProgrammProperties form = Pools.Forms[FormName.ProgrammProperties] as ProgrammProperties;
            if (form == null)
            {
                return;
            }

            // if xml document exists. which means if couple product elements alerady exists - then we should remove them all 
            // at first remove all child elements

            int count = xDoc.Root.Descendants("product").Count();
            // Both branches add the same product element; the only difference is that existing
            // product elements, at any depth, are removed first, so after saving exactly one
            // product element remains as a child of the root.
            if (count > 0)
            {
                IEnumerable<XElement> products = xDoc.Root.Descendants("product");
                products.Remove();

                XElement newProduct = new XElement("product");
                newProduct.Add(new XAttribute("name", form.tbxName.Text));
                newProduct.Add(new XAttribute("publisher", form.tbxPublisher.Text));
                newProduct.Add(new XAttribute("displayversion", form.tbxDisplayVersion.Text));
                // The "version" attribute is written from the major text box, so it always equals
                // versionmajor. Non-numeric text in any numeric box makes Convert.ToInt32 throw
                // out of Persist before the file is saved.
                newProduct.Add(new XAttribute("version", Convert.ToInt32(form.tbxVersionMajor.Text)));
                newProduct.Add(new XAttribute("versionmajor", Convert.ToInt32(form.tbxVersionMajor.Text)));
                newProduct.Add(new XAttribute("versionminor", Convert.ToInt32(form.tbxVersionMinor.Text)));
                newProduct.Add(new XAttribute("language", Convert.ToInt32(form.tbxLanguage.Text)));
                xDoc.Root.Add(newProduct);

            }
            else
            {
                // the same as upper except of remove of elements
                XElement newProduct = new XElement("product");
                newProduct.Add(new XAttribute("name", form.tbxName.Text));
                newProduct.Add(new XAttribute("publisher", form.tbxPublisher.Text));
                newProduct.Add(new XAttribute("displayversion", form.tbxDisplayVersion.Text));
                newProduct.Add(new XAttribute("version", Convert.ToInt32(form.tbxVersionMajor.Text)));
                newProduct.Add(new XAttribute("versionmajor", Convert.ToInt32(form.tbxVersionMajor.Text)));
                newProduct.Add(new XAttribute("versionminor", Convert.ToInt32(form.tbxVersionMinor.Text)));
                newProduct.Add(new XAttribute("language", Convert.ToInt32(form.tbxLanguage.Text)));
                xDoc.Root.Add(newProduct);
            }

            CreateMSI ownerForm = Pools.Forms[FormName.CreateMSI] as CreateMSI;
            if (ownerForm != null)
            {
                // Hides the warning group box on the CreateMSI form once properties have been set.
                ownerForm.gbWarning.Visibility = Visibility.Collapsed;
            }

            // The file is saved before the CreateMSI wrapper is updated, so the count below
            // reflects what is on disk.
            xDoc.Save(GeneralConfiguration.DiffFileLocation);
            CreateMSIWrapper wrpp = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            if (wrpp == null)
            {
                return;
            }
            // The count is taken from the saved document, which holds one product element at this
            // point; ProgProperties then shows it as "(1)".
            wrpp.Properties = xDoc.Root.Descendants("product").Count();
            wrpp.ProgProperties = "(" + wrpp.Properties + ")";
        }

        // Private Methods (2) 

        /// <summary>
        /// Sets the path where programms properties are located
        /// </summary>
        private static void SetPropertiesPath()
        {
            // check if program property template is exists
            string template = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"), "msi_template.xml");
            // The template is looked up at Templates\msi_template.xml under the application base
            // directory; if it is missing, only the default HKLM Uninstall path is added, and only
            // when the list is still empty.
            if (!File.Exists(template))
            {
                if (GeneralConfiguration.ProgramPropertyPath.Count == 0)
                {
                    // The path is lowercased so it matches the lowercased key paths built in the
                    // constructor.
                    GeneralConfiguration.ProgramPropertyPath.Add("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall".ToLower());
                }
                return;
            }
            // if exists then try to read it
            XDocument xDoc;
            // A template that exists but is not valid XML makes the load throw, and the exception
            // reaches the constructor's catch.
            using (XmlTextReader reader = new XmlTextReader(template))
            {
                xDoc = XDocument.Load(reader, LoadOptions.None);
                reader.Close();
            }
            // Every program_property element anywhere in the template that has a path attribute
            // adds one lowercased path; duplicates are not filtered, so a repeated path leads to
            // repeated registry lookups.
            IEnumerable<XElement> properties = xDoc.Root.Descendants("program_property");
            foreach (XElement item in properties)
            {
                XAttribute path = item.Attribute("path");
                if (path != null)
                {
                    GeneralConfiguration.ProgramPropertyPath.Add(path.Value.ToLower());
                }
            }
            // A template with no usable program_property entries falls back to the same default
            // path.
            if (GeneralConfiguration.ProgramPropertyPath.Count == 0)
            {
                GeneralConfiguration.ProgramPropertyPath.Add("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall".ToLower());
            }
        }

        /// <summary>
        /// Get major or minor version from the string
        /// </summary>
        /// <param name="displayVersion">Display version</param>
        /// <param name="type">Type (Major or Minor)</param>
        /// <returns>Major or Minon version of programm</returns>
        private static int GetVersion(string displayVersion, string type)
        {
            int version = 0;
            // A null or empty string, or one with no dot, returns 0, because neither part can be
            // separated out.
            if (string.IsNullOrEmpty(displayVersion) || (!string.IsNullOrEmpty(displayVersion) && !displayVersion.Contains(".")))
            {
                return version;
            }
            // Any type other than "Major" or "Minor" skips both cases and returns 0.
            switch (type)
            {
                case "Major":
                    // Major is the text before the first dot; "12.4.1" gives "12", while ".5"
                    // gives an empty string, which fails to convert and returns 0.
                    string vers = displayVersion.Substring(0, displayVersion.IndexOf("."));
                    try
                    {
                        version = Convert.ToInt32(vers);
                    }
                    catch (Exception)
                    {
                        version = 0;
                    }
                    break;
                case "Minor":
                    // Minor is the text after the first dot, cut at the next dot if there is one;
                    // "12.4.1" gives "4", "12.4" gives "4", and "1.beta" fails to convert and
                    // returns 0.
                    string minVers = displayVersion.Substring(displayVersion.IndexOf(".") + 1);
                    if (minVers.Contains("."))
                    {
                        minVers = minVers.Substring(0, minVers.IndexOf("."));
                    }
                    try
                    {
                        version = Convert.ToInt32(minVers);
                    }
                    catch (Exception)
                    {
                        version = 0;
                    }
                    break;
            }
            return version;
        }

        #endregion Methods 
    }
}
