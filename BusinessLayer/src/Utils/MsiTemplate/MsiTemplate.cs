/*
 * XML-backed MSI template made of three lists: avoided names, vendor exclusion regex rules and
 * directory rows. Contains checks avoided names of any type, and ContainsSpec checks only those
 * typed Property. Both compare ordinally, case-sensitively unless ignoreCase is set.
 * IsVendorProperty tests a text against each regex rule of the requested type. Its result depends
 * only on the VendorProperties list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using log4net;

namespace BusinessLayer.Utils.MsiTemplate
{
    [XmlRoot("msi")]
    public class MsiTemplate
    {
        private static readonly ILog Log = LogManager.GetLogger
                                                  (MethodBase.GetCurrentMethod().DeclaringType);


        [XmlArray("properties")]
        [XmlArrayItem("property")]
        public List<AvoidedProperty> AvoidedProperties { get; set; }

        [XmlArray("vendorexcludedproperties")]
        [XmlArrayItem("property")]
        public List<VendorProperty> VendorProperties { get; set; }

        [XmlArray("directories")]
        [XmlArrayItem("msi_dir")]
        public List<MsiDirectory> MsiDirectories { get; set; }

        public bool Contains(string id, bool ignoreCase = false)
        {
            return AvoidedProperties.Any(property => String.Equals(property.Name, id, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        }

        /// <summary>
        /// A new Regex is built from each rule on every call. The default options compile it and
        /// ignore case. The method returns true at the first match and false when no rule of that
        /// type matches, including when there are none.
        /// </summary>
        public bool IsVendorProperty(string text, VendorRegexType type,
                                     RegexOptions options = RegexOptions.Compiled |
                                                            RegexOptions.IgnoreCase |
                                                            RegexOptions.CultureInvariant)
        {
            var properites = VendorProperties.Where(x => x.Type == type);
            foreach (var property in properites)
            {
                try
                {
                    Regex regex = new Regex(property.Regex, options);
                    if (regex.IsMatch(text))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // A pattern that fails to build or match is logged and skipped, and checking
                    // continues with the next rule.
                    Log.Error("Error parsing property regexp.");
                    Log.Error(ex.StackTrace);
                }
            }
            return false;
        }

        public bool ContainsSpec(string id, bool ignoreCase = false)
        {
            return AvoidedProperties.Any(property => property.Type == AvoidedProperty.AvoidedPropertyType.Property && String.Equals(property.Name, id, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        }
    }
}
